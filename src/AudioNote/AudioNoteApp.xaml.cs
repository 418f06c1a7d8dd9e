/*
 * Starts the application, shows the main window, and sends details of unhandled exceptions to a
 * remote error-reporting endpoint as a form-encoded POST. OnStartup registers HandleCrash on the
 * AppDomain before any window exists. HandleCrash filters by revision and passes the exception to
 * ReportError. ReportError gathers the app, OS and CLR versions from the helper methods and builds
 * the request body with NameValueCollectionToPOSTDataString.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows;
using System.Reflection;
using System.Net;
using System.Collections.Specialized;
using System.IO;
using System.Net.Sockets;


namespace AudioNote
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    internal sealed partial class App : Application
    {

        /// <summary>
        /// Uses the ClickOnce deployment version when the app is network-deployed, otherwise the
        /// version of the entry assembly.
        /// </summary>
        private static Version GetCurrentVersion()
        {
            if (System.Deployment.Application.ApplicationDeployment.IsNetworkDeployed)
            {
                return System.Deployment.Application.ApplicationDeployment.CurrentDeployment.CurrentVersion;
            }
            else
            {
                return Assembly.GetEntryAssembly().GetName().Version;
            }
        }

        internal static string GetVersionString()
        {
            Version v = GetCurrentVersion();
            return string.Format("{0}.{1}.{2}", v.Major, v.Minor, v.Revision);
        }

        internal static Version GetOsVersion()
        {
            return Environment.OSVersion.Version;
        }

        internal static Version GetClrVersion()
        {
            return Environment.Version;
        }

        /// <summary>
        /// Joins escaped key=value pairs with "&amp;" in the order the keys were added; for example
        /// Product=Audio Note becomes "Product=Audio%20Note".
        /// </summary>
        private static string NameValueCollectionToPOSTDataString(NameValueCollection nameValueCollection)
        {
            return string.Join("&",
                               Array.ConvertAll(
                                   nameValueCollection.AllKeys,
                                   key =>
                                   String.Format("{0}={1}", Uri.EscapeDataString(key), Uri.EscapeDataString(nameValueCollection[key]))));
        }

        /// <summary>
        /// Every failure, from creating the request to reading the reply, is swallowed by the empty
        /// catch, so a report never raises a second exception out of the crash handler.
        /// </summary>
        internal static void ReportError(Exception ex)
        {
            try
            {
                WebRequest wrGETURL = WebRequest.Create("http://www.vendor.example/audionote/analytics/errorreporting.ashx");


                wrGETURL.Method = "POST";

                NameValueCollection parameters = new NameValueCollection();
                parameters.Add("Version", GetCurrentVersion().ToString());
                parameters.Add("Product", "AudioNote");
                parameters.Add("OSVer", GetOsVersion().ToString());
                parameters.Add("DotNet", GetClrVersion().ToString());
                parameters.Add("Exception", ex.ToString());

                string postData = NameValueCollectionToPOSTDataString(parameters);

                byte[] bytePost = Encoding.UTF8.GetBytes(postData);

                wrGETURL.ContentType = "application/x-www-form-urlencoded";
                // The length is the byte count of the UTF-8 body and is set before
                // GetRequestStream opens the stream the body is written to.
                wrGETURL.ContentLength = bytePost.Length;
                using (Stream stream = wrGETURL.GetRequestStream())
                {
                    stream.Write(bytePost, 0, bytePost.Length);
                }

                // The reply body is only echoed to the console; fetching the response is what
                // completes the request.
                using (WebResponse response = wrGETURL.GetResponse())
                {
                    using (Stream stream = response.GetResponseStream())
                    {
                        using (StreamReader reader = new System.IO.StreamReader(stream))
                        {
                            string s = reader.ReadToEnd();
                            Console.WriteLine(s);
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Crashes are reported from here on, and the main window opens.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // Subscribing before the main window is created means exceptions thrown while
            // constructing or showing it also reach HandleCrash.
            AppDomain.CurrentDomain.UnhandledException += HandleCrash;
            new MainWindow().Show();
        }

        private void HandleCrash(Object sender, UnhandledExceptionEventArgs e)
        {
            if (GetCurrentVersion().Revision == 0)
            return;

            ReportError((Exception)e.ExceptionObject);
        }
    }
}
