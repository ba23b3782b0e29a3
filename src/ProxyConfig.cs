/*
 * Asks the .NET system proxy what it would use for the service's base address and reduces the
 * answer to one of three access types for the caller.
 */
using System;
using System.Net;

namespace Valmeza
{
    public static class ProxyConfig
    {
        /// <summary>
        /// The system proxy for BASEURI: Direct when bypassed, else Proxy "host:port"; PreConfig if unreadable.
        /// </summary>
        public static InternetProxyInfo GetProxyInformation()
        {
            var info = new InternetProxyInfo { AccessType = InternetOpenType.PreConfig };
            try
            {
                var uri = new Uri(ValmezaAPI.BASEURI);
                IWebProxy proxy = WebRequest.GetSystemWebProxy();
                Uri p = proxy.IsBypassed(uri) ? null : proxy.GetProxy(uri);
                if (p == null || p == uri)
                {
                    info.AccessType = InternetOpenType.Direct;
                }
                else
                {
                    info.AccessType = InternetOpenType.Proxy;
                    info.ProxyAddress = p.Host + ":" + p.Port;
                }
            }
            catch (Exception e)
            {
                // On any error the result keeps the PreConfig access type set at the start.
                ValmezaAPI.log("ProxyConfig: " + e.Message);
            }
            return info;
        }
    }
}
