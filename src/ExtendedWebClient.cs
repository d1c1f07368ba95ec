using System;
using System.Net;

namespace ManagedAPI
{
    /// <summary>
    /// A WebClient that uses the system's proxy only when asked to and applies KeepAlive to each
    /// request it makes.
    /// </summary>
    public class ExtendedWebClient : WebClient
    {
        public bool KeepAlive { get; set; } = true;

        public ExtendedWebClient(bool withProxy)
        {
            Proxy = withProxy ? WebRequest.GetSystemWebProxy() : null;
        }

        protected override WebRequest GetWebRequest(Uri address)
        {
            WebRequest request = base.GetWebRequest(address);
            HttpWebRequest httpRequest = request as HttpWebRequest;
            if (httpRequest != null)
            {
                httpRequest.KeepAlive = KeepAlive;
            }
            return request;
        }
    }
}
