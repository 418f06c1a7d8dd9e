/*
 * Shows the license agreement, reading its text from an embedded resource once the window has
 * loaded. Before acceptance it shows continue and cancel buttons with a notice; after acceptance
 * only the accept button is shown. Accepting sets the EULAAccepted setting and closes.
 */
using AudioNote.Native;
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace AudioNote.UI
{
	public sealed partial class EULA : Window
	{
		public EULA()
		{
			InitializeComponent();
			var accepted = Properties.Settings.Default.EULAAccepted;
			ContinueButton.Visibility = accepted ? Visibility.Collapsed : Visibility.Visible;
			CancelButton.Visibility = accepted ? Visibility.Collapsed : Visibility.Visible;
			NoticeLabel.Visibility = accepted ? Visibility.Collapsed : Visibility.Visible;
			AcceptButton.Visibility = !accepted ? Visibility.Collapsed : Visibility.Visible;
			if (accepted) AcceptButton.Focus();
			else ContinueButton.Focus();
			Loaded += LoadLicenseText;
		}

		public void LoadLicenseText(object sender, EventArgs e)
		{
			using (var reader = new StreamReader(EmbeddedResources.EULAResource))
			{
				Text.Text = reader.ReadToEnd();
			}
		}

		private void OKButton_Click(object sender, RoutedEventArgs e)
		{
			Properties.Settings.Default.EULAAccepted = true;
			Close();
		}

		private void DeclineButton_Click(object sender, RoutedEventArgs e)
		{
			// Closes without touching EULAAccepted.
			Close();
		}
	}
}
