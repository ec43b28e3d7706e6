namespace RebexFtpComponent
{
    #region Using Directives

    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Net;
    using System.Net.NetworkInformation;
    using System.Net.Sockets;
    using ObraNor.IO.FileSystemUtilities;
    using FtpTransferCore;
    using FtpTransferCore.ClientSettings;
    using FtpTransferCore.FtpComponentContract;
    using FtpTransferCore.FtpComponentContract.Enums;
    using FtpTransferCore.FtpComponentContract.EventArgs;
    using FtpTransferCore.FtpComponentContract.Exceptions;
    using Rebex.IO;
    using Rebex.Net;
    using SftpException = Rebex.Net.SftpException;

    #endregion

    /// <summary>
    ///   Represents the SSH file transfer component. SFTP is a secure file transfer capability of the Secure Shell (SSH) suite.
    /// </summary>
    public sealed class SftpComponent : ISftpComponent
    {
        #region Private Fields

        /// <summary>
        /// One Rebex session per component. Every public operation goes through it, and its events
        /// are forwarded as this component's own events.
        /// </summary>
        private readonly Sftp _sftp;
        private readonly ExceptionConverter _exceptionConverter;
        /// <summary>
        /// Null means the transfer type is never changed and Rebex's current setting is used.
        /// </summary>
        private ITransferModeSettings _transferModeSettings;

        #endregion

        #region Implement IComponent
        /// <summary>
        /// Set around each remote operation and cleared in finally. KeepAlive checks it so it does
        /// not interleave a ping with a running command.
        /// </summary>
        public bool IsBusy { get; private set; }

        /// <summary>
        ///   Gets the FTP server name.
        /// </summary>
        /// <returns>
        ///   A <see cref="ServerOsName" /> object representing the FTP server name.
        /// </returns>
        /// <exception cref="FtpException">Thrown when the component is unable to determine the server name.</exception>
        public ServerOsName ServerOsName
        {
            get
            {
                // Any server type other than Unix or Windows maps to Unknown.
                switch (_sftp.ServerType)
                {
                    case SftpServerType.Unix:
                        return ServerOsName.Unix;
                    case SftpServerType.Windows:
                        return ServerOsName.Windows;
                    default:
                        return ServerOsName.Unknown;
                }
            }
        }

        /// <summary>
        ///   Gets the root directory of the FTP server while opening the connection.
        /// </summary>
        /// <returns>
        ///   A <see cref="System.String" /> object representing the root directory of the FTP server.
        /// </returns>
        /// <exception cref="FtpException">Thrown when the component is unable to determine the root directory.</exception>
        public string RootDirectory { get; private set; }

        /// <summary>
        ///   Gets or sets a timeout of the FTP connection.
        /// </summary>
        /// <exception cref="FtpException">Thrown when the component is unable to set the timeout value.</exception>
        public int TimeOut
        {
            get
            {
                // The interface works in minutes and Rebex in milliseconds. The getter truncates,
                // so 90000 ms reads back as 1.
                return (int)TimeSpan.FromMilliseconds(_sftp.Timeout).TotalMinutes;
            }

            set
            {
                // For example, 2 minutes is stored as 120000 ms. Values above 35791 minutes do not
                // fit in Int32 milliseconds.
                _sftp.Timeout = (int)TimeSpan.FromMinutes(value).TotalMilliseconds;
            }
        }

        /// <summary>
        ///   Gets FTP connection settings.
        /// </summary>
        public IFtpConnectionSettings FtpConnectionSettings { get; private set; }

        /// <summary>
        /// Write-only. SetTransferType reads it before each upload or download.
        /// </summary>
        public ITransferModeSettings TransferModeSettings
        {
            set
            {
                _transferModeSettings = value;
            }
        }

        #endregion

        #region Constructor

        public SftpComponent(IFtpConnectionSettings ftpConnectionSettings)
        {
            FtpConnectionSettings = ftpConnectionSettings;
            // Handlers are attached right after the session is created, so no session event can be
            // missed.
            _sftp = new Sftp();
            AddEventHandlers();
            _exceptionConverter = new ExceptionConverter();
        }
        #endregion

        #region Events raising methods

        private void AddEventHandlers()
        {
            _sftp.FingerprintCheck += OnFingerprintCheck;
            _sftp.TransferProgressChanged += OnTransferProgressChanged;
            _sftp.CommandSent += OnCommandSent;
            _sftp.ResponseRead += OnResponseRead;
        }

        /// <summary>
        /// The session accepts the host key only if a ValidateFingerprint subscriber leaves Accept
        /// set. With no subscriber, the initial value of the args decides.
        /// </summary>
        private void OnFingerprintCheck(object sender, Rebex.Net.SshFingerprintEventArgs e)
        {
            var eventArgs = new FtpTransferCore.FtpComponentContract.EventArgs.SshFingerprintEventArgs(e.Fingerprint.ToString());
            RaiseValidateFingerprintEvent(eventArgs);
            e.Accept = eventArgs.Accept;
        }

        private void RaiseValidateFingerprintEvent(FtpTransferCore.FtpComponentContract.EventArgs.SshFingerprintEventArgs e)
        {
            // The handler is copied to a local first, so a subscriber removed between the null
            // check and the call cannot cause a null invocation.
            EventHandler<FtpTransferCore.FtpComponentContract.EventArgs.SshFingerprintEventArgs> handler = ValidateFingerprint;
                
            if (handler != null)
            {
                handler(this, e);
            }
        }

        private void OnTransferProgressChanged(object sender, SftpTransferProgressChangedEventArgs e)
        {
            RaiseFtpTransferProgressChanged(e);
        }

        private void RaiseFtpTransferProgressChanged(SftpTransferProgressChangedEventArgs eventArgs)
        {
            // Only the byte count is passed on; the other progress data from Rebex is dropped.
            var eventHandler = TransferProgressChanged;

            var transferProgressChangedEventArgs = new FtpTransferCore.FtpComponentContract.EventArgs.TransferProgressChangedEventArgs(eventArgs.BytesTransferred);
            if (eventHandler != null)
            {
                eventHandler(this, transferProgressChangedEventArgs);
            }
        }

        private void OnCommandSent(object sender, SftpCommandSentEventArgs e)
        {
            RaiseCommandSent(e.Command);
        }

        private void RaiseCommandSent(string command)
        {
            var eventHandler = CommandSent;
                
            if (eventHandler != null)
            {
                eventHandler(this, new FtpTransferCore.FtpComponentContract.EventArgs.CommandSentEventArgs(command));
            }
        }

        private void OnResponseRead(object sender, SftpResponseReadEventArgs e)
        {
            RaiseResponseReceived(e.Response);
        }

        private void RaiseResponseReceived(string response)
        {
            var eventHandler = ResponseReceived;
            if (eventHandler != null)
            {
                eventHandler(this, new FtpTransferCore.FtpComponentContract.EventArgs.ResponseReadEventArgs(response));
            }
        }

        #endregion

        #region UI client events

        /// <summary>
        ///   Occurs when the process of transfering the file is progressed.
        /// </summary>
        public event EventHandler<FtpTransferCore.FtpComponentContract.EventArgs.TransferProgressChangedEventArgs> TransferProgressChanged;

        public event EventHandler<FtpTransferCore.FtpComponentContract.EventArgs.SshFingerprintEventArgs> ValidateFingerprint;
        #endregion

        #region Public methods

        /// <summary>
        ///   Opens the connection with the FTP server.
        ///   After connection is opened, you can use other component's methods.
        /// </summary>
        /// <exception cref="InvalidFtpUserNameException">
        ///   Thrown when the 'UserName' for FTP profile is empty.
        /// </exception>
        /// <exception cref="InvalidFtpHostException">
        ///   Thrown when the FTP profile 'Host' is empty or invalid.
        /// </exception>
        /// <exception cref="InvalidFtpPortException">
        ///   Thrown when the FTP profile 'Port' is not in the valid range (1 - 65535).
        /// </exception>
        /// <exception cref="InvalidUserNameOrPasswordException">
        ///   Thrown when the 'UserName' or 'Password' is incorrect.
        /// </exception>
        /// <exception cref="WrongProxyIpException">
        ///   Thrown when the local socket could not be initialized due to incorrect IP.
        /// </exception>
        /// <exception cref="WrongProxyPortException">
        ///   Thrown when there is incorrect proxy or http port.
        /// </exception>
        /// <exception cref="ProxyAuthenticationFailedException">
        ///   Thrown when the authentication to the proxy server failed.
        /// </exception>
        /// <exception cref="PrivateKeyNotFoundException">
        ///   Thrown when the private key file is not found.
        /// </exception>
        /// <exception cref="PrivateKeyNotAccessibleException">
        ///   Thrown when the private key file is not accessible.
        /// </exception>
        public void OpenConnection()
        {
            // OpenConnection requires ProxySetting to be non-null, because IsDirectConnection
            // reads it with no check.
            IFtpConnectionSettings settings = FtpConnectionSettings;
            // This is checked before any socket work, so an offline machine gets
            // NetworkNotAvailableException rather than a socket error.
            if (!IsNetworkAvailable())
            {
                throw new NetworkNotAvailableException();
            }

            try
            {
                if (IsDirectConnection(settings))
                {
                    // An open session is reused, but Login still runs on every call.
                    if (!IsConnectionOpen())
                    {
                        // The proxy is cleared before a direct connect, so a proxy left from an
                        // earlier proxied connection is not used.
                        ResetProxySettings();
                        Connect(settings);
                    }
                }
                else
                {
                    // The proxy is probed with a separate socket before it is applied to the
                    // session. A bad proxy fails here, not inside Connect.
                    CheckProxySettings(settings.ProxySetting);
                    SetProxySettings(settings.ProxySetting);
                    // The proxy is assigned even when already connected; it only takes effect on
                    // the next connect.
                    if (!IsConnectionOpen())
                    {
                        Connect(settings);
                    }
                }

                Login(settings);
                // The root is captured right after login, before any directory change.
                RootDirectory = _sftp.GetCurrentDirectory();
            }
            catch (Exception exception)
            {
                // Every failure is translated there, and HandleException always throws.
                HandleException(exception, settings);
            }
        }

        private static bool IsNetworkAvailable()
        {
            return NetworkInterface.GetIsNetworkAvailable();
        }

        private static bool IsDirectConnection(IFtpConnectionSettings settings)
        {
            return settings.ProxySetting.ConnectionType == ProxyConnectionType.None;
        }

        public bool IsConnectionOpen()
        {
            try
            {
                return _sftp.GetConnectionState().Connected;
            }
            catch (SftpException exception)
            {
                throw _exceptionConverter.Convert(exception);
            }
        }

        private void ResetProxySettings()
        {
            _sftp.Proxy = new FtpProxy();
        }

        private void Connect(IFtpConnectionSettings settings)
        {
            // Remote PC settings ignore the configured port and probe the server's port list
            // instead.
            if (settings is RemotePcConnectionSettings)
            {
                ConnectToRemotePcServer(settings.Host);
                return;
            }

            Connect(settings.Host, settings.Port);
        }

        private void ConnectToRemotePcServer(string host)
        {
            // Connection failures on the first four ports are swallowed. The last port is then
            // tried with errors propagating. Ports between the fourth and the last are never
            // tried; with four or fewer entries the last port is tried twice.
            foreach (int port in Constants.RemotePcServerPorts.Take(4))
            {
                try
                {
                    Connect(host, port);
                    return;
                }
                catch (NetworkSessionException)
                {
                }
            }

            Connect(host, Constants.RemotePcServerPorts.Last());
        }

        private void Connect(string host, int port)
        {
            _sftp.Connect(host, port);
        }

        private void CheckProxySettings(IProxySettings ps)
        {
	        // GetProxy runs before the host check, so a bad host is reported as
	        // WrongProxyIpException only after the proxy object is built.
	        try
	        {
                Proxy proxy = GetProxy(ps);
                if (!ProxySocket.IsValidHost(ps.HostAddress))
                {
                    throw new WrongProxyIpException();
                }

                var proxySocket = new ProxySocket(proxy)
                                      {
                                          Timeout = 60000
                                      };
                // Connects to the proxy's own host and port only, to show that it is reachable. No
                // target server is involved.
                proxySocket.Connect(ps.HostAddress, ps.Port);
                proxySocket.Close();
	        }
	        catch (ProxySocketException exception)
	        {
                throw _exceptionConverter.Convert(exception);
	        }
        }

        private static Proxy GetProxy(IProxySettings ftpProxySetting)
        {
            var proxyType = ProxyType.None;
            // Any connection type not listed stays ProxyType.None.
            switch (ftpProxySetting.ConnectionType)
            {
                case ProxyConnectionType.Socks4:
                    proxyType = ProxyType.Socks4;
                    break;
                case ProxyConnectionType.Socks5:
                    proxyType = ProxyType.Socks5;
                    break;
                case ProxyConnectionType.Http:
                    proxyType = ProxyType.HttpConnect;
                    break;
            }

            var proxy = new Proxy(proxyType, ftpProxySetting.HostAddress, ftpProxySetting.Port);
            // Credentials are attached only when the settings require authentication; otherwise
            // the proxy is anonymous.
            if (ftpProxySetting.IsAuthenticationRequired)
            {
                proxy.Credentials = new NetworkCredential(ftpProxySetting.UserName, ftpProxySetting.Password);
            }

            return proxy;
        }

        private void SetProxySettings(IProxySettings ftpProxySetting)
        {
            // Null or None leaves the session proxy as it is; OpenConnection clears it separately
            // on the direct path.
            if (ftpProxySetting != null && ftpProxySetting.ConnectionType != ProxyConnectionType.None)
            {
                _sftp.Proxy = GetProxy(ftpProxySetting);
            }
        }

        private void Login(IFtpConnectionSettings settings)
        {
            // Anonymous access takes precedence and ignores the SFTP auth flags. The same constant
            // is sent as both user name and password.
            if (settings.UseAnonymousCredential)
            {
                _sftp.Login(Constants.AnonymousUserName, Constants.AnonymousUserName);
                return;
            }

            if (IsOnlyPasswordAuthSelected(settings))
            {
                _sftp.Login(settings.UserName, settings.Password);
                return;
            }

            // The key file is read here, before the flag checks below. Read errors surface as
            // FileNotFound or UnauthorizedAccess, which HandleException maps to the private-key
            // exceptions.
            var privateKey = GetPrivateKey(settings.SftpSettings);
            if (IsOnlyPublicKeyAuthSelected(settings))
            {
                _sftp.Login(settings.UserName, privateKey);
                return;
            }

            // When neither auth flag is set, the key is still loaded and no login is attempted.
            if (IsBothAuthMethodsSelected(settings))
            {
                _sftp.Login(settings.UserName, settings.Password, privateKey);
            }
        }

        private static bool IsOnlyPasswordAuthSelected(IFtpConnectionSettings settings)
        {
            return settings.SftpSettings.UsePasswordAuthentication && !settings.SftpSettings.UsePublicKeyAuthentication;
        }

        private static SshPrivateKey GetPrivateKey(ISftpSettings sftpSettings)
        {
            return new SshPrivateKey(sftpSettings.PrivateKeyLocation, sftpSettings.PrivateKeyPassword);
        }

        private static bool IsOnlyPublicKeyAuthSelected(IFtpConnectionSettings settings)
        {
            return !settings.SftpSettings.UsePasswordAuthentication && settings.SftpSettings.UsePublicKeyAuthentication;
        }

        private static bool IsBothAuthMethodsSelected(IFtpConnectionSettings settings)
        {
            return settings.SftpSettings.UsePasswordAuthentication && settings.SftpSettings.UsePublicKeyAuthentication;
        }

        private void HandleException(Exception exception, IFtpConnectionSettings settings)
        {
            // Each known type is converted with the proxy settings so that proxy-related failures
            // can be told apart. Unknown types are rethrown as they are.
            if (exception is ArgumentException)
            {
                throw _exceptionConverter.Convert(exception as ArgumentException, settings.ProxySetting);
            }

            if (exception is SftpException)
            {
                throw _exceptionConverter.Convert(exception as SftpException, settings.ProxySetting);
            }

            if (exception is SocketException)
            {
                throw _exceptionConverter.Convert(exception as SocketException, settings.ProxySetting);
            }

            // Only key loading in Login reads local files in OpenConnection, so these two cases
            // are reported as private-key problems.
            if (exception is System.IO.FileNotFoundException)
            {
                throw new PrivateKeyNotFoundException();
            }

            if (exception is UnauthorizedAccessException)
            {
                throw new PrivateKeyNotAccessibleException();
            }

            throw exception;
        }

        /// <summary>
        ///   Resumes file upload from FTP server.
        /// </summary>
        /// <param name="localPath">Path to a file to upload.</param>
        /// <param name="remotePath">FTP path to upload file to.</param>
        /// <param name="resumeOffset">Offset to resume file upload.</param>
        /// <exception cref="InvalidRemotePathException">Thrown when the remote path for upload is invalid.</exception>
        /// <exception cref="LocalFileNotFoundException">Thrown when the local file was not found.</exception>
        /// <exception cref="OperationAbortedException">Thrown when the operation is aborted.</exception>
        /// <exception cref="InsufficientDiskSpaceException">Thrown when the there is no enough space on the disc.</exception>
        /// <exception cref="DiskWriteException">Thrown when the disc is write protected.</exception>
        /// <exception cref="IOException">Thrown when the there is other input/output error.</exception>
        /// <exception cref="WrongServerAddressException">Thrown when the FTP server address cannot be resolved. Verify the FTP profile.</exception>
        /// <exception cref="OperationTimedOutException">Thrown when the operation is timed out.</exception>
        /// <exception cref="ConnectionErrorException">Thrown when the connection error occurs.</exception>
        /// <exception cref="ConnectionReadException">Thrown when the connection read error occurs.</exception>
        /// <exception cref="ConnectionResetException">Thrown when the FTP server aborts the current connection.</exception>
        /// <exception cref="ConnectionWriteException">Thrown when the connection write error occurs.</exception>
        public void ResumeFileUpload(string localPath, string remotePath, long resumeOffset)
        {
            try
            {
                // The transfer type is chosen from the local file name, and for ASCII files it
                // must be set before PutFile starts.
                IsBusy = true;
                SetTransferType(localPath);
                // The same offset is used in the remote and the local file, and a length of -1
                // transfers the rest of the file.
                _sftp.PutFile(AdjustSlashes(localPath), AdjustSlashes(remotePath), resumeOffset, resumeOffset, -1);
            }
            catch (Exception exception)
            {
                HandleException(exception);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        ///   Uploads a mobile file to the FTP server.
        /// </summary>
        /// <param name="localPath">Path to a file to upload.</param>
        /// <param name="remotePath">FTP path to upload file to.</param>
        public void UploadMobileFile(string localPath, string remotePath)
        {
            
        }

        /// <summary>
        ///   Resumes mobile file upload to the FTP server.
        /// </summary>
        /// <param name="localPath">Path to a file to upload.</param>
        /// <param name="remotePath">FTP path to upload file to.</param>
        /// <param name="resumeOffset">Offset to resume file upload.</param>
        public void ResumeMobileFileUpload(string localPath, string remotePath, long resumeOffset)
        {
            
        }

        /// <exception cref="InvalidRemotePathException">Thrown when either remote or local path is invalid.</exception>
        private void HandleException(Exception exception)
        {
            if (exception is SocketException)
            {
                throw _exceptionConverter.Convert(exception as SocketException);
            }
            if (exception is SftpException)
            {
                throw _exceptionConverter.Convert(exception as SftpException);
            }

            if (exception is System.Threading.ThreadInterruptedException)
            {
                // An interrupt of the transferring thread is reported to callers as an aborted
                // operation.
                throw new OperationAbortedException(string.Empty);
            }

            throw exception;
        }

        /// <summary>
        ///   Uploads a local file to the FTP server.
        /// </summary>
        /// <param name="localPath">Local path to the file to upload.</param>
        /// <param name="remotePath">FTP path for the file to upload.</param>
        /// <exception cref="InvalidRemotePathException">Thrown when the remote path for upload is invalid.</exception>
        /// <exception cref="LocalFileNotFoundException">Thrown when the local file was not found.</exception>
        /// <exception cref="OperationAbortedException">Thrown when the operation is aborted.</exception>
        /// <exception cref="InsufficientDiskSpaceException">Thrown when the there is no enough space on the disc.</exception>
        /// <exception cref="DiskWriteException">Thrown when the disc is write protected.</exception>
        /// <exception cref="IOException">Thrown when the there is other input/output error.</exception>
        /// <exception cref="WrongServerAddressException">Thrown when the FTP server address cannot be resolved. Verify the FTP profile.</exception>
        /// <exception cref="OperationTimedOutException">Thrown when the operation is timed out.</exception>
        /// <exception cref="ConnectionErrorException">Thrown when the connection error occurs.</exception>
        /// <exception cref="ConnectionReadException">Thrown when the connection read error occurs.</exception>
        /// <exception cref="ConnectionResetException">Thrown when the FTP server aborts the current connection.</exception>
        /// <exception cref="ConnectionWriteException">Thrown when the connection write error occurs.</exception>
        public void UploadFile(string localPath, string remotePath)
        {
            try
            {
                IsBusy = true;
                SetTransferType(localPath);
                _sftp.PutFile(AdjustSlashes(localPath), AdjustSlashes(remotePath));
            }
            catch (Exception exception)
            {
                HandleException(exception);
            }
            finally
            {
                IsBusy = false;
            }
        }

        private void SetTransferType(string filePath)
        {
            // With no settings, the session keeps whatever transfer type it already had.
            if (_transferModeSettings == null)
            {
                return;
            }

            // The mode is decided by file name, and downloads pass the local path as well.
            SftpTransferType transferType = GetTransferType(filePath);
            // The assignment is skipped when the type is unchanged, so the property is written
            // only on a switch.
            if (_sftp.TransferType != transferType)
            {
                _sftp.TransferType = transferType;
            }
        }

        private SftpTransferType GetTransferType(string filePath)
        {
            switch (_transferModeSettings.GetTransferMode(filePath))
            {
                case TransferModes.Binary:
                    return SftpTransferType.Binary;
                case TransferModes.Ascii:
                    return SftpTransferType.Ascii;
                default:
                    // A mode other than Binary or Ascii aborts the transfer before any data is
                    // sent.
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// sftp server supports only '/' character
        /// </summary>
        /// <param name="sourcePath">path string value that can contains '/' or '\' character</param>
        private static string AdjustSlashes(string sourcePath)
        {
            return sourcePath.Replace(Constants.WindowsFileSystemPathSeparator, Constants.UnixFileSystemPathSeparator);
        }

        /// <summary>
        ///   Downloads an FTP file to the local machine.
        /// </summary>
        /// <param name="remotePath">FTP path to the file to download. This parameter should specify a file to download.</param>
        /// <param name="localPath">Local path to store the downloaded file.</param>
        /// <exception cref="InvalidRemotePathException">Thrown when the remote path for either upload is invalid.</exception>
        /// <exception cref="LocalFileNotFoundException">Thrown when the local file was not found.</exception>
        /// <exception cref="OperationAbortedException">Thrown when the operation is aborted.</exception>
        /// <exception cref="InsufficientDiskSpaceException">Thrown when the there is no enough space on the disc.</exception>
        /// <exception cref="DiskWriteException">Thrown when the disc is write protected.</exception>
        /// <exception cref="IOException">Thrown when the there is other input/output error.</exception>
        /// <exception cref="WrongServerAddressException">Thrown when the FTP server address cannot be resolved. Verify the FTP profile.</exception>
        /// <exception cref="OperationTimedOutException">Thrown when the operation is timed out.</exception>
        /// <exception cref="ConnectionErrorException">Thrown when the connection error occurs.</exception>
        /// <exception cref="ConnectionReadException">Thrown when the connection read error occurs.</exception>
        /// <exception cref="ConnectionResetException">Thrown when the FTP server aborts the current connection.</exception>
        /// <exception cref="ConnectionWriteException">Thrown when the connection write error occurs.</exception>
        public void DownloadFile(string remotePath, string localPath)
        {
            try
            {
                IsBusy = true;
                SetTransferType(localPath);
                // Both paths have backslashes turned into '/', the local path included.
                _sftp.GetFile(AdjustSlashes(remotePath), AdjustSlashes(localPath)); 
            }
            catch (Exception exception)
            {
                HandleException(exception);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        ///   Resumes file download from FTP server.
        /// </summary>
        /// <param name="remotePath">FTP path to the file to download. This parameter should specify a file to download.</param>
        /// <param name="localPath">Local path to store the downloaded file.</param>
        /// <param name="resumeOffset">Offset to resume file download.</param>
        /// <exception cref="InvalidRemotePathException">Thrown when the remote path for upload is invalid.</exception>
        /// <exception cref="LocalFileNotFoundException">Thrown when the local file was not found.</exception>
        /// <exception cref="OperationAbortedException">Thrown when the operation is aborted.</exception>
        /// <exception cref="InsufficientDiskSpaceException">Thrown when the there is no enough space on the disc.</exception>
        /// <exception cref="DiskWriteException">Thrown when the disc is write protected.</exception>
        /// <exception cref="IOException">Thrown when the there is other input/output error.</exception>
        /// <exception cref="WrongServerAddressException">Thrown when the FTP server address cannot be resolved. Verify the FTP profile.</exception>
        /// <exception cref="OperationTimedOutException">Thrown when the operation is timed out.</exception>
        /// <exception cref="ConnectionErrorException">Thrown when the connection error occurs.</exception>
        /// <exception cref="ConnectionReadException">Thrown when the connection read error occurs.</exception>
        /// <exception cref="ConnectionResetException">Thrown when the FTP server aborts the current connection.</exception>
        /// <exception cref="ConnectionWriteException">Thrown when the connection write error occurs.</exception>
        public void ResumeFileDownload(string remotePath, string localPath, long resumeOffset)
        {
            try
            {
                IsBusy = true;
                SetTransferType(localPath);
                // Resumes at the same offset in both files and copies to the end of the remote
                // file.
                _sftp.GetFile(AdjustSlashes(remotePath), AdjustSlashes(localPath), resumeOffset, resumeOffset, -1);
            }
            catch (Exception exception)
            {
                HandleException(exception);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        ///   Terminates a file transfer.
        /// </summary>
        /// <exception cref="OperationTimedOutException">Thrown when the operation is timed out.</exception>
        /// <exception cref="ConnectionErrorException">Thrown when the connection error occurs.</exception>
        /// <exception cref="ConnectionReadException">Thrown when the connection read error occurs.</exception>
        /// <exception cref="ConnectionResetException">Thrown when the FTP server aborts the current connection.</exception>
        /// <exception cref="ConnectionWriteException">Thrown when the connection write error occurs.</exception>
        public void AbortTransfer()
        {
            // IsBusy is left alone, so an operation still in progress keeps it set until its own
            // finally runs.
            try
            {

                _sftp.AbortTransfer();
            }
            catch (SftpException exception)
            {
                throw _exceptionConverter.Convert(exception);
            }
        }

        /// <summary>
        ///   Checks whether a specific directory exists on the FTP server.
        /// </summary>
        /// <param name="path">FTP path to check.</param>
        /// <returns>
        ///   An <see cref="bool" /> value <see langword="true" /> if the remote directory exists, else <see langword="false" />.
        /// </returns>
        /// <exception cref="InvalidRemotePathException">Thrown when the remote path id invalid.</exception>
        /// <exception cref="OperationTimedOutException">Thrown when the operation is timed out.</exception>
        /// <exception cref="ConnectionErrorException">Thrown when the connection error occurs.</exception>
        /// <exception cref="ConnectionReadException">Thrown when the connection read error occurs.</exception>
        /// <exception cref="ConnectionResetException">Thrown when the FTP server aborts the current connection.</exception>
        /// <exception cref="ConnectionWriteException">Thrown when the connection write error occurs.</exception>
        public bool IsDirectoryExists(string path)
        {
            try
            {
                IsBusy = true;
                path = path.Replace(Constants.WindowsFileSystemPathSeparator, Constants.UnixFileSystemPathSeparator);
                return _sftp.DirectoryExists(path);
            }
            catch (SocketException exception)
            {
                throw _exceptionConverter.Convert(exception);
            }
            catch (SftpException exception)
            {
                throw _exceptionConverter.Convert(exception);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        ///   Deletes a directory and its content recursively from the FTP server.
        /// </summary>
        /// <param name="path">Full FTP path to the directory to delete.</param>
        /// <exception cref="InvalidRemotePathException">Thrown when the remote path for delete is invalid.</exception>
        /// <exception cref="CommandDeniedException">Thrown when the FTP server denied the command.</exception>
        /// <exception cref="OperationTimedOutException">Thrown when the operation is timed out.</exception>
        /// <exception cref="ConnectionErrorException">Thrown when the connection error occurs.</exception>
        /// <exception cref="ConnectionReadException">Thrown when the connection read error occurs.</exception>
        /// <exception cref="ConnectionResetException">Thrown when the FTP server aborts the current connection.</exception>
        /// <exception cref="ConnectionWriteException">Thrown when the connection write error occurs.</exception>
        public void DeleteDirectoryRecursively(string path)
        {
            DeleteDir(path, TraversalMode.Recursive);
        }

        private void DeleteDir(string path, TraversalMode traversalMode)
        {
            try
            {
                IsBusy = true;
                path = path.Replace(Constants.WindowsFileSystemPathSeparator, Constants.UnixFileSystemPathSeparator);
                _sftp.Delete(path, traversalMode);
            }
            catch (SocketException exception)
            {
                throw _exceptionConverter.Convert(exception);
            }
            catch (SftpException exception)
            {
                throw _exceptionConverter.Convert(exception);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        ///   Deletes an empty directory from the FTP server.
        /// </summary>
        /// <param name="path">Full FTP path to the directory to delete.</param>
        /// <exception cref="InvalidRemotePathException">Thrown when the remote path for delete is invalid.</exception>
        /// <exception cref="CommandDeniedException">Thrown when the FTP server denied the command.</exception>
        /// <exception cref="OperationTimedOutException">Thrown when the operation is timed out.</exception>
        /// <exception cref="ConnectionErrorException">Thrown when the connection error occurs.</exception>
        /// <exception cref="ConnectionReadException">Thrown when the connection read error occurs.</exception>
        /// <exception cref="ConnectionResetException">Thrown when the FTP server aborts the current connection.</exception>
        /// <exception cref="ConnectionWriteException">Thrown when the connection write error occurs.</exception>
        public void DeleteDirectory(string path)
        {
            DeleteDir(path, TraversalMode.NonRecursive);
        }

        /// <summary>
        ///   Creates a directory on the FTP server.
        /// </summary>
        /// <param name="path">FTP path for the directory to create.</param>
        /// <exception cref="InvalidRemotePathException">Thrown when the remote path for creation is invalid.</exception>
        /// <exception cref="CommandDeniedException">Thrown when the FTP server denied the command.</exception>
        /// <exception cref="OperationTimedOutException">Thrown when the operation is timed out.</exception>
        /// <exception cref="ConnectionErrorException">Thrown when the connection error occurs.</exception>
        /// <exception cref="ConnectionReadException">Thrown when the connection read error occurs.</exception>
        /// <exception cref="ConnectionResetException">Thrown when the FTP server aborts the current connection.</exception>
        /// <exception cref="ConnectionWriteException">Thrown when the connection write error occurs.</exception>
        public void CreateDirectory(string path)
        {
            try
            {
                IsBusy = true;
                path = path.Replace(Constants.WindowsFileSystemPathSeparator, Constants.UnixFileSystemPathSeparator);
                _sftp.CreateDirectory(path);
            }
            catch (SocketException exception)
            {
                throw _exceptionConverter.Convert(exception);
            }
            catch (SftpException exception)
            {
                throw _exceptionConverter.Convert(exception);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        ///   Renames a file on the FTP server.
        /// </summary>
        /// <param name="fromPath">FTP path to the file to be renamed.</param>
        /// <param name="toPath">New FTP path for the file to rename.</param>
        /// <exception cref="InvalidRemotePathException">Thrown when the remote path for rename is invalid.</exception>
        /// <exception cref="CommandDeniedException">Thrown when the FTP server denied the command.</exception>
        /// <exception cref="OperationTimedOutException">Thrown when the operation is timed out.</exception>
        /// <exception cref="ConnectionErrorException">Thrown when the connection error occurs.</exception>
        /// <exception cref="ConnectionReadException">Thrown when the connection read error occurs.</exception>
        /// <exception cref="ConnectionResetException">Thrown when the FTP server aborts the current connection.</exception>
        /// <exception cref="ConnectionWriteException">Thrown when the connection write error occurs.</exception>
        public void Rename(string fromPath, string toPath)
        {
            try
            {
                IsBusy = true;
                fromPath = fromPath.Replace(Constants.WindowsFileSystemPathSeparator, Constants.UnixFileSystemPathSeparator);
                toPath = toPath.Replace(Constants.WindowsFileSystemPathSeparator, Constants.UnixFileSystemPathSeparator);
                _sftp.Rename(fromPath, toPath);
            }
            catch (SocketException exception)
            {
                throw _exceptionConverter.Convert(exception);
            }
            catch (SftpException exception)
            {
                throw _exceptionConverter.Convert(exception);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        ///   Gets the directory listing.
        /// </summary>
        /// <param name="path">FTP path to directory to list.</param>
        /// <returns>
        ///   A <see cref="Collection{FtpFileSystemItem}" /> object containing a list of files and directory on the
        ///   specified FTP path.
        /// </returns>
        /// <exception cref="InvalidRemotePathException">Thrown when the remote path for list is invalid.</exception>
        /// <exception cref="OperationTimedOutException">Thrown when the operation is timed out.</exception>
        /// <exception cref="ConnectionErrorException">Thrown when the connection error occurs.</exception>
        /// <exception cref="ConnectionReadException">Thrown when the connection read error occurs.</exception>
        /// <exception cref="ConnectionResetException">Thrown when the FTP server aborts the current connection.</exception>
        /// <exception cref="ConnectionWriteException">Thrown when the connection write error occurs.</exception>
        public Collection<IFileSystemItem> GetDirectoryListing(string path)
        {
            FileSystemItemCollection collection;

            try
            {
                IsBusy = true;
                path = path.Replace(Constants.WindowsFileSystemPathSeparator, Constants.UnixFileSystemPathSeparator);
                // The converted path is kept, and it is the path that ToFileSystemItems uses to
                // build child paths.
                collection = _sftp.GetList(path);
            }
            catch (SocketException exception)
            {
                throw _exceptionConverter.Convert(exception);
            }
            catch (SftpException exception)
            {
                throw _exceptionConverter.Convert(exception);
            }
            finally
            {
                IsBusy = false;
            }

            // Conversion runs after finally, so IsBusy is already cleared while items are built.
            return ToFileSystemItems(collection, path);
        }

        private static Collection<IFileSystemItem> ToFileSystemItems(FileSystemItemCollection collection, string sftpDirPath)
        {
            var items = new Collection<IFileSystemItem>();
            foreach (SftpItem item in collection)
            {
                items.Add(ToFileSystemItem(item, sftpDirPath));
            }

            return items;
        }

        private static IFileSystemItem ToFileSystemItem(SftpItem item, string dirPath)
        {
            // Backslashes from the combine step are turned into '/', so "/data" and "a.txt" give
            // "/data/a.txt".
            string path = Path.Combine(dirPath, item.Name).Replace(Constants.WindowsFileSystemPathSeparator,
                Constants.UnixFileSystemPathSeparator);
            var fileSystemItem = new ObraNor.IO.FileSystemUtilities.FileSystemItem(item.Name,
                path,
                item.IsDirectory,
                item.Length,
                item.Modified,
                item.CreationTime,
                item.LastAccessTime,
                new UnixFilePermissions((int)item.Permissions))
            {
                IsFtpItem = true,
                IsSymlink = item.IsLink
            };

            return fileSystemItem;
        }

        /// <summary>
        ///   Checks whether a specific file exists on the FTP server.
        /// </summary>
        /// <param name="path">FTP path to be checked.</param>
        /// <returns>
        ///   An <see cref="bool" /> value <see langword="true" /> if the remote file exists, else <see langword="false" />.
        /// </returns>
        /// <exception cref="InvalidRemotePathException">Thrown when the remote path for check is invalid.</exception>
        /// <exception cref="OperationTimedOutException">Thrown when the operation is timed out.</exception>
        /// <exception cref="ConnectionErrorException">Thrown when the connection error occurs.</exception>
        /// <exception cref="ConnectionReadException">Thrown when the connection read error occurs.</exception>
        /// <exception cref="ConnectionResetException">Thrown when the FTP server aborts the current connection.</exception>
        /// <exception cref="ConnectionWriteException">Thrown when the connection write error occurs.</exception>
        public bool IsFileExists(string path)
        {
            try
            {
                IsBusy = true;
                path = path.Replace(Constants.WindowsFileSystemPathSeparator, Constants.UnixFileSystemPathSeparator);
                return _sftp.FileExists(path);
            }
            catch (SocketException exception)
            {
                throw _exceptionConverter.Convert(exception);
            }
            catch (SftpException exception)
            {
                throw _exceptionConverter.Convert(exception);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        ///   Deletes a file from the FTP server.
        /// </summary>
        /// <param name="path">FTP path to the file to delete.</param>
        /// <exception cref="InvalidRemotePathException">Thrown when the remote path for deletion is invalid.</exception>
        /// <exception cref="CommandDeniedException">Thrown when the FTP server denied the command.</exception>
        /// <exception cref="OperationTimedOutException">Thrown when the operation is timed out.</exception>
        /// <exception cref="ConnectionErrorException">Thrown when the connection error occurs.</exception>
        /// <exception cref="ConnectionReadException">Thrown when the connection read error occurs.</exception>
        /// <exception cref="ConnectionResetException">Thrown when the FTP server aborts the current connection.</exception>
        /// <exception cref="ConnectionWriteException">Thrown when the connection write error occurs.</exception>
        public void DeleteFile(string path)
        {
            try
            {
                IsBusy = true;
                path = path.Replace(Constants.WindowsFileSystemPathSeparator, Constants.UnixFileSystemPathSeparator);
                _sftp.DeleteFile(path);
            }
            catch (SocketException exception)
            {
                throw _exceptionConverter.Convert(exception);
            }
            catch (SftpException exception)
            {
                throw _exceptionConverter.Convert(exception);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        ///   Gets file size on the FTP server.
        /// </summary>
        /// <param name="path">FTP path to the file which size to be returned .</param>
        /// <returns>
        ///   A <see cref="long" /> value representing the file size on the FTP server.
        /// </returns>
        /// <exception cref="InvalidRemotePathException">Thrown when the remote path for get file size is invalid.</exception>
        /// <exception cref="CommandDeniedException">Thrown when the FTP server denied the command.</exception>
        /// <exception cref="OperationTimedOutException">Thrown when the operation is timed out.</exception>
        /// <exception cref="ConnectionErrorException">Thrown when the connection error occurs.</exception>
        /// <exception cref="ConnectionReadException">Thrown when the connection read error occurs.</exception>
        /// <exception cref="ConnectionResetException">Thrown when the FTP server aborts the current connection.</exception>
        /// <exception cref="ConnectionWriteException">Thrown when the connection write error occurs.</exception>
        /// <exception cref="NotSupportedException">
        ///   Thrown when the given server does not support file size retrieval.
        /// </exception>
        public long GetFileSize(string path)
        {
            try
            {
                IsBusy = true;
                path = path.Replace(Constants.WindowsFileSystemPathSeparator, Constants.UnixFileSystemPathSeparator);
                return _sftp.GetFileLength(path);
            }
            catch (SocketException exception)
            {
                throw _exceptionConverter.Convert(exception);
            }
            catch (SftpException exception)
            {
                throw _exceptionConverter.Convert(exception);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        ///   Gets the last modified date - time of the specified file from the FTP server.
        /// </summary>
        /// <param name="path">FTP path to the file.</param>
        /// <returns>
        ///   A <see cref="DateTime" /> object representing the modified date - time of the specified file.
        /// </returns>
        /// <exception cref="InvalidRemotePathException">Thrown when the remote path for get file last modified DateTime is invalid.</exception>
        /// <exception cref="CommandDeniedException">Thrown when the FTP server denied the command.</exception>
        /// <exception cref="OperationTimedOutException">Thrown when the operation is timed out.</exception>
        /// <exception cref="ConnectionErrorException">Thrown when the connection error occurs.</exception>
        /// <exception cref="ConnectionReadException">Thrown when the connection read error occurs.</exception>
        /// <exception cref="ConnectionResetException">Thrown when the FTP server aborts the current connection.</exception>
        /// <exception cref="ConnectionWriteException">Thrown when the connection write error occurs.</exception>
        public DateTime GetFileLastModifiedDateTime(string path)
        {
            try
            {
                IsBusy = true;
                path = path.Replace(Constants.WindowsFileSystemPathSeparator, Constants.UnixFileSystemPathSeparator);
                return _sftp.GetFileDateTime(path);
            }
            catch (SocketException exception)
            {
                throw _exceptionConverter.Convert(exception);
            }
            catch (SftpException exception)
            {
                throw _exceptionConverter.Convert(exception);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <exception cref="OperationTimedOutException">Thrown when the operation is timed out.</exception>
        /// <exception cref="ConnectionErrorException">Thrown when the connection error occurs.</exception>
        /// <exception cref="ConnectionReadException">Thrown when the connection read error occurs.</exception>
        /// <exception cref="ConnectionResetException">Thrown when the FTP server aborts the current connection.</exception>
        /// <exception cref="ConnectionWriteException">Thrown when the connection write error occurs.</exception>
        public void KeepAlive()
        {
            if (IsBusy)
            {
                // A keep-alive is not sent while another operation holds the session, so an
                // in-progress command is not interrupted.
                return;
            }

            try
            {
                IsBusy = true;
                // The ping goes to the SSH session, not the SFTP channel, and leaves the working
                // directory unchanged.
                _sftp.Session.KeepAlive();
            }
            catch (SocketException exception)
            {
                throw _exceptionConverter.Convert(exception);
            }
            catch (SftpException exception)
            {
                throw _exceptionConverter.Convert(exception);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        ///   Closes the connection with the FTP server.
        /// </summary>
        /// <exception cref="ConnectionResetException">Thrown when the FTP server aborts the current connection.</exception>
        public void CloseConnection()
        {
            try
            {
                _sftp.Disconnect();
            }
            catch (SftpException exception)
            {
                throw _exceptionConverter.Convert(exception);
            }
        }

        /// <summary>
        ///   Changes current directory.
        /// </summary>
        /// <param name="path">FTP path to the directory to change to.</param>
        /// <exception cref="InvalidRemotePathException">Thrown when the remote path for change working directory is invalid.</exception>
        /// <exception cref="CommandDeniedException">Thrown when the FTP server denied the command.</exception>
        /// <exception cref="OperationTimedOutException">Thrown when the operation is timed out.</exception>
        /// <exception cref="ConnectionErrorException">Thrown when the connection error occurs.</exception>
        /// <exception cref="ConnectionReadException">Thrown when the connection read error occurs.</exception>
        /// <exception cref="ConnectionResetException">Thrown when the FTP server aborts the current connection.</exception>
        /// <exception cref="ConnectionWriteException">Thrown when the connection write error occurs.</exception>
        public void ChangeWorkingDirectory(string path)
        {
            try
            {
                IsBusy = true;
                path = path.Replace(Constants.WindowsFileSystemPathSeparator,
                    Constants.UnixFileSystemPathSeparator);
                _sftp.ChangeDirectory(path);
            }
            catch (SocketException exception)
            {
                throw _exceptionConverter.Convert(exception);
            }
            catch (SftpException exception)
            {
                throw _exceptionConverter.Convert(exception);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        ///   Gets a size of the given directory recursively.
        /// </summary>
        /// <param name="remoteDirPath">FTP path to the directory for size calculation.</param>
        /// <returns>
        ///   A <see cref="long" /> value representing the directory size on disc.
        /// </returns>
        /// <exception cref="InvalidRemotePathException">Thrown when the remote path for get directory size is invalid.</exception>
        /// <exception cref="CommandDeniedException">Thrown when the FTP server denied the command.</exception>
        /// <exception cref="OperationTimedOutException">Thrown when the operation is timed out.</exception>
        /// <exception cref="ConnectionErrorException">Thrown when the connection error occurs.</exception>
        /// <exception cref="ConnectionReadException">Thrown when the connection read error occurs.</exception>
        /// <exception cref="ConnectionResetException">Thrown when the FTP server aborts the current connection.</exception>
        /// <exception cref="ConnectionWriteException">Thrown when the connection write error occurs.</exception>
        public long GetDirectorySize(string remoteDirPath)
        {
            // This changes the remote working directory as a side effect, and after recursion it
            // is left at the last directory visited.
            var fileSystemItems = GetFileAndDirList(remoteDirPath);
            if (fileSystemItems == null)
            {
                return 0;
            }

            var size = 0L;

            // Depth-first over subdirectories; symbolic links flagged as directories are followed
            // as well.
            foreach (IFileSystemItem directoryItem in GetAllDirectories(fileSystemItems))
            {
                // Child paths are joined with '/', so "/data" and "logs" give "/data/logs". A
                // trailing '/' on the input yields "//".
                string path = remoteDirPath + Constants.UnixFileSystemPathSeparator + directoryItem.Name;
                size += GetDirectorySize(path);
            }

            // Only file sizes are summed; directory entries add nothing. For example, files of 10
            // and 20 bytes plus a subfolder holding 5 give 35.
            size += GetTotalSizeOfAllFiles(fileSystemItems);
            return size;
        }

        private static IEnumerable<IFileSystemItem> GetAllDirectories(IEnumerable<IFileSystemItem> fileSystemItems)
        {
            return fileSystemItems.Where(item => item.IsDirectory);
        }

        private ICollection<IFileSystemItem> GetFileAndDirList(string dirPath)
        {
            // Changing into the directory first makes a bad path fail with the change-directory
            // error before listing.
            ChangeWorkingDirectory(dirPath);
            return GetDirectoryListing(dirPath);
        }

        private static long GetTotalSizeOfAllFiles(IEnumerable<IFileSystemItem> fileSystemItems)
        {
            return fileSystemItems.Where(item => !item.IsDirectory).Sum(fileSystemItem => fileSystemItem.Size);
        }

        /// <summary>
        ///   Set FTP transfer mode.
        /// </summary>
        /// <param name="ftpMode">Active or Passive</param>
        public void SetFtpMode(FtpMode ftpMode)
        {
            throw new NotImplementedException();    
        }

        /// <summary>
        /// Gets the last modification date and time of the specified remote directory.
        /// </summary>
        /// <param name="dirPath">The remote path of the directory.</param>
        /// <param name="dirName">The name of the directory.</param>
        public DateTime? GetDirLastModifiedDateTime(string dirPath, string dirName)
        {
            // The parent directory is listed and the entry is looked up by exact, case-sensitive
            // name.
            var fileSystemItems = GetFileAndDirList(dirPath);
            // First throws InvalidOperationException when no entry has that name.
            return fileSystemItems.First(item => item.Name == dirName).ModifiedTime;
        }

        /// <summary>
        /// Sets the last modification date and time for the specified file or directory on remote FTP server.
        /// </summary>
        /// <param name="remotePath">The remote path of the file or directory.</param>
        /// <param name="newDateTime">The date and time value to set.</param>
        public void SetFileLastModifiedDateTime(string remotePath, DateTime? newDateTime)
        {
            // A null value is a no-op. The path is passed without slash conversion, unlike the
            // other operations.
            if (newDateTime.HasValue)
            {
                try
                {
                    _sftp.SetFileDateTime(remotePath, newDateTime.Value);
                }
                catch (SftpException ex)
                {
                    if (ex.Code != SftpErrorCode.NoSuchFile)
                    {
                        throw;
                    }

                    // It is not possible to set date and time for directories on some SFTP servers.
                    // Just ignore this exception.
                }
            }
        }

        /// <summary>
        /// Sets the Unix-style permissions for the specified remote file or directory.
        /// </summary>
        /// <param name="item">The remote file or directory.</param>
        /// <param name="permissions">The Unix-style permissions to set.</param>
        public void SetUnixFilePermissions(IFileSystemItem item, UnixFilePermissions permissions)
        {
            // Only the permission bits are set. Other attributes in SftpAttributes are left unset
            // and are not changed on the server.
            var sftpPermissions = (SftpPermissions) permissions.GetPermissionsInt();
            var attributes = new SftpAttributes()
            {
                Permissions = sftpPermissions
            };

            try
            {
                _sftp.SetAttributes(item.FullPath, attributes);
            }
            catch (Exception exception)
            {
                HandleException(exception);
            }
        }

        public void Dispose()
        {
            IsBusy = false;
            // Handlers are removed before disposal, so no event reaches subscribers during or
            // after teardown.
            RemoveEventHandlers();
            _sftp.Dispose();
        }

        private void RemoveEventHandlers()
        {
             if (_sftp == null)
            {
                return;
            }

            _sftp.FingerprintCheck -= OnFingerprintCheck;
            _sftp.TransferProgressChanged -= OnTransferProgressChanged;
            _sftp.CommandSent -= OnCommandSent;
            _sftp.ResponseRead -= OnResponseRead;
        }

        /// <summary>
        /// Gets the path to the current directory on the remote server.
        /// </summary>
        public string GetCurrentDirectory()
        {
            return _sftp.GetCurrentDirectory();
        }

        public void CheckProxySettings(IFtpConnectionSettings settings)
        {
            try
            {
                CheckProxySettings(settings.ProxySetting);
                // This disconnects the SFTP session too, so any open connection is closed by the
                // proxy check.
                CloseConnection();
            }
            catch (SftpException exception)
            {
                throw _exceptionConverter.Convert(exception, settings.ProxySetting);
            }
            catch (SocketException exception)
            {
                throw _exceptionConverter.Convert(exception, settings.ProxySetting);
            }
        }

        /// <summary>
        /// Move file on remote server.
        /// </summary>
        /// <param name="fromPath">Remote path to move.</param>
        /// <param name="toPath">Path to move data.</param>
        public void Move(string fromPath, string toPath)
        {
            // Moving is done with an SFTP rename, so it depends on the server accepting the target
            // path.
            Rename(fromPath, toPath);
        }

        public void CopyToAnotherServer(IFtpComponent destFtpComponent, string srcFileFullPath, string destFileFullPath)
        {
            // Server-to-server copy is never possible through this component; callers must copy
            // through the local machine.
            throw new NotSupportedException("SFTP does not support FXP.");
        }

        public void UpdateFtpConnectionSettings(IFtpConnectionSettings settings)
        {
            // Only the next OpenConnection uses the new settings; an open session is not affected.
            FtpConnectionSettings = settings;
        }

        public bool IsToUsePassiveMode()
        {
            throw new NotImplementedException();
        }
        /// <summary>
        /// Gets a value indicating whether the CRC checksum is supported by the server.
        /// </summary>
        /// <returns>True if the CRC checksum is supported by the server; otherwise, false.</returns>
        public bool IsCrcChecksumSupported()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Gets the cyclic redundancy check (CRC-32) checksum from the remote server for the specified file.
        /// </summary>
        /// <param name="filePath">A path to a file on the remote server.</param>
        public string GetRemoteCrcChecksum(string filePath)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Gets the cyclic redundancy check (CRC-32) checksum from the local machine for the specified file.
        /// </summary>
        /// <param name="filePath">A path to a file on the local machine.</param>
        public string GetLocalCrcChecksum(string filePath)
        {
            throw new NotImplementedException();
        }

        public bool IsFtpReady()
        {
            // True only in the Ready state; connected but busy sessions report false.
            return _sftp.State == SftpState.Ready;
        }

        public bool IsAppendSupported()
        {
            // Always true for SFTP, whatever server is connected.
            return true;
        }

        public event EventHandler<FtpTransferCore.FtpComponentContract.EventArgs.TransferProgressChangedEventArgs> MobileProgressChanged;
        public event EventHandler<FtpTransferCore.FtpComponentContract.EventArgs.CommandSentEventArgs> CommandSent;
        public event EventHandler<FtpTransferCore.FtpComponentContract.EventArgs.ResponseReadEventArgs> ResponseReceived;

        #endregion
    }
}
