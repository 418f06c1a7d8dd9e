/*
 * Dialog that collects proxy credentials, puts them on the process-wide default web proxy and can
 * store them in user settings. ApplyProxy and IsInternetAvailable are static, so other code can
 * apply stored credentials or test connectivity without opening the window. The OK button calls
 * ApplyProxy first and only then decides whether to store the values.
 */
using System;
using System.Net;

namespace AudioNote.Proxy
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    
    
    public sealed partial class ProxySettings : System.Windows.Window {
        
        /// <summary>
        /// Set only when ApplyProxy actually replaces the default proxy; it stays false when no
        /// system proxy applies.
        /// </summary>
        public static bool ProxyApplied;
        
        public ProxySettings() {
            InitializeComponent();
            // Only the checkbox is restored from settings; the user name and password boxes start
            // empty.
            UseProxyCheckBox.IsChecked = Properties.Settings.Default.SaveProxySettings;
        }
        
        /// <summary>
        /// Resolves the system proxy for one sample https address and rebuilds it with the given
        /// credentials, so every later WebRequest that uses the default proxy sends them. With no
        /// system proxy the default proxy is left as it is.
        /// </summary>
        public static void ApplyProxy(string user, string pass) {
            NetworkCredential myCreds = new NetworkCredential(user, pass);
            // GetProxy returns the address itself when no proxy applies.
            Uri sample = new Uri("https://www.google.com");
            Uri uri = WebRequest.DefaultWebProxy.GetProxy(sample);
            if (uri == sample)
                return;
            WebProxyAdapter myProxy = new WebProxyAdapter(uri.Host, uri.Port);
            // The bypass-local flag is copied from the system proxy settings, so local addresses
            // keep skipping the proxy as before.
            myProxy.SetBypassOnLocal(System.Net.WebProxy.GetDefaultProxy().BypassProxyOnLocal);
            myProxy.SetCredentials(myCreds);
            WebRequest.DefaultWebProxy = myProxy;
            ProxyApplied = true;
        }
        
        public static bool IsInternetAvailable() {
            try {
                using (WebClient webClient = new WebClient()) {
                    // Any failure, including a proxy that rejects the credentials, lands in the
                    // catch and makes the result false.
                    webClient.DownloadData("http://www.google.com/");
                }
                return true;
            }
            catch {
            }
            return false;
        }
        
        private void btnOK_Click(object sender, RoutedEventArgs e) {
            // The credentials are applied before the checkbox is read, so they take effect for
            // this session even when they are not stored.
            ApplyProxy(this.UserNameBox.Text, this.PasswordBox.Password);
            Properties.Settings.Default.SaveProxySettings = UseProxyCheckBox.IsChecked == true;
            if (Properties.Settings.Default.SaveProxySettings) {
                Properties.Settings.Default.ProxyUser = UserNameBox.Text;
                // The ProxyPass setter encrypts the value for the current Windows user before
                // storing it.
                Properties.Settings.Default.ProxyPass = PasswordBox.Password;
            }
            this.DialogResult = true;
            this.Close();
        }
        
        private void btnCancel_Click(object sender, RoutedEventArgs e) {
            this.Close();
        }
        
        private void Pass_KeyDown(object sender, KeyEventArgs e) {
            if ((e.Key == Key.Return))
            {
                // The OK handler ignores its sender and event arguments, so passing null is enough
                // to submit on Enter.
                btnOK_Click(null, null);
            }
        }
        
        private void PasswordBox_GotFocus(object sender, RoutedEventArgs e) {
            // Clears the password each time the box gets focus, so the user always types a fresh
            // value.
            this.PasswordBox.Password = string.Empty;
        }
    }    
}
