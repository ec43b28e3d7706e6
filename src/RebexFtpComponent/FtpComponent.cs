/*
 * Wraps one Rebex FTP client behind the FtpComponentContract interface, turning library failures
 * into contract exceptions and library events into contract events. OpenConnection must run first:
 * it picks a direct, FTP-proxy or socket-proxy route, logs in, then records the root directory and
 * server OS. Later file, directory and listing calls share the client's working directory; several
 * change it and change it back, and some retry with library settings (hidden-file listing,
 * machine-readable listing) briefly switched off and restored in finally. Errors pass through the
 * HandleException overloads, whose every branch throws. AbortTransfer sets a flag that the chunked
 * mobile upload loops check between parts.
 */
namespace RebexFtpComponent
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.NetworkInformation;
    using System.Net.Sockets;
    using System.Security;

    using ObraNor.IO.FileSystemUtilities;

    using FileSystemItemCollection = Rebex.IO.FileSystemItemCollection;
    using FtpComponentContract = FtpTransferCore.FtpComponentContract;
    using FtpItem = Rebex.Net.FtpItem;
    using Path = ObraNor.IO.FileSystemUtilities.Path;

    public class FtpComponent : FtpComponentContract.IFtpComponent
    {
        /// <summary>
        /// FTP reply code for "not logged in"; compared against the reply to each proxy login step
        /// to detect rejected credentials.
        /// </summary>
        private const int _notLoggedInErrorCode = 530;

        /// <summary>
        /// Shared converter that maps socket, FTP, TLS, IO and argument failures to contract
        /// exceptions; its result is always thrown by the caller.
        /// </summary>
        private readonly ExceptionConverter _exceptionConverter;

        /// <summary>
        /// Protected so a derived class can use the client, for example when overriding the virtual
        /// Connect. CopyToAnotherServer also reads this field from the destination component.
        /// </summary>
        protected readonly Rebex.Net.Ftp _ftp;

        /// <summary>
        /// Null means transfers keep whatever transfer type the client already has; see
        /// SetTransferType.
        /// </summary>
        private FtpTransferCore.ClientSettings.ITransferModeSettings _transferModeSettings;

        /// <summary>
        /// Set by AbortTransfer and reset at the start of each mobile upload; the mobile loops
        /// check it before sending each part.
        /// </summary>
        private bool _isStopRequest;

        public FtpComponent(FtpComponentContract.IFtpConnectionSettings ftpConnectionSettings)
        {
            // Settings are kept for OpenConnection, the mobile part-size choice and
            // IsToUsePassiveMode; they can be replaced later through UpdateFtpConnectionSettings.
            FtpConnectionSettings = ftpConnectionSettings;
            _ftp = new Rebex.Net.Ftp();
            // Handlers are attached once here and removed in Dispose. The mobile upload and FTP
            // proxy check methods detach them for a while and re-attach them in finally.
            AddEventHandlers();
            _exceptionConverter = new ExceptionConverter();
            // Hidden-file listing is the default state. Every method that switches it off restores
            // it to true in a finally block.
            _ftp.Settings.ForceListHiddenFiles = true;
        }

        /// <summary>
        /// Forwards progress, command and response notifications from the Rebex client to this
        /// component's events.
        /// </summary>
        private void AddEventHandlers()
        {
            _ftp.TransferProgressChanged += Ftp_TransferProgressChanged;
            _ftp.CommandSent += Ftp_CommandSent;
            _ftp.ResponseRead += Ftp_ResponseRead;
        }

        private void Ftp_TransferProgressChanged(object sender, Rebex.Net.FtpTransferProgressChangedEventArgs e)
        {
            RaiseFtpTransferProgressChanged(e);
        }

        private void RaiseFtpTransferProgressChanged(Rebex.Net.FtpTransferProgressChangedEventArgs eventArgs)
        {
            // The delegate is copied to a local first, so a subscriber removed between the null
            // check and the call cannot cause a null reference.
            var transferProgressChanged = TransferProgressChanged;
            // Only the byte count is carried over into the contract event arguments.
            var args = new FtpTransferCore.FtpComponentContract.EventArgs.TransferProgressChangedEventArgs(eventArgs.BytesTransferred);
            transferProgressChanged?.Invoke(this, args);
        }

        private void Ftp_CommandSent(object sender, Rebex.Net.FtpCommandSentEventArgs e)
        {
            RaiseCommandSent(e.Command);
        }

        private void RaiseCommandSent(string command)
        {
            var commandSent = CommandSent;
            commandSent?.Invoke(this, new FtpTransferCore.FtpComponentContract.EventArgs.CommandSentEventArgs(command));
        }

        private void Ftp_ResponseRead(object sender, Rebex.Net.FtpResponseReadEventArgs e)
        {
            RaiseResponseReceived(e.Response);
        }

        private void RaiseResponseReceived(string response)
        {
            var responseReceived = ResponseReceived;
            responseReceived?.Invoke(this, new FtpTransferCore.FtpComponentContract.EventArgs.ResponseReadEventArgs(response));
        }

        public event EventHandler<FtpTransferCore.FtpComponentContract.EventArgs.TransferProgressChangedEventArgs> TransferProgressChanged;

        /// <summary>
        /// Raised only by the chunked mobile upload methods, with the cumulative number of bytes
        /// sent so far. TransferProgressChanged is detached while they run.
        /// </summary>
        public event EventHandler<FtpTransferCore.FtpComponentContract.EventArgs.TransferProgressChangedEventArgs> MobileProgressChanged;

        public event EventHandler<FtpTransferCore.FtpComponentContract.EventArgs.CommandSentEventArgs> CommandSent;

        public event EventHandler<FtpTransferCore.FtpComponentContract.EventArgs.ResponseReadEventArgs> ResponseReceived;

        public bool IsBusy
        {
            get
            {
                return _ftp.IsBusy;
            }
        }

        /// <summary>
        /// Set by OpenConnection from the working directory the server reports right after login.
        /// </summary>
        public string RootDirectory { get; private set; }

        /// <summary>
        /// Set by OpenConnection from the SYST reply; see GetServerOsName.
        /// </summary>
        public FtpTransferCore.FtpComponentContract.Enums.ServerOsName ServerOsName { get; private set; }

        /// <summary>
        /// Exposed in minutes while the client stores milliseconds. Reading truncates: 90000 ms
        /// gives 1.5 minutes, read back as 1. Setting 2 stores 120000 ms.
        /// </summary>
        public int TimeOut
        {
            get
            {
                return (int)TimeSpan.FromMilliseconds(_ftp.Timeout).TotalMinutes;
            }
            set
            {
                _ftp.Timeout = (int)TimeSpan.FromMinutes(value).TotalMilliseconds;
            }
        }

        public FtpComponentContract.IFtpConnectionSettings FtpConnectionSettings
        {
            get;
            private set;
        }

        /// <summary>
        /// Write-only; the value is consulted for every upload, download and server-to-server copy.
        /// </summary>
        public FtpTransferCore.ClientSettings.ITransferModeSettings TransferModeSettings
        {
            set
            {
                _transferModeSettings = value;
            }
        }

        /// <summary>
        /// Order matters. The network check runs before any socket work, and the passive flag is
        /// set before connecting. Root directory and OS are read only after login succeeds. Any
        /// failure, including a NetworkNotAvailableException thrown outside the try, is either
        /// raised as is or converted with the proxy settings in scope.
        /// </summary>
        public void OpenConnection()
        {
            var settings = FtpConnectionSettings;

            CheckIsNetworkAvailable();

            // Any mode other than Passive means active mode.
            _ftp.Passive = settings.Mode == FtpComponentContract.Enums.FtpMode.Passive;

            try
            {
                switch (settings.ProxySetting.ConnectionType)
                {
                    case (FtpTransferCore.ClientSettings.ProxyConnectionType.FtpProxy):
                        OpenConnectionThroughFtpProxy(settings);
                        break;
                    case (FtpTransferCore.ClientSettings.ProxyConnectionType.None):
                        OpenConnectionWithoutProxy(settings);
                        break;
                    default:
                        // Other proxy settings
                        OpenConnectionThroughOtherProxy(settings);
                        break;
                }

                RootDirectory = _ftp.GetCurrentDirectory();
                ServerOsName = GetServerOsName();
            }
            catch (Exception ex)
            {
                // HandleException always throws, so OpenConnection never returns normally after a
                // failure.
                HandleException(ex, settings.ProxySetting);
            }
        }

        /// <summary>
        /// Reports the contract's own exception when the machine has no usable network interface,
        /// instead of a socket timeout later.
        /// </summary>
        private static void CheckIsNetworkAvailable()
        {
            if (NetworkInterface.GetIsNetworkAvailable() == false)
            {
                throw new FtpComponentContract.Exceptions.NetworkNotAvailableException();
            }
        }

        /// <summary>
        /// With an FTP-style proxy the client connects to the proxy host, and both proxy and target
        /// logins are sent as raw commands from the settings' login sequence.
        /// </summary>
        private void OpenConnectionThroughFtpProxy(FtpComponentContract.IFtpConnectionSettings settings)
        {
            ConnectToFtpProxyServer(settings.ProxySetting);
            LoginOnFtpProxyServer(settings.GetProxyLoginSequence(), settings.ProxySetting);
        }

        private void ConnectToFtpProxyServer(FtpTransferCore.ClientSettings.IProxySettings ps)
        {
            try
            {
                // An already open connection is reused rather than reconnected.
                if (IsConnectionOpen() == false)
                {
                    _ftp.Connect(ps.HostAddress, ps.Port);
                }
            }
            catch (Rebex.Net.FtpException ex)
            {
                // FtpException is converted with the proxy settings, so errors can name the proxy
                // rather than the target server.
                throw _exceptionConverter.Convert(ex, ps);
            }
        }

        /// <summary>
        /// Callers rely on this returning false before connecting. Any exception here goes to
        /// HandleException, which always throws, so the return false below is never reached.
        /// </summary>
        public bool IsConnectionOpen()
        {
            try
            {
                return _ftp.GetConnectionState().Connected;
            }
            catch (Exception ex)
            {
                HandleException(ex);
                return false;
            }
        }

        /// <summary>
        /// Sends each command of the login sequence and reads exactly one reply per command. The
        /// template list is indexed with the same i, so it needs at least as many entries as the
        /// sequence. The template, not the sent command, decides whether a 530 blames proxy or FTP
        /// credentials.
        /// </summary>
        private void LoginOnFtpProxyServer(IList<string> proxyLoginSequence, FtpTransferCore.ClientSettings.IProxySettings proxySetting)
        {
            try
            {
                for (var i = 0; i < proxyLoginSequence.Count(); i++)
                {
                    _ftp.SendCommand(proxyLoginSequence[i]);
                    var response = _ftp.ReadResponse();
                    // Example: step 0 is built from a template containing "proxy_user"; a 530
                    // reply there raises WrongProxyCredentialsException. A 530 on a step without
                    // proxy placeholders raises WrongFtpCredentialsException. Any other reply code
                    // moves on to the next step.
                    ThrowOnIncorrectUserNameOrPassword(proxySetting.ProxyLoginSequenceTemplate[i], response);
                }
            }
            catch (Rebex.Net.FtpException ex)
            {
                throw _exceptionConverter.Convert(ex);
            }
        }

        private static void ThrowOnIncorrectUserNameOrPassword(string command, Rebex.Net.FtpResponse response)
        {
            if (response.Code == _notLoggedInErrorCode)
            {
                if (IsProxyError(command))
                {
                    throw new FtpTransferCore.FtpComponentContract.Exceptions.WrongProxyCredentialsException();
                }
                throw new FtpTransferCore.FtpComponentContract.Exceptions.WrongFtpCredentialsException();
            }
        }

        /// <summary>
        /// Matches the placeholder names inside a template string. It is an ordinal, case-sensitive
        /// substring test.
        /// </summary>
        private static bool IsProxyError(string command)
        {
            return command.Contains("proxy_user") || command.Contains("proxy_pass");
        }

        private void OpenConnectionWithoutProxy(FtpComponentContract.IFtpConnectionSettings settings)
        {
            // The proxy is cleared only when a new connection is made, so proxy settings left over
            // from an earlier socket-proxy session are not applied to a direct connection.
            if (IsConnectionOpen() == false)
            {
                ResetProxySettings();
                Connect(settings);
            }

            // Login runs even if the connection was already open.
            Login(settings);
        }

        private void ResetProxySettings()
        {
            _ftp.Proxy = new Rebex.Net.FtpProxy();
        }

        /// <summary>
        /// Virtual so a derived class can change how the control connection is opened.
        /// </summary>
        protected virtual void Connect(FtpComponentContract.IFtpConnectionSettings settings)
        {
            _ftp.Connect(settings.Host, settings.Port);
        }

        private void Login(FtpComponentContract.IFtpConnectionSettings settings)
        {
            // The anonymous flag overrides any user name and password in the settings.
            if (settings.UseAnonymousCredential)
            {
                _ftp.Login("anonymous", "anonymous");
                return;
            }

            _ftp.Login(settings.UserName, settings.Password);
        }

        /// <summary>
        /// The proxy is tested with a separate socket and then installed on the client before
        /// connecting, so the FTP connection goes through it.
        /// </summary>
        private void OpenConnectionThroughOtherProxy(FtpComponentContract.IFtpConnectionSettings settings)
        {
            CheckProxySettings(settings.ProxySetting);
            SetProxySettings(settings.ProxySetting);

            if (IsConnectionOpen() == false)
            {
                Connect(settings);
            }

            Login(settings);
        }

        /// <summary>
        /// Builds the same proxy object the client will use, rejects a host the library considers
        /// invalid, then opens and closes a test socket through the proxy to the proxy's host and
        /// port. A ProxySocketException is converted; other exceptions pass through.
        /// </summary>
        private void CheckProxySettings(FtpTransferCore.ClientSettings.IProxySettings ps)
        {
            var proxy = CreateFtpProxy(ps);

            try
            {
                if (Rebex.Net.ProxySocket.IsValidHost(ps.HostAddress) == false)
                {
                    throw new FtpTransferCore.FtpComponentContract.Exceptions.WrongProxyIpException();
                }

                // 60000 ms, that is 60 seconds, is the limit for this test connection only.
                var proxySocket = new Rebex.Net.ProxySocket(proxy) { Timeout = 60000 };
                proxySocket.Connect(ps.HostAddress, ps.Port);
                proxySocket.Close();
            }
            catch (Rebex.Net.ProxySocketException ex)
            {
                throw _exceptionConverter.Convert(ex);
            }
        }

        /// <summary>
        /// Maps the three socket proxy kinds to library proxy types. Any other connection type,
        /// including FtpProxy and None, stays FtpProxyType.None.
        /// </summary>
        private static Rebex.Net.FtpProxy CreateFtpProxy(FtpTransferCore.ClientSettings.IProxySettings ftpProxySetting)
        {
            var proxyType = Rebex.Net.FtpProxyType.None;
            switch (ftpProxySetting.ConnectionType)
            {
                case (FtpTransferCore.ClientSettings.ProxyConnectionType.HttpsProxy):
                    proxyType = Rebex.Net.FtpProxyType.HttpConnect;
                    break;
                case (FtpTransferCore.ClientSettings.ProxyConnectionType.Socks5Proxy):
                    proxyType = Rebex.Net.FtpProxyType.Socks5;
                    break;
                case (FtpTransferCore.ClientSettings.ProxyConnectionType.Socks4Proxy):
                    proxyType = Rebex.Net.FtpProxyType.Socks4;
                    break;
            }

            var proxy = new Rebex.Net.FtpProxy(
                proxyType,
                ftpProxySetting.HostAddress,
                ftpProxySetting.Port);

            // Credentials are attached only when the settings say authentication is required;
            // otherwise the user name and password are ignored.
            if (ftpProxySetting.IsAuthenticationRequired)
            {
                proxy.Credentials = new NetworkCredential(
                    ftpProxySetting.UserName,
                    ftpProxySetting.Password);
            }

            return proxy;
        }

        private void SetProxySettings(FtpTransferCore.ClientSettings.IProxySettings ftpProxySetting)
        {
            // Null or None leaves the client's current proxy unchanged.
            if (ftpProxySetting != null && ftpProxySetting.ConnectionType != FtpTransferCore.ClientSettings.ProxyConnectionType.None)
            {
                _ftp.Proxy = CreateFtpProxy(ftpProxySetting);
            }
        }

        /// <summary>
        /// The system string is lower-cased and searched. "unix" is tested first, so a reply
        /// containing both words counts as UnixBased. Example: "Windows_NT" gives WindowsBased, and
        /// "MACOS" gives Undefined.
        /// </summary>
        private FtpComponentContract.Enums.ServerOsName GetServerOsName()
        {
            try
            {
                var systemString = _ftp.GetSystemName();

                if (systemString.ToLower().Contains("unix"))
                {
                    return FtpComponentContract.Enums.ServerOsName.UnixBased;
                }

                return systemString.ToLower().Contains("windows")
                           ? FtpComponentContract.Enums.ServerOsName.WindowsBased
                           : FtpComponentContract.Enums.ServerOsName.Undefined;
            }
            catch (Rebex.Net.FtpException ex)
            {
                // 502	- command not implemented
                // 500	- command not understood
                if (IsOperationNotSupportedByServer(ex))
                {
                    // A server that does not implement SYST is still usable, so its OS is just
                    // left Undefined.
                    return FtpComponentContract.Enums.ServerOsName.Undefined;
                }

                // Any other FtpException is rethrown unchanged and reaches OpenConnection's
                // handler.
                throw;
            }
        }

        /// <summary>
        /// Treats replies 500 and 502 as "server lacks this command". It is used as a fallback
        /// trigger by the OS, existence, size, timestamp and permission methods.
        /// </summary>
        private static bool IsOperationNotSupportedByServer(Rebex.Net.FtpException ex)
        {
            return ex.Response != null && (ex.Response.Code == 500 || ex.Response.Code == 502);
        }

        /// <summary>
        /// Used where proxy settings are in scope, so converted messages can refer to the proxy.
        /// The checks follow the exception's runtime type in order, and every path throws. Types
        /// not listed are rethrown as they are.
        /// </summary>
        private void HandleException(Exception exception, FtpTransferCore.ClientSettings.IProxySettings proxySetting)
        {
            if (exception is FtpComponentContract.Exceptions.WrongProxyCredentialsException)
            {
                throw _exceptionConverter.Convert(exception as FtpComponentContract.Exceptions.WrongProxyCredentialsException, proxySetting);
            }

            if (exception is SocketException)
            {
                throw _exceptionConverter.Convert(exception as SocketException, proxySetting);
            }

            if (exception is Rebex.Net.FtpException)
            {
                throw _exceptionConverter.Convert(exception as Rebex.Net.FtpException, proxySetting);
            }

            if (exception is Rebex.Net.TlsException)
            {
                throw _exceptionConverter.Convert(exception as Rebex.Net.TlsException);
            }

            if (exception is ArgumentException)
            {
                throw _exceptionConverter.Convert(exception as ArgumentException, proxySetting);
            }
            
            throw exception;
        }

        /// <summary>
        /// Same dispatch for operations after connecting. It also converts IOException, such as
        /// local file errors during transfers. Every path throws, including the final rethrow of
        /// unlisted types.
        /// </summary>
        private void HandleException(Exception exception)
        {
            if (exception is SocketException)
            {
                throw _exceptionConverter.Convert(exception as SocketException);
            }

            if (exception is Rebex.Net.FtpException)
            {
                throw _exceptionConverter.Convert(exception as Rebex.Net.FtpException);
            }

            if (exception is Rebex.Net.TlsException)
            {
                throw _exceptionConverter.Convert(exception as Rebex.Net.TlsException);
            }

            if (exception is System.IO.IOException)
            {
                throw _exceptionConverter.Convert(exception as System.IO.IOException);    
            }

            throw exception;
        }

        public void ResumeFileUpload(string localPath, string remotePath, long resumeOffset)
        {
            try
            {
                using (var upload = new FileStream(localPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // The local stream is positioned at the offset before PutFile, which receives
                    // the same offset for the remote side.
                    upload.Seek(resumeOffset, SeekOrigin.Begin);
                    SetTransferType(localPath);
                    _ftp.PutFile(upload, remotePath, resumeOffset, -1);
                    upload.Close();
                }
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
        }

        public void UploadFile(string localPath, string remotePath)
        {
            // The local file is opened before the try, so a failure to open it is raised without
            // conversion. FileShare.ReadWrite lets the file be read while another process still
            // has it open for writing.
            var upload = new FileStream(localPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            
            try
            {
                SetTransferType(localPath);
                _ftp.PutFile(upload, remotePath);
            }
            catch (Exception ex)
            {
                // Reply 552 for a zero-length source counts as success, so empty files do not fail
                // the transfer.
                if (ex is Rebex.Net.FtpException && IsEmptyFileUploadFailedDueToStorageUnavailability(ex as Rebex.Net.FtpException, upload))
                {
                    return;
                }
                
                HandleException(ex);
            }
            finally
            {
                upload.Close();
            }
        }

        public void UploadMobileFile(string localPath, string remotePath)
        {
            var firstPartOfFile = true;

            _isStopRequest = false;

            // The host named here gets 102400-byte parts; every other host gets 512000-byte parts.
            int uploadPartSize = FtpConnectionSettings.Host.Equals("pctomobile.example") ?
                102400 : 512000;

            var upload = new FileStream(localPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            
            try
            {
                // The regular progress event is detached so per-part library progress is not
                // reported. Instead, MobileProgressChanged reports the running total after each
                // part.
                _ftp.TransferProgressChanged -= Ftp_TransferProgressChanged;
                SetTransferType(localPath);
                // Any existing remote file is deleted first, so the parts below start a fresh file
                // rather than appending to old content.
                if (IsFileExists(remotePath))
                {
                    DeleteFile(remotePath);
                }

                long totalUploadFileSize = 0;
                // firstPartOfFile forces one pass even for an empty file, so an empty remote file
                // is still created. Example with 1200000 bytes and 512000-byte parts, if each call
                // sends a full part: PutFile 512000, AppendFile 512000, AppendFile 176000, total
                // 1200000, and the loop ends.
                while (totalUploadFileSize != upload.Length || firstPartOfFile)
                {
                    // Checked only between parts, so a stop takes effect after the current part
                    // finishes or after the Abort issued by AbortTransfer interrupts it.
                    if (_isStopRequest)
                    {
                        throw new FtpComponentContract.Exceptions.OperationAbortedException("Stopped");
                    }

                    // The stream is re-seeked to the confirmed total on each pass, so the next
                    // part starts right after the bytes the server accepted.
                    upload.Seek(totalUploadFileSize, SeekOrigin.Begin);
                    if (firstPartOfFile)
                    {
                        // Only the first part uses PutFile; the rest append to the file it
                        // created. Each call's return value is added to the running total.
                        totalUploadFileSize += _ftp.PutFile(upload, remotePath, totalUploadFileSize, uploadPartSize);
                        firstPartOfFile = false;
                    }
                    else
                    {
                        totalUploadFileSize += _ftp.AppendFile(upload, remotePath, uploadPartSize);
                    }

                    var eventArgs = new FtpComponentContract.EventArgs.TransferProgressChangedEventArgs(totalUploadFileSize);
                    var progressChanged = MobileProgressChanged;
                    progressChanged?.Invoke(this, eventArgs);
                }
            }
            catch (Exception ex)
            {
                if (ex is Rebex.Net.FtpException && IsEmptyFileUploadFailedDueToStorageUnavailability(ex as Rebex.Net.FtpException, upload))
                {
                    return;    
                }
                
                HandleException(ex);
            }
            finally
            {
                upload.Close();
                // Re-attached whether the loop finished, was stopped or failed, so later transfers
                // report progress again.
                _ftp.TransferProgressChanged += Ftp_TransferProgressChanged;
            }
        }

        /// <summary>
        /// Continues an interrupted chunked upload by appending only, starting at resumeOffset. If
        /// resumeOffset already equals the local length, nothing is sent. Part size, stop flag and
        /// event handling match UploadMobileFile.
        /// </summary>
        public void ResumeMobileFileUpload(string localPath, string remotePath, long resumeOffset)
        {
            try
            {
                int uploadPartSize = FtpConnectionSettings.Host.Equals("pctomobile.example") ?
                    102400 : 512000;
                _isStopRequest = false;
                _ftp.TransferProgressChanged -= Ftp_TransferProgressChanged;
                SetTransferType(localPath);

                using (FileStream upload = new FileStream(localPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    upload.Seek(resumeOffset, SeekOrigin.Begin);
                    // The loop ends only when the offset equals the local length exactly.
                    while (resumeOffset != upload.Length)
                    {
                        if (_isStopRequest)
                        {
                            throw new FtpComponentContract.Exceptions.OperationAbortedException("Stopped");
                        }

                        // Each part starts exactly at the confirmed offset, which grows by the
                        // amount each AppendFile call returns.
                        upload.Seek(resumeOffset, SeekOrigin.Begin);
                        resumeOffset += _ftp.AppendFile(upload, remotePath, uploadPartSize);
                        var eventArgs = new FtpComponentContract.EventArgs.TransferProgressChangedEventArgs(resumeOffset);
                        var progressChanged = MobileProgressChanged;
                        progressChanged?.Invoke(this, eventArgs);
                    }

                    upload.Close();
                }
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
            finally
            {
                _ftp.TransferProgressChanged += Ftp_TransferProgressChanged;
            }
        }

        /// <summary>
        /// Chooses ASCII or binary per file path from the transfer mode settings. The client is
        /// touched only when the type actually changes.
        /// </summary>
        private void SetTransferType(string filePath)
        {
            if (_transferModeSettings == null)
            {
                return;
            }

            var newTransferType = GetTransferType(filePath);
            if (_ftp.TransferType != newTransferType)
            {
                _ftp.TransferType = newTransferType;
            }
        }

        /// <summary>
        /// A mode other than Binary or Ascii throws ArgumentOutOfRangeException. Transfer methods
        /// pass it to HandleException, which rethrows it unchanged.
        /// </summary>
        private Rebex.Net.FtpTransferType GetTransferType(string filePath)
        {
            switch (_transferModeSettings.GetTransferMode(filePath))
            {
                case FtpTransferCore.ClientSettings.TransferModes.Binary: return Rebex.Net.FtpTransferType.Binary;
                case FtpTransferCore.ClientSettings.TransferModes.Ascii: return Rebex.Net.FtpTransferType.Ascii;
            }

            throw new ArgumentOutOfRangeException();
        }

        /// <summary>
        /// True only for reply 552 when the source stream is empty; the upload methods then treat
        /// the failure as success.
        /// </summary>
        private static bool IsEmptyFileUploadFailedDueToStorageUnavailability(Rebex.Net.FtpException ex, Stream stream)
        {
            return ex.Response != null && ex.Response.Code == 552 &&
                   stream.Length == 0;
        }

        public void DownloadFile(string remotePath, string localPath)
        {
            try
            {
                // The transfer type is chosen from the local path's name, not the remote one.
                SetTransferType(localPath);
                _ftp.GetFile(remotePath, localPath);
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
        }

        public void ResumeFileDownload(string remotePath, string localPath, long resumeOffset)
        {
            try
            {
                SetTransferType(localPath);
                // The same offset is passed for both offset parameters of GetFile.
                _ftp.GetFile(remotePath, localPath, resumeOffset, resumeOffset);
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
        }

        public void CreateDirectory(string path)
        {
            try
            {
                _ftp.CreateDirectory(path);
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
        }

        public void Rename(string fromPath, string toPath)
        {
            try
            {
                _ftp.Rename(fromPath, toPath);
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
        }

        /// <summary>
        /// First tries the library's recursive delete. If that ends in
        /// MultiFileOperationsNotAllowedException, it falls back to listing and deleting item by
        /// item.
        /// </summary>
        public void DeleteDirectoryRecursively(string path)
        {
            try
            {
                DeleteDir(path, Rebex.IO.TraversalMode.Recursive);
            }
            catch (FtpComponentContract.Exceptions.MultiFileOperationsNotAllowedException)
            {
                DeleteDirectoryOnMultiFile(path);
            }
        }

        /// <summary>
        /// If the server refuses with both "Cannot delete remote directory" and "File unavailable"
        /// in the message, the delete is retried once with hidden-file listing off. Every other
        /// failure goes to HandleException.
        /// </summary>
        private void DeleteDir(string path, Rebex.IO.TraversalMode traversalMode)
        {
            try
            {
                _ftp.Delete(path, traversalMode);
            }
            catch (Exception ex)
            {
                if (ex is Rebex.Net.FtpException && IsDeleteDirFailedDueToFileUnavailability(ex as Rebex.Net.FtpException))
                {
                    DeleteDirByDisablingForceListHiddenFilesSetting(path, traversalMode);
                }
                else
                {
                    HandleException(ex);
                }
            }
        }

        private static bool IsDeleteDirFailedDueToFileUnavailability(Rebex.Net.FtpException ex)
        {
            // Matches on message text, so it is case-sensitive and depends on the exact wording
            // produced by the library.
            return ex.Message.Contains("Cannot delete remote directory") && ex.Message.Contains("File unavailable");
        }

        private void DeleteDirByDisablingForceListHiddenFilesSetting(string path, Rebex.IO.TraversalMode traversalMode)
        {
            try
            {
                // The delete is retried without forced hidden-file listing. The finally block
                // restores the default, even if this attempt fails.
                _ftp.Settings.ForceListHiddenFiles = false;
                _ftp.Delete(path, traversalMode);
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
            finally
            {
                _ftp.Settings.ForceListHiddenFiles = true;
            }
        }

        /// <summary>
        /// Depth-first: each subdirectory is emptied recursively, files are deleted one by one, and
        /// the directory itself is removed last, once it is empty.
        /// </summary>
        private void DeleteDirectoryOnMultiFile(string path)
        {
            try
            {
                var items = GetDirectoryListing(path);

                foreach (var item in items)
                {
                    if (item.IsDirectory)
                    {
                        DeleteDirectoryOnMultiFile(item.FullPath);
                    }
                    else
                    {
                        DeleteFile(item.FullPath);
                    }
                }

                RemoveEmptyDirectory(path);
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
        }

        private void RemoveEmptyDirectory(string remotePath)
        {
            _ftp.RemoveDirectory(remotePath);
        }

        /// <summary>
        /// Non-recursive delete. If multi-file operations are refused, the directory is removed
        /// only when a fresh listing shows it empty; otherwise the original exception is rethrown.
        /// </summary>
        public void DeleteDirectory(string path)
        {
            try
            {
                DeleteDir(path, Rebex.IO.TraversalMode.NonRecursive);
            }
            catch (FtpComponentContract.Exceptions.MultiFileOperationsNotAllowedException)
            {
                if (GetDirectoryListing(path).Count == 0)
                {
                    RemoveEmptyDirectory(path);
                }
                else
                {
                    throw;
                }
            }
        }

        public void DeleteFile(string path)
        {
            try
            {
                _ftp.DeleteFile(path);
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
        }

        /// <summary>
        /// Lists a directory as contract items with full paths. If path is not the current
        /// directory (exact string match against the slash-prefixed form), it changes into path,
        /// lists, then changes back.
        /// </summary>
        public Collection<IFileSystemItem> GetDirectoryListing(string path)
        {
            try
            {
                var currentDirectory = GetCurrentDirectory();
                return currentDirectory.Equals(path) ? GetFileSystemItems() : GetFileSystemItems(path, currentDirectory);
            }
            catch (Exception ex)
            {
                HandleException(ex);
                // Never reached: HandleException always throws.
                return null;
            }
        }

        /// <summary>
        /// Full paths are built from the current directory, so callers must already be in the
        /// directory they want listed.
        /// </summary>
        private Collection<IFileSystemItem> GetFileSystemItems()
        {
            Rebex.Net.FtpItemCollection ftpItems = GetList();

            string currentDir = GetCurrentDirectory();

            var itemCollection = new Collection<IFileSystemItem>();
            foreach (FtpItem ftpItem in ftpItems)
            {
                itemCollection.Add(ToFileSystemItem(ftpItem, currentDir));
            }

            return itemCollection;
        }

        /// <summary>
        /// An empty result might be real, or might come from a server that mishandles a listing
        /// option. It retries first without the machine-processing (MLSD) extension, then with
        /// hidden-file listing off. A truly empty directory is therefore listed three times, and
        /// the last result is returned.
        /// </summary>
        private Rebex.Net.FtpItemCollection GetList()
        {
            var ftpItems = _ftp.GetList();

            if (ftpItems.Count != 0)
            {
                return ftpItems;
            }

            ftpItems = GetListByDisablingMachineProcessingList();

            if (ftpItems.Count == 0)
            {
                return GetListByDisablingForceListHiddenFilesSetting();
            }

            return ftpItems;
        }

        private Rebex.Net.FtpItemCollection GetListByDisablingMachineProcessingList()
        {
            try
            {
                // The extension flag is cleared for this one listing; the finally block always
                // sets it back.
                _ftp.EnabledExtensions &= ~Rebex.Net.FtpExtensions.MachineProcessingList;
                return _ftp.GetList();
            }
            finally
            {
                _ftp.EnabledExtensions |= Rebex.Net.FtpExtensions.MachineProcessingList;
            }
        }

        private Rebex.Net.FtpItemCollection GetListByDisablingForceListHiddenFilesSetting()
        {
            try
            {
                // Hidden-file listing is switched off for this listing only and is restored to
                // true in finally.
                _ftp.Settings.ForceListHiddenFiles = false;
                return _ftp.GetList();
            }
            finally
            {
                _ftp.Settings.ForceListHiddenFiles = true;
            }
        }

        private IFileSystemItem ToFileSystemItem(Rebex.Net.FtpItem item, string dirPath)
        {
            string fullPath = Path.Combine(dirPath, item.Name);
            // Any backslashes from combining are turned into forward slashes. Example: "/pub" and
            // "a.txt" give "/pub/a.txt", and "/pub\a.txt" also becomes "/pub/a.txt".
            string pathWithSlashes = fullPath.Replace('\\', '/');
            var fileSystemItem = new FileSystemItem(
                item.Name,
                pathWithSlashes,
                IsDirectory(item),
                item.Length,
                item.Modified,
                item.CreationTime,
                item.LastAccessTime,
                GetUnixFilePermissions(item.Permissions))
            {
                IsFtpItem = true, 
                IsSymlink = item.IsLink,
                SymlinkPath = item.SymlinkPath
            };

            return fileSystemItem;
        }

        /// <summary>
        /// A symlink counts as a directory only if its target, looked up on the server, is a
        /// directory. A non-link item without a symlink path is a file.
        /// </summary>
        private bool IsDirectory(Rebex.Net.FtpItem item)
        {
            if (item.IsDirectory)
            {
                return true;
            }

            if (item.SymlinkPath == null)
            {
                return false;
            }

            Rebex.IO.FileSystemItem symlinkItem;
            try
            {
                symlinkItem = ((Rebex.Net.IFtp)_ftp).GetInfo(item.SymlinkPath, false);
            }
            catch (VerificationException)
            {
                symlinkItem = null;
            }

            return symlinkItem != null && symlinkItem.IsDirectory;
        }

        /// <summary>
        /// Without permission data from the listing, the result is flagged unknown rather than
        /// given zero permissions.
        /// </summary>
        private static UnixFilePermissions GetUnixFilePermissions(Rebex.Net.FtpItemPermissions? permissions)
        {
            if (permissions != null)
            {
                return new UnixFilePermissions((int)permissions);
            }

            return new UnixFilePermissions
            {
                ArePermissionsUnknown = true
            };
        }

        /// <summary>
        /// The working directory is restored only if listing succeeds; an exception from
        /// GetFileSystemItems leaves it changed.
        /// </summary>
        private Collection<IFileSystemItem> GetFileSystemItems(string path, string currentDirectory)
        {
            ChangeWorkingDirectory(path);
            Collection<IFileSystemItem> items = GetFileSystemItems();
            ChangeWorkingDirectory(currentDirectory);
            
            return items;
        }

        /// <summary>
        /// A false answer from FileExists is not trusted on its own; the parent directory listing
        /// is checked as well. Servers answering 500 or 502 go straight to the listing check.
        /// </summary>
        public bool IsFileExists(string path)
        {
            try
            {
                return _ftp.FileExists(path) || IsFileExistsUsingGetList(path);
            }
            catch (Exception ex)
            {
                if (ex is Rebex.Net.FtpException && IsOperationNotSupportedByServer(ex as Rebex.Net.FtpException))
                {
                    return IsFileExistsUsingGetList(path);
                }

                HandleException(ex);
                // Never reached: HandleException always throws.
                return false;
            }
        }

        /// <summary>
        /// Looks for a file entry, not a directory, whose name matches exactly, with case. An
        /// unavailable parent directory counts as "does not exist".
        /// </summary>
        private bool IsFileExistsUsingGetList(string filePath)
        {
            string fileName = GetFileName(filePath);
            string parentDirPath = GetParentDirPath(filePath);

            try
            {
                foreach (FtpItem item in GetFtpItemCollection(parentDirPath))
                {
                    if (item.IsFile && fileName.Equals(item.Name))
                    {
                        return true;
                    }
                }
            }
            catch (FtpComponentContract.Exceptions.FileOrFolderUnavailableException)
            {
                return false;
            }

            return false;
        }

        /// <summary>
        /// Lists in place when parentDirPath is the current directory. Otherwise it changes into
        /// it, lists, and changes back to the previous directory.
        /// </summary>
        private Rebex.Net.FtpItemCollection GetFtpItemCollection(string parentDirPath)
        {
            string currentDir = GetCurrentDirectory();
            if (currentDir.Equals(parentDirPath))
            {
                return GetList();
            }
            else
            {
                ChangeWorkingDirectory(parentDirPath);
                var collection = GetList();
                ChangeWorkingDirectory(currentDir);
                return collection;
            }
        }

        public bool IsDirectoryExists(string path)
        {
            try
            {
                return _ftp.DirectoryExists(path);
            }
            catch (Exception ex)
            {
                HandleException(ex);
                return false;
            }
        }

        public bool IsFtpReady()
        {
            return _ftp.State == Rebex.Net.FtpState.Ready;
        }

        /// <summary>
        /// Falls back to reading the size from the parent directory listing when the server does
        /// not support the size command (500 or 502).
        /// </summary>
        public long GetFileSize(string path)
        {
            try
            {
                return _ftp.GetFileLength(path);
            }
            catch (Exception ex)
            {
                if (ex is Rebex.Net.FtpException && IsOperationNotSupportedByServer(ex as Rebex.Net.FtpException))
                {
                    return GetFileSizeUsingDirListing(path);
                }

                HandleException(ex);
                return 0;
            }
        }

        /// <summary>
        /// Returns the size of the first listed item whose name matches the text after the path's
        /// last "/". Example: "/pub/a.txt" matches the item "a.txt" in "/pub". No match throws
        /// FileNotFoundException.
        /// </summary>
        private long GetFileSizeUsingDirListing(string fullPath)
        {
            var filesAndDirList = GetDirectoryListing(GetParentDirPath(fullPath));

            // ReSharper disable once LoopCanBeConvertedToQuery
            foreach (var x in filesAndDirList.Where(item => fullPath.EndsWith("/" + item.Name)))
            {
                return x.Size;
            }

            throw new FileNotFoundException();
        }

        /// <summary>
        /// The path must contain "/". Example: "/a/b.txt" gives "/a", and "/b.txt" gives "", which
        /// is replaced by "/". With no slash, LastIndexOf returns -1 and Substring throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        private static string GetParentDirPath(string fullPath)
        {
            var rpos = fullPath.LastIndexOf("/", StringComparison.Ordinal);
            var dirPath = fullPath.Substring(0, rpos);
            return string.IsNullOrEmpty(dirPath) ? "/" : dirPath;
        }

        /// <summary>
        /// Uses the server's modification-time command, falling back to the directory listing on
        /// reply 500 or 502.
        /// </summary>
        public DateTime GetFileLastModifiedDateTime(string path)
        {
            try
            {
                return _ftp.GetFileDateTime(path);
            }
            catch (Exception ex)
            {
                if (ex is Rebex.Net.FtpException && IsOperationNotSupportedByServer(ex as Rebex.Net.FtpException))
                {
                    return GetFileLastModifiedDateTimeUsingDirListing(path);
                }

                HandleException(ex);
                return DateTime.MinValue;
            }
        }

        /// <summary>
        /// Matches items the same way as GetFileSizeUsingDirListing. An item without a modified
        /// time makes .Value throw InvalidOperationException.
        /// </summary>
        private DateTime GetFileLastModifiedDateTimeUsingDirListing(string fullPath)
        {
            var filesAndDirList = GetDirectoryListing(GetParentDirPath(fullPath));

            // ReSharper disable once LoopCanBeConvertedToQuery
            foreach (var x in filesAndDirList.Where(item => fullPath.EndsWith("/" + item.Name)))
            {
                return x.ModifiedTime.Value;
            }

            throw new FileNotFoundException();
        }

        public void AbortTransfer()
        {
            // The flag is set before aborting, so a mobile loop interrupted by the abort will not
            // start another part.
            _isStopRequest = true;
            _ftp.Abort();
        }

        public void KeepAlive()
        {
            try
            {
                // No keep-alive is sent while a transfer is running, since the control channel is
                // in use.
                if (!_ftp.IsBusy)
                {
                    _ftp.KeepAlive();
                }
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
        }

        /// <summary>
        /// Only socket and FTP exceptions are converted; anything else from Disconnect passes
        /// through unchanged.
        /// </summary>
        public void CloseConnection()
        {
            try
            {
                _ftp.Disconnect();
            }
            catch (SocketException ex)
            {
                throw _exceptionConverter.Convert(ex);
            }
            catch (Rebex.Net.FtpException ex)
            {
                throw _exceptionConverter.Convert(ex);
            }
        }

        /// <summary>
        /// Updates both the live client and the stored settings, so a later OpenConnection uses the
        /// same mode.
        /// </summary>
        public void SetFtpMode(FtpComponentContract.Enums.FtpMode ftpMode)
        {
            _ftp.Passive = FtpComponentContract.Enums.FtpMode.Passive == ftpMode;
            FtpConnectionSettings.Mode = ftpMode;
        }
        
        public void ChangeWorkingDirectory(string path)
        {
            try
            {
                _ftp.ChangeDirectory(path);
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
        }

        /// <summary>
        /// Leaves the working directory at dirPath. The name match ignores case, and First throws
        /// InvalidOperationException when no entry matches.
        /// </summary>
        public DateTime? GetDirLastModifiedDateTime(string dirPath, string dirName)
        {
            var filesAndDirList = GetFileAndDirList(dirPath);
            var dirItem = filesAndDirList.First(item => item.Name.Equals(dirName, StringComparison.OrdinalIgnoreCase));
            return dirItem.ModifiedTime;
        }

        private IEnumerable<IFileSystemItem> GetFileAndDirList(string dirPath)
        {
            // Changing into dirPath first means GetDirectoryListing usually finds path equal to
            // the current directory and lists in place.
            ChangeWorkingDirectory(dirPath);
            return GetDirectoryListing(dirPath);
        }

        /// <summary>
        /// A null date does nothing. A server lacking the command (500 or 502) is skipped silently.
        /// Any other failure triggers one retry from the parent directory using the bare file name,
        /// and the previous working directory is restored in finally.
        /// </summary>
        public void SetFileLastModifiedDateTime(string remotePath, DateTime? newDateTime)
        {
            if (newDateTime != null)
            {
                try
                {
                    _ftp.SetFileDateTime(remotePath, newDateTime.Value);
                }
                catch (Rebex.Net.FtpException ex)
                {
                    if (IsOperationNotSupportedByServer(ex))
                    {
                        return;
                    }

                    var currentDir = GetCurrentDirectory();
                    try
                    {
                        ChangeWorkingDirectory(GetParentDirPath(remotePath));
                        TrySetFileLastModifiedDateTime(remotePath, newDateTime);
                    }
                    finally
                    {
                        ChangeWorkingDirectory(currentDir);
                    }
                }
            }
        }

        /// <summary>
        /// Replies 550 and 553 from the retry are ignored, leaving the timestamp unchanged; other
        /// FTP failures are rethrown.
        /// </summary>
        private void TrySetFileLastModifiedDateTime(string remotePath, DateTime? newDateTime)
        {
            if (newDateTime != null)
            {
                try
                {
                    _ftp.SetFileDateTime(GetFileName(remotePath), newDateTime.Value);
                }
                catch (Rebex.Net.FtpException ex)
                {
                    // 553: requested action not taken, file name is not allowed
                    var isSetFileLastModifiedDateTimeFailed = 
                        ex.Response != null && (ex.Response.Code == 550 || ex.Response.Code == 553);
                    if (isSetFileLastModifiedDateTimeFailed == false)
                    {
                        throw;
                    }
                }
            }
        }

        private static string GetFileName(string remotePath)
        {
            return Path.GetFileName(remotePath);
        }

        /// <summary>
        /// Sends a SITE command built from FtpCommands.Chmod, the permission string and the item's
        /// full path. Replies 550, 501 and 502 become SetUnixFilePermissionsFailedException;
        /// anything else goes to HandleException.
        /// </summary>
        public void SetUnixFilePermissions(IFileSystemItem item, UnixFilePermissions permissions)
        {
            try
            {
                _ftp.Site(string.Format("{0} {1} {2}", FtpCommands.Chmod, permissions.GetPermissionsString(), item.FullPath));
            }
            catch (Exception ex)
            {
                if (IsSetUnixFilePermissionsFailed(ex))
                {
                    throw new FtpComponentContract.Exceptions.SetUnixFilePermissionsFailedException();
                }

                HandleException(ex);
            }
        }

        /// <summary>
        /// Non-FTP exceptions and FTP exceptions without a reply return false, so they take the
        /// general conversion path.
        /// </summary>
        private static bool IsSetUnixFilePermissionsFailed(Exception ex)
        {
            var ftpException = ex as Rebex.Net.FtpException;

            if (ftpException == null || ftpException.Response == null)
            {
                return false;
            }

            return ftpException.Response.Code == 550 || ftpException.Response.Code == 501 ||
                   ftpException.Response.Code == 502;
        }

        public void Dispose()
        {
            // Handlers are removed before disposal so the disposed client no longer holds
            // references to this component.
            RemoveEventHandlers();

            if (_ftp != null)
            {
                _ftp.Dispose();
            }
        }

        private void RemoveEventHandlers()
        {
            _ftp.TransferProgressChanged -= Ftp_TransferProgressChanged;
            _ftp.CommandSent -= Ftp_CommandSent;
            _ftp.ResponseRead -= Ftp_ResponseRead;
        }

        public string GetCurrentDirectory()
        {
            try
            {
                var rebexCurDir = _ftp.GetCurrentDirectory();

                // Ensures a leading slash so the string comparisons in the listing methods line
                // up. Example: "home/user" becomes "/home/user".
                return rebexCurDir.StartsWith("/") ? rebexCurDir : "/" + rebexCurDir;
            }
            catch (Rebex.Net.FtpException ex)
            {
                HandleException(ex);
            }

            // Reached only if GetCurrentDirectory succeeds; an FtpException goes to
            // HandleException, which always throws.
            return string.Empty;
        }

        /// <summary>
        /// Tests the proxy from the settings without a full login: FTP proxies through a test login
        /// sequence, other kinds through a test socket. Failures are converted with the proxy
        /// settings.
        /// </summary>
        public void CheckProxySettings(FtpComponentContract.IFtpConnectionSettings settings)
        {
            try
            {
                if (IsFtpProxy(settings))
                {
                    CheckFtpProxySettings(settings);
                }
                else
                {
                    CheckProxySettings(settings.ProxySetting);
                }
            }
            catch (Exception ex)
            {
                HandleException(ex, settings.ProxySetting);
            }
        }

        private static bool IsFtpProxy(FtpComponentContract.IFtpConnectionSettings settings)
        {
            return settings.ProxySetting.ConnectionType == FtpTransferCore.ClientSettings.ProxyConnectionType.FtpProxy;
        }

        /// <summary>
        /// Event handlers are detached so the test commands and replies are not reported to
        /// subscribers, then re-attached in finally. The test connection is closed afterwards.
        /// </summary>
        private void CheckFtpProxySettings(FtpComponentContract.IFtpConnectionSettings settings)
        {
            try
            {
                RemoveEventHandlers();
                ConnectToFtpProxyServer(settings.ProxySetting);
                CheckFtpProxyCredentials(settings.GetProxyLoginSequence(),
                                         settings.ProxySetting);
                CloseProxyTestConnection();
            }
            finally
            {
                AddEventHandlers();
            }
        }

        /// <summary>
        /// Only a 530 reply on a step whose template has proxy placeholders counts as a failure; it
        /// closes the connection before throwing. FTP exceptions raised while sending or reading
        /// are caught and ignored, so a rejected target login does not fail the proxy check.
        /// </summary>
        private void CheckFtpProxyCredentials(IList<string> proxyLoginSequence, FtpTransferCore.ClientSettings.IProxySettings proxySetting)
        {
            try
            {
                for (var i = 0; i < proxyLoginSequence.Count(); i++)
                {
                    _ftp.SendCommand(proxyLoginSequence[i]);
                    var response = _ftp.ReadResponse();

                    if (response.Code == _notLoggedInErrorCode && IsProxyError(proxySetting.ProxyLoginSequenceTemplate[i]))
                    {
                        CloseProxyTestConnection();
                        throw new FtpTransferCore.FtpComponentContract.Exceptions.WrongProxyCredentialsException();       
                    }
                }
            }
            catch (Rebex.Net.FtpException)
            {
            }
        }

        private void CloseProxyTestConnection()
        {
            CloseConnection();
        }

        /// <summary>
        /// The destination must be an FtpComponent; its client is used directly for the
        /// server-to-server copy. The cast happens before the try, so another implementation raises
        /// InvalidCastException unconverted.
        /// </summary>
        public void CopyToAnotherServer(FtpComponentContract.IFtpComponent destFtpComponent, string srcFileFullPath, string destFileFullPath)
        {
            var destFtp = ((FtpComponent)destFtpComponent)._ftp;
            try
            {
                SetTransferType(srcFileFullPath);
                _ftp.CopyToAnotherServer(destFtp, srcFileFullPath, destFileFullPath);
            }
            catch (Exception ex)
            {
                // On failure the network is checked first, so a lost network is reported as
                // NetworkNotAvailableException instead of the copy error.
                CheckIsNetworkAvailable();

                // A client left in the Reading state is flushed so its connection can serve later
                // commands. Each side is checked separately.
                if (_ftp.State == Rebex.Net.FtpState.Reading)
                {
                    Flush(_ftp);
                }

                if (destFtp.State == Rebex.Net.FtpState.Reading)
                {
                    Flush(destFtp);
                }

                HandleException(ex);
            }
        }

        private void Flush(Rebex.Net.Ftp ftp)
        {
            try
            {
                // Waits at most 30000 ms, that is 30 seconds, for pending data on the given
                // client.
                ftp.Flush(30000);
            }
            catch (Rebex.Net.FtpException ex)
            {
                HandleException(ex);
            }
        }

        /// <summary>
        /// Same server operation as Rename; a move is a rename to a path in another directory.
        /// </summary>
        public void Move(string fromPath, string toPath)
        {
            try
            {
                _ftp.Rename(fromPath, toPath);
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
        }

        /// <summary>
        /// Only replaces the stored settings. The live client, including its passive flag, changes
        /// on the next OpenConnection.
        /// </summary>
        public void UpdateFtpConnectionSettings(FtpComponentContract.IFtpConnectionSettings settings)
        {
            FtpConnectionSettings = settings;
        }

        /// <summary>
        /// True only when active mode is configured together with any proxy type other than None.
        /// </summary>
        public bool IsToUsePassiveMode()
        {
            var isActiveMode = FtpConnectionSettings.Mode == FtpComponentContract.Enums.FtpMode.Active;
            var isProxyNotNone = FtpConnectionSettings.ProxySetting.ConnectionType != FtpTransferCore.ClientSettings.ProxyConnectionType.None;
            return isActiveMode && isProxyNotNone;
        }

        /// <summary>
        /// Asks the server which checksum types it supports and looks for CRC32.
        /// </summary>
        public bool IsCrcChecksumSupported()
        {
            return _ftp.GetSupportedChecksumTypes().Contains(Rebex.Net.FtpChecksumType.Crc32);
        }

        public string GetRemoteCrcChecksum(string filePath)
        {
            return _ftp.GetRemoteChecksum(Rebex.Net.FtpChecksumType.Crc32, filePath);
        }

        public string GetLocalCrcChecksum(string filePath)
        {
            return Rebex.Net.Ftp.CalculateLocalChecksum(Rebex.Net.FtpChecksumType.Crc32, filePath);
        }

        /// <summary>
        /// Sends APPE with no arguments and reads the reply. Append counts as unsupported only when
        /// the reply is 502 and its text starts with "Command not recognized"; any other reply,
        /// including an argument error, counts as supported.
        /// </summary>
        public bool IsAppendSupported()
        {
            _ftp.SendCommand("APPE");
            var res = _ftp.ReadResponse();

            return res.Code != 502 || !res.Description.StartsWith("Command not recognized");
        }
    }
}
