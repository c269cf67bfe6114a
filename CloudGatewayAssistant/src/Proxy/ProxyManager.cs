using System.Net;
using System.Net.Http;

namespace Cloud_Gateway_Assistant.Proxy
{
    /// <summary>
    /// Builds the handler for every gateway and download request; the setting "ignoreProxy"
    /// (written by ProxySettingsWindow) switches the proxy off.
    /// </summary>
    public class ProxyManager
    {
        public HttpClientHandler GetHttpClientHandler()
        {
            var handler = new HttpClientHandler();

            if (ConfigManager.Instance.GetValue("ignoreProxy") == "1")
            {
                handler.UseProxy = false;
            }
            else
            {
                // Without an own Proxy the handler takes the system proxy (HttpClient.DefaultProxy).
                handler.UseProxy = true;
                handler.DefaultProxyCredentials = CredentialCache.DefaultCredentials;
            }

            return handler;
        }
    }
}
