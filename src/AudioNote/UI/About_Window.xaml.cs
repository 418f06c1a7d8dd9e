/*
 * About box showing the version string, an optional distribution note taken from the
 * network-deployment update location, and the stored product key. The product key text is set when
 * the window is built and set again after the key-entry dialog closes, so a newly entered key
 * shows at once.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;

namespace AudioNote.UI
{
    using System;
    using System.Diagnostics;
    using System.Windows;
    using System.Windows.Automation;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Ink;
    using System.Windows.Markup;
    
    
    internal sealed partial class AboutWindow : System.Windows.Window {
        
        
        internal AboutWindow() {
            InitializeComponent();
            VersionRun.Text = AudioNote.App.GetVersionString();
            // CurrentDeployment can only be read for a ClickOnce-deployed application, so this
            // check must come first.
            if (System.Deployment.Application.ApplicationDeployment.IsNetworkDeployed) {
                string v = System.Deployment.Application.ApplicationDeployment.CurrentDeployment.UpdateLocation.AbsoluteUri;
                // The two substring checks are independent; a location containing both gets both
                // lines appended.
                if (v.Contains("FentaZa")) {
                    VersionRun.Text += "\nDistributed FentaZa Website";
                }
                if (v.Contains("BralaTra")) {
                    VersionRun.Text += "\nDistributed on CodePlex";
                }
            }
            updateContent();
        }
        
        private void updateContent() {
            this.ProductKeyRun.Text = Properties.Settings.Default.ProductKey;
            // A null or empty key, which is the setting's default, shows the unregistered text
            // instead.
            if (string.IsNullOrEmpty(ProductKeyRun.Text)) {
                ProductKeyRun.Text = "THE UNREGISTERED VERSION";
            }
        }
        
        private void ProjectLink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e) {
            // Opens the link through the shell; the using block disposes the returned process
            // handle and does nothing when the call returns null.
            using (System.Diagnostics.Process.Start(e.Uri.ToString())) {
            }
        }
        
        private void CloseButton_Click(object sender, RoutedEventArgs e) {
            this.Close();
        }
        
        private void EnterKeyButton_Click(object sender, RoutedEventArgs e) {
            ProductKeyWindow keyWindow = new ProductKeyWindow();
            keyWindow.Owner = this;
            // ShowDialog blocks until the key window closes, so updateContent then reads whatever
            // key it stored.
            keyWindow.ShowDialog();
            updateContent();
        }
    }    
}
