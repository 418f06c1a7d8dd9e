/*
 * A window whose code only closes it when its close button is clicked.
 */
using System.Windows;

namespace AudioNote.UI
{
	public sealed partial class ReleaseNotes : Window
	{
		public ReleaseNotes()
		{
			InitializeComponent();
		}

		private void CloseButton_Click(object sender, RoutedEventArgs e)
		{
			Close();
		}
	}
}
