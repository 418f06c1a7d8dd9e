/*
 * Displays a PDF as a vertical stack of page images in Container. Load clears the previous
 * document, asks the bundled pdfinfo for the first page's size, and has pdfimages extract PNGs
 * into the session work directory. It then adds each PNG as an Image and deletes the file. Every
 * UI change goes through the dispatcher, so Load can run off the UI thread while the external
 * tools block. Close empties the stack and removes the height limits.
 */
using AudioNote.Native;
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Text.RegularExpressions;

namespace AudioNote.UI
{
	/// <summary>
	/// Interaktionslogik für PDFViewer.xaml
	/// </summary>
	public partial class PDFViewer : UserControl
	{
		public PDFViewer()
		{
			InitializeComponent();
		}

		public void Close() { Container.Children.Clear(); Container.MinHeight = 0; Container.MaxHeight = double.PositiveInfinity; }
		public int PageCount() { return Container.Children.Count; }
		/// <summary>
		/// Scales the stored page height to the control's current width, keeping the aspect ratio:
		/// a 612×792 image in a 306-wide viewer gives 396.
		/// </summary>
		public double PageHeight(int page)
		{
			var image = Container.Children[page] as Image;
			return image.Height * ActualWidth / image.Width;
		}

		public void Load(string path)
		{
			this.Dispatcher.Invoke(new Action(() =>
			{
				if (Container.Children.Count > 0)
					Close();
			}));

			if (path == null) return;

			// Paths under the Windows system folder or Program Files are refused before any tool
			// runs.
			if (path.StartsWith(Environment.GetFolderPath(Environment.SpecialFolder.System)) ||
				path.StartsWith(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles))
				)
			{
				throw new Exception(Strings.PDFViewerForbiddenFolders);
			}

			string output = string.Empty;
			using (var process = new Process())
			{
				process.StartInfo.RedirectStandardOutput = true;
				process.StartInfo.CreateNoWindow = true;
				process.StartInfo.UseShellExecute = false;
				process.StartInfo.FileName = string.Format(@"Tools\{0}\pdfinfo.exe", Environment.Is64BitOperatingSystem ? "x86_64" : "i386");
				process.StartInfo.Arguments = string.Format("-f 1 -l 1 \"{0}\"", path);
				process.Start();
				output = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
			}
			// Matches output like "Page 1 size: 612 x 792 pts"; group 1 is the page number, groups
			// 2 and 3 are width and height in points.
			var regex = @"Page\s+(\d+)\s+size:\s+(\d+\.?\d*)\s+x\s+(\d+\.?\d*)\s+pts";
			var match = Regex.Match(output, regex);
			if (!match.Success) throw new Exception(Strings.PDFViewerUnexpectedPdfInfoOutput);

			var pageCount = int.Parse(match.Groups[1].Value);
			var width = double.Parse(match.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture);
			var height = double.Parse(match.Groups[3].Value, System.Globalization.CultureInfo.InvariantCulture);
			using (var process = new Process())
			{
				process.StartInfo.RedirectStandardOutput = true;
				process.StartInfo.CreateNoWindow = true;
				process.StartInfo.UseShellExecute = false;
				process.StartInfo.FileName = string.Format(@"Tools\{0}\pdfimages.exe", Environment.Is64BitOperatingSystem ? "x86_64" : "i386");
				// The resolution is the page width divided by 8.5 and is used for both axes, e.g.
				// 612 → 72.
				process.StartInfo.Arguments = string.Format("-png -r {0}x{0} \"{1}\" \"{2}\"", (int)(width / 8.5), path, SessionBase.workDirectory);
				process.Start();
				process.WaitForExit();
			}

			var totalheight = 0.0;
			foreach (var file in Directory.EnumerateFiles(SessionBase.workDirectory, "*.png"))
			{
				// Read into memory, so the file is not locked and can be deleted below.
				var pm = new System.Drawing.Bitmap(new MemoryStream(File.ReadAllBytes(file)));
				using (var stream = new MemoryStream())
				{
					pm.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
					stream.Position = 0;
					this.Dispatcher.Invoke(new Action(
						() =>
						{
							// OnLoad makes the decoder read the whole stream within this call,
							// before the using block disposes it.
							var decoder = new PngBitmapDecoder(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
							var image = new Image();
							image.Source = decoder.Frames[0];
							// Every image gets the first page's size, so totalheight equals the
							// image count times that height.
							image.Height = height;
							image.Width = width;
							Container.Children.Add(image);
						}));
					totalheight += height;
				}
				File.Delete(file);
			}

			void resize()
			{
				// Pinning both limits to the summed page heights makes Container exactly as tall
				// as the stack.
				Container.MaxHeight = totalheight;
				Container.MinHeight = totalheight;
			}
			this.Dispatcher.Invoke(new Action(resize));
		}
	}
}
