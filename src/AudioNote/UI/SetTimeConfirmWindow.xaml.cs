/*
 * Asks the user to confirm setting a time and can remember that choice.
 */
using System.Windows;

namespace AudioNote.UI {
  public sealed partial class SetTimeConfirmWindow : Window {
    public SetTimeConfirmWindow() {
      InitializeComponent();
    }

    void Yes_Click(object sender, RoutedEventArgs e) {
      // Only Yes stores the checkbox state in HideSetTimeMessage; No leaves the setting as it was.
      Properties.Settings.Default.HideSetTimeMessage = RememberChoiceCheckBox.IsChecked == true;
      DialogResult = true;
      Close();
    }

    void No_Click(object sender, RoutedEventArgs e) {
      DialogResult = false;
      Close();
    }
  }
}
