/*
 * Wraps a System.Net.WebProxy built from a host and port and exposes it through IWebProxy,
 * forwarding GetProxy and IsBypassed to it. Credentials, local bypass, default-credential use and
 * address are changed through paired Get and Set methods that write directly to the wrapped proxy.
 */
using System.Net;

/// <summary>
/// Contains information how to connect to a proxy server.
/// </summary>
/// <remarks>
/// <para>since IWebProxy is an interface, a class implementing it is required.</para>
/// </remarks>
sealed class WebProxyAdapter : IWebProxy
{
    private System.Net.WebProxy proxy;

    public WebProxyAdapter(string host, int port)
    {
        this.proxy = new System.Net.WebProxy(host, port);
        // Starts without default credentials; SetUseDefaultCredentials can turn them on.
        this.proxy.UseDefaultCredentials = false;
    }

    /// <summary>
    /// The interface setter does nothing, so credentials change only through SetCredentials.
    /// </summary>
    public System.Net.ICredentials Credentials { get { return proxy.Credentials; } set { } }

    public void SetCredentials(ICredentials value)
    {
        this.proxy.Credentials = value;
    }

    public bool GetBypassOnLocal()
    {
        return proxy.BypassProxyOnLocal;
    }

    public void SetBypassOnLocal(bool Value)
    {
        this.proxy.BypassProxyOnLocal = Value;
    }

    public System.Uri GetProxy(System.Uri destination)
    {
        return proxy.GetProxy(destination);
    }

    public bool IsBypassed(System.Uri host)
    {
        return proxy.IsBypassed(host);
    }

    public bool GetUseDefaultCredentials()
    {
        return proxy.UseDefaultCredentials;
    }

    public void SetUseDefaultCredentials(bool value)
    {
        this.proxy.UseDefaultCredentials = value;
    }

    public System.Uri GetAddress()
    {
        return proxy.Address;
    }

    public void SetAddress(System.Uri value)
    {
        this.proxy.Address = value;
    }
}
