/*
 * Hosts an embedded store in storeBrowser and turns a completed purchase into a saved product key.
 * The constructor builds fixed store parameters, wires the controller's events and starts loading;
 * Retry reloads with the same parameters. When an order arrives, the first license code is saved
 * to settings, this window closes and ProductKeyWindow opens modally under the same owner.
 */
using FsprgEmbeddedStore;
using FsprgEmbeddedStore.Model;
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Input;

namespace AudioNote.UI
{
	public sealed partial class FastspringWindow : Window
	{
		private readonly StoreParameters _params;
		private readonly Controller _controller;
		private Order _order;

		public FastspringWindow()
		{
			InitializeComponent();

			_params = new StoreParameters();
			_params.OrderProcessType = OrderProcessType.Instant;
			_params.StoreId = "audionote";
			_params.ProductId = "audionote";
			_params.Mode = Mode.Active;
			// The store language follows the current culture, e.g. "de" for German.
			_params.Language = CultureInfo.CurrentCulture.TwoLetterISOLanguageName;
			_params.Referrer = "audio note";

			_controller = new Controller();
			_controller.DidLoadStore += DidLoadStore;
			_controller.DidReceiveOrder += (sender, e) =>
			{
				_order = e.Order;
				Properties.Settings.Default.ProductKey = _order.FirstOrderItem.License.FirstLicenseCode;
				Properties.Settings.Default.Save();
				storeBrowser.Visibility = Visibility.Hidden;
				Close();
				var window = new ProductKeyWindow();
				window.Owner = Owner;
				window.ShowDialog();
			};
			_controller.WebView = storeBrowser;
			DataContext = _controller;
			_controller.LoadWithParameters(_params);
		}

		private void DidLoadStore(object sender, DidLoadStoreEventArgs e)
		{
			// A new store load discards any order kept from an earlier load.
			_order = null;
			storeBrowser.Visibility = Visibility.Visible;
		}

		private void RetryButton_Click(object sender, RoutedEventArgs e)
		{
			_controller.LoadWithParameters(_params);
		}

		private void WebsiteLabel_MouseDown(object sender, MouseButtonEventArgs e)
		{
			Process.Start(_params.ToURL.ToString());
		}
	}
}
