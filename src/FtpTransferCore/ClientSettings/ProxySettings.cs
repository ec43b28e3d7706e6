/*
 * Settable implementation of IProxySettings. The constructor creates an empty login template, so
 * filling the template yields an empty list instead of failing. ConnectionType starts as None
 * because None is its zero value.
 */
namespace FtpTransferCore.ClientSettings
{
    using System.Collections.Generic;

    public class ProxySettings : IProxySettings
    {
        public ProxySettings()
        {
            ProxyLoginSequenceTemplate = new List<string>();
        }

        public ProxyConnectionType ConnectionType { get; set; }

        public string HostAddress { get; set; }

        public int Port { get; set; }

        public bool IsAuthenticationRequired { get; set; }

        public string UserName { get; set; }

        public string Password { get; set; }

        public IList<string> ProxyLoginSequenceTemplate { get; set; }
    }
}
