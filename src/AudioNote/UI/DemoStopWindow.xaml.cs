/*
 * A window offers an upgrade or a close: the upgrade button shows the upgrade window modally,
 * owned by this one, and closes this window once it returns.
 */
using System.Windows;
using System.Windows.Controls;

namespace AudioNote.UI {
    /// <summary>
    /// Interaction logic for DemoStopWindow.xaml
    /// </summary>
    public sealed partial class DemoStopWindow : Window {
        public DemoStopWindow() {
            InitializeComponent();
            UpgradeButton.Click += (a, b) => {
                var w = new AudioNote.UI.UpgradeWindow();
                w.Owner = this;
                w.ShowDialog();
                Close();
            };
            CloseButton.Click += (a, b) => {
                Close();
            };
        }
    }
}
