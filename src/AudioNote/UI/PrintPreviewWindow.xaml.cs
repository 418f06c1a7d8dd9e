using System.Windows;
using System.Windows.Documents;

namespace AudioNote.UI
{
	public sealed partial class PrintPreviewWindow : Window
	{
		public PrintPreviewWindow()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Shows the document in the viewer.
		/// </summary>
		internal void ShowDocument(IDocumentPaginatorSource document)
		{
			Viewer.Document = document;
		}
	}
}
