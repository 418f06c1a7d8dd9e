/*
 * A notice window offers an upgrade button, which opens the upgrade window modally over this one
 * and then closes it, and a close button. On every close, however it happens, the don't-show-again
 * box is copied into the HideDemoMessage setting, and an unchecked or indeterminate box stores
 * false.
 */
using System.Windows;
using System.Windows.Controls;

namespace AudioNote.UI {
    /// <summary>
    /// DemoMessage.xaml の相互作用ロジック
    /// </summary>
    public sealed partial class DemoMessage : Window {
        public DemoMessage() {
            InitializeComponent();
            UpgradeButton.Click += (a, b) => {
                UpgradeWindow window = new UI.UpgradeWindow();
                window.Owner = this;
                window.ShowDialog();
                Close();
            };

            CloseButton.Click += (a, b) => {
                Close();
            };

            Closed += (a, b) => {
                Properties.Settings.Default.HideDemoMessage = DontShowAgainBox.IsChecked == true;
            };
        }
    }
}
