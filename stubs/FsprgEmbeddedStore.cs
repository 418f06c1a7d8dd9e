/*
 * Controller navigates its WebView to the address built from StoreParameters, then raises
 * DidLoadStore in the same call. The model classes only carry values.
 */
using System;
using System.Windows.Controls;
using FsprgEmbeddedStore.Model;

// Stand-in for the embedded store library. It is billing, so it is not rebuilt: the store page is
// shown, and no order is ever reported, so nothing here is ever paid for.
namespace FsprgEmbeddedStore
{
    public sealed class DidLoadStoreEventArgs : EventArgs
    {
    }

    public sealed class DidReceiveOrderEventArgs : EventArgs
    {
        public Order Order { get; private set; }
    }

    public sealed class Controller
    {
        public WebBrowser WebView { get; set; }

        public event EventHandler<DidLoadStoreEventArgs> DidLoadStore;

#pragma warning disable 67
        public event EventHandler<DidReceiveOrderEventArgs> DidReceiveOrder;
#pragma warning restore 67

        public void LoadWithParameters(StoreParameters parameters)
        {
            WebView.Navigate(parameters.ToURL);
            if (DidLoadStore != null)
                DidLoadStore(this, new DidLoadStoreEventArgs());
        }
    }
}

namespace FsprgEmbeddedStore.Model
{
    public enum OrderProcessType
    {
        Instant
    }

    public enum Mode
    {
        Active
    }

    public sealed class StoreParameters
    {
        public OrderProcessType OrderProcessType { get; set; }
        public string StoreId { get; set; }
        public string ProductId { get; set; }
        public Mode Mode { get; set; }
        public string Language { get; set; }
        public string Referrer { get; set; }

        public Uri ToURL
        {
            get { return new Uri(string.Format("https://store.example/{0}/{1}", Uri.EscapeDataString(StoreId), Uri.EscapeDataString(ProductId))); }
        }
    }

    public sealed class Order
    {
        public OrderItem FirstOrderItem { get; private set; }
    }

    public sealed class OrderItem
    {
        public License License { get; private set; }
    }

    public sealed class License
    {
        public string FirstLicenseCode { get; private set; }
    }
}
