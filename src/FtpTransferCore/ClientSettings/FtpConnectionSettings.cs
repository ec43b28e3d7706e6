/*
 * Holds the connection details that an FTP component is created from. New instances default to
 * passive mode and get empty proxy and SFTP settings objects, so those members are never null
 * after construction. It also builds the proxy login commands by filling the proxy's template with
 * the proxy's values and this object's values. RemotePcConnectionSettings adds nothing of its own.
 */
namespace FtpTransferCore.ClientSettings
{
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using FtpTransferCore.FtpComponentContract;
    using FtpTransferCore.FtpComponentContract.Enums;

    public class FtpConnectionSettings : IFtpConnectionSettings
    {
        public FtpConnectionSettings()
        {
            Mode = FtpMode.Passive;
            ProxySetting = new ProxySettings();
            SftpSettings = new SftpSettings();
        }

        public string Host { get; set; }

        public int Port { get; set; }

        public string UserName { get; set; }

        public string Password { get; set; }

        public bool UseAnonymousCredential { get; set; }

        public FtpMode Mode { get; set; }

        public SslMode SslMode { get; set; }

        public IProxySettings ProxySetting { get; set; }

        public ISftpSettings SftpSettings { get; set; }

        /// <summary>
        ///   Fills the placeholders %proxy_user%, %proxy_pass%, %user%, %pass%, %host% and %port%
        ///   of each step of the proxy's login sequence template.
        /// </summary>
        public IList<string> GetProxyLoginSequence()
        {
            // Steps are filled one at a time, in template order, and returned as a new list, so
            // changing the result leaves the template untouched. A null credential removes its
            // placeholder, because string.Replace treats a null replacement as empty. For example,
            // "USER %user%@%host%:%port%" with user u1, host srv and port 21 gives "USER
            // u1@srv:21". An empty template gives an empty list. A null ProxySetting or template
            // throws.
            return ProxySetting.ProxyLoginSequenceTemplate.Select(step => step
                .Replace("%proxy_user%", ProxySetting.UserName)
                .Replace("%proxy_pass%", ProxySetting.Password)
                .Replace("%user%", UserName)
                .Replace("%pass%", Password)
                .Replace("%host%", Host)
                .Replace("%port%", Port.ToString(CultureInfo.InvariantCulture))).ToList();
        }
    }

    public class RemotePcConnectionSettings : FtpConnectionSettings
    {
    }
}
