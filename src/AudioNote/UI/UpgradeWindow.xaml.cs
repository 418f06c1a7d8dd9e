/*
 * Offers a purchase window and a product key window.
 */
using System.Windows;

namespace AudioNote.UI {
  /// <summary>
  /// Interaction logic for UpgradeWindow.xaml
  /// </summary>
  public sealed partial class UpgradeWindow : Window {
    public UpgradeWindow() {
      InitializeComponent();
    }

    void Close_Click(object sender, RoutedEventArgs e) {
      Close();
    }

    void BuyUpgrade_Click(object sender, RoutedEventArgs e) {
      // Each choice opens its window as a modal dialog owned by this window, then closes the
      // upgrade window whatever the dialog's outcome.
      FastspringWindow fWin = new FastspringWindow();
      fWin.Owner = this;
      fWin.ShowDialog();
      Close();
    }

    void HaveUpgradeKey_Click(object sender, RoutedEventArgs e) {
      ProductKeyWindow fWin = new ProductKeyWindow();
      fWin.Owner = this;
      fWin.ShowDialog();
      Close();
    }
  }
}
