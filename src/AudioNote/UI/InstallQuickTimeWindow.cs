/*
 * Offers to open the QuickTime download page in the default browser; OK closes with DialogResult
 * true, Cancel closes without setting it.
 */
using System.Diagnostics;
using System.Windows;

namespace AudioNote.UI
{
	public sealed partial class InstallQuickTimeWindow : Window
	{
		public InstallQuickTimeWindow()
		{
			InitializeComponent();
		}

		private void InstallButton_Click(object sender, RoutedEventArgs e) { using (Process.Start("http://www.apple.com/quicktime/download/")) { } }
		private void CancelButton_Click(object sender, RoutedEventArgs e) { Close(); }
		private void OKButton_Click(object sender, RoutedEventArgs e) { DialogResult = true; Close(); }
	}
}
