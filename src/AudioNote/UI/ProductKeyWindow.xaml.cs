using System.Windows;

namespace AudioNote.UI
{
	public sealed partial class ProductKeyWindow : Window
	{
		public ProductKeyWindow()
		{
			InitializeComponent();
			KeyBox.Text = Properties.Settings.Default.ProductKey;
		}

		/// <summary>
		/// The key is stored and saved, then checked with the license server.
		/// </summary>
		private void OKButton_Click(object sender, RoutedEventArgs e)
		{
			Properties.Settings.Default.ProductKey = KeyBox.Text;
			Properties.Settings.Default.Save();
			LicenseManager.RefreshLicense();
			Close();
		}

		private void CancelButton_Click(object sender, RoutedEventArgs e)
		{
			Close();
		}
	}
}
