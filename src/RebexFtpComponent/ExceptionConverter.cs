/*
 * Maps exceptions from the Rebex FTP, SFTP, TLS and proxy stack, plus socket, argument and I/O
 * exceptions, onto the contract exception types of FtpTransferCore. Each public Convert overload
 * runs an ordered chain of predicates and returns the first match, so the order of checks decides
 * which type wins when several could apply. Most predicates match substrings of exception messages
 * or server reply descriptions, and some also check FTP reply codes or Rebex status values. The
 * proxy-aware overloads first try proxy-specific mappings and fall back to the plain overload when
 * those return null. A static phrase list, filled by the constructor, is shared by every instance
 * for detecting connection-limit replies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using FtpTransferCore;
using FtpTransferCore.ClientSettings;
using FtpTransferCore.FtpComponentContract;
using FtpTransferCore.FtpComponentContract.Exceptions;
using Rebex;
using Rebex.Net;
using FtpException = Rebex.Net.FtpException;
using SftpException = Rebex.Net.SftpException;
using TlsException = Rebex.Net.TlsException;

namespace RebexFtpComponent
{
    public sealed class ExceptionConverter
    {
        /// <summary>
        /// Lower-cased phrases that mark an FTP 421 reply as a connection-limit refusal. It is
        /// static and filled only by the constructor, so the max-connection check sees an empty
        /// list until an instance exists.
        /// </summary>
        private static readonly List<string> _maxNoOfConnectionlogMsgList = new List<string>();

        /// <summary>
        /// URL that the internet-reachability probe requests. It comes from an environment variable
        /// when that variable is set, and otherwise from the built-in default; it is settable at
        /// run time and shared by all instances.
        /// </summary>
        public static string InternetCheckAddress { get; set; } =
            Environment.GetEnvironmentVariable("REBEXFTPCOMPONENT_INTERNET_CHECK_ADDRESS") ?? "https://www.google.co.in/";

        public ExceptionConverter()
        {
            // Each construction appends the phrases again, so the shared list grows with every
            // instance. The duplicates do not change the result of the Any-based containment
            // check.
            GenerateMaxNoOfConnectionlogMsgList();
        }

        private static void GenerateMaxNoOfConnectionlogMsgList()
        {
            // The phrases are stored lower-cased because descriptions are lower-cased before
            // matching, which makes the comparison case-insensitive.
            _maxNoOfConnectionlogMsgList.Add("Too many users connected".ToLower());
            _maxNoOfConnectionlogMsgList.Add("Max connections on interface".ToLower());
            _maxNoOfConnectionlogMsgList.Add("Reach the maximum connection limit".ToLower());
            _maxNoOfConnectionlogMsgList.Add("Maximum number of user connections reached".ToLower());
            _maxNoOfConnectionlogMsgList.Add("Too many users are connected, please try again later".ToLower());
            _maxNoOfConnectionlogMsgList.Add("Too many users - please try again later".ToLower());
            _maxNoOfConnectionlogMsgList.Add("Sorry too much connections for now".ToLower());
            _maxNoOfConnectionlogMsgList.Add("Too many connections".ToLower());
        }

        /// <summary>
        /// The first predicate that matches picks the result. Network-level checks come first, then
        /// reply-code and status checks, then message-text checks. The internet probe makes a live
        /// web request, so it sits after the cheaper checks; everything below it is reached only
        /// when that probe succeeds. Anything unmatched becomes the contract FtpException, carrying
        /// the server reply text when there is one.
        /// </summary>
        public Exception Convert(FtpException ex)
        {
            if (IsNetworkFailure(ex))
                return new NetworkNotAvailableException();

            if (IsIncorrectHostName(ex))
                return new HostNameResolutionFailedException();

            if (IsIncorrectUserNameOrPassword(ex))
                return new WrongFtpCredentialsException();

            if (IsMaxNoOfConnectionsReached(ex))
                return new MaxConnectionLimitReachedException(GetErrorMessage(ex));

            if (IsConnectionTimeOut(ex))
                return new ConnectionTimeoutException(ex.Message);

            if (IsAnotherOperationPending(ex))
                return new AnotherOperationPendingException(ex.Message);

            if (IsOperationAborted(ex))
                return new OperationAbortedException(ex.Message);

            if (IsAbortTimeoutExceeded(ex))
                return new AbortTimeoutExceededException(ex.Message);

            if (IsConnectionClosedByServer(ex.Message))
                return new ConnectionClosedByServerException(ex.Message);

            // A protocol violation is refined by message text: the multi-file refusal text gives a
            // more specific type, and every other violation becomes the general one.
            if (IsServerProtocolViolation(ex))
            {
                if (IsMultiFileOperationsNotAllowed(ex.Message))
                    return new MultiFileOperationsNotAllowedException(ex.Message);

                return new ServerProtocolViolationException(ex.Message);
            }

            if (IsFileInUseOnServer(ex))
                return new FileInUseOnServerException(ex.Message);

            if (IsFileOrFolderUnavailable(ex))
                return new FileOrFolderUnavailableException(GetErrorMessage(ex));

            if (IsInternetNotAvailable())
                return new InternetNotAvailableException();

            if (IsHostFailedToRespond(ex))
                return new HostFailedToRespondException(GetErrorMessage(ex));

            if (IsOpenDataConnectionFailed(ex))
                return new OpenDataConnectionFailedException(GetErrorMessage(ex));

            if (IsCommandDeniedByFirewall(ex))
                return new CommandDeniedByFirewallException(GetErrorMessage(ex));

            if (IsCommandNotSupported(ex))
                return new CommandNotSupportedException();

            if (IsFolderPermissionDenied(ex))
                return new FolderPermissionsDeniedException();

            // Fully qualified to tell the contract FtpException apart from the aliased Rebex
            // FtpException.
            return new FtpTransferCore.FtpComponentContract.Exceptions.FtpException(GetErrorMessage(ex));
        }

        private static bool IsMultiFileOperationsNotAllowed(string message)
        {
            return message.Contains("Multi-file operations cannot be used with this server");
        }

        /// <summary>
        /// Takes the NetworkSessionException base type, so the FTP and SFTP overloads can share it.
        /// </summary>
        private static bool IsIncorrectHostName(NetworkSessionException ftpException)
        {
            return ftpException.Status.Equals(NetworkSessionExceptionStatus.NameResolutionFailure);
        }

        private static bool IsIncorrectUserNameOrPassword(FtpException ftpException)
        {
            var connectionStatus = GetConnectionStatus(ftpException);
            return connectionStatus.Equals(ErrorType.InvalidCredentials);
        }

        /// <summary>
        /// Classifies the server reply into an ErrorType. A missing reply gives Random_Error. Code
        /// 530 means invalid credentials. For 421 the description is lower-cased: "Connection timed
        /// out." wins first, then any connection-limit phrase, otherwise None. For example, a 421
        /// reply containing "Too many connections (8) from this IP" gives MaxConnectionReached.
        /// Every other code gives Random_Error.
        /// </summary>
        private static ErrorType GetConnectionStatus(FtpException exception)
        {
            if (exception.Response == null)
            {
                return ErrorType.Random_Error;
            }

            var serverNotAvailable = "Connection timed out.".ToLower();

            switch (exception.Response.Code)
            {
                case 421:
                    {
                        string msg = exception.Response.Description.ToLower();
                        if (msg.Contains(serverNotAvailable))
                            return ErrorType.ServerNotAvailable;

                        if (CheckIsMaxConnectionReached(msg))
                            return ErrorType.MaxConnectionReached;
                        return ErrorType.None;
                    }

                case 530:
                    return ErrorType.InvalidCredentials;
            }
            return ErrorType.Random_Error;
        }

        private static bool CheckIsMaxConnectionReached(string description)
        {
            // Matches when the lower-cased description contains any stored phrase. Because the
            // match is on substrings, extra text around a phrase still matches.
            return _maxNoOfConnectionlogMsgList.Any(description.Contains);
        }

        private static bool IsMaxNoOfConnectionsReached(FtpException ftpException)
        {
            // Reclassifies the reply on its own. It is called separately from the credential and
            // timeout checks, so the reply is parsed up to three times per conversion.
            var connectionStatus = GetConnectionStatus(ftpException);
            return connectionStatus.Equals(ErrorType.MaxConnectionReached);
        }

        private static bool IsConnectionTimeOut(FtpException ftpException)
        {
            var connectionStatus = GetConnectionStatus(ftpException);
            // True either for a 421 "Connection timed out." reply or when Rebex reports a
            // ConnectionTimeout status, even without a reply.
            return connectionStatus.Equals(ErrorType.ServerNotAvailable) || ftpException.Status.Equals(FtpExceptionStatus.ConnectionTimeout);
        }

        private static bool IsAnotherOperationPending(FtpException ftpException)
        {
            return ftpException.Status.Equals(FtpExceptionStatus.AnotherOperationPending);
        }

        /// <summary>
        /// Checks the exception message first, case-insensitively. Only when that does not match,
        /// and a reply exists, does it accept a 426 reply whose description has the
        /// aborted-transfer text; that description match is case-sensitive.
        /// </summary>
        private static bool IsOperationAborted(FtpException ftpException)
        {
            string operationAborted = "The operation was aborted.".ToLower();
            if (ftpException.Message.ToLower().Contains(operationAborted))
                return true;

            if (ftpException.Response == null)
                return false;

            var msg = ftpException.Response.Description;
            return ftpException.Response.Code == 426 && msg.Contains("Connection closed; aborted transfer of");
        }

        private static bool IsAbortTimeoutExceeded(FtpException ftpException)
        {
            string exMsg = ftpException.Message.ToLower();
            // Both conditions are needed: a Timeout status alone, or the text alone, does not
            // count as an abort timeout.
            return ftpException.Status == FtpExceptionStatus.Timeout && exMsg.Contains("Abort timeout exceeded.".ToLower());
        }

        private static bool IsServerProtocolViolation(NetworkSessionException ftpException)
        {
            return ftpException.Status.Equals(NetworkSessionExceptionStatus.ServerProtocolViolation);
        }

        /// <summary>
        /// Matches the Windows sharing-violation text anywhere in the message, ignoring case.
        /// Taking the base Exception type lets any exception be tested.
        /// </summary>
        private static bool IsFileInUseOnServer(Exception exception)
        {
            const string fileInUseOnServer = "The process cannot access the file because it is being used by another process";
            return exception.Message.ToLower().Contains(fileInUseOnServer.ToLower());
        }

        /// <summary>
        /// Lower-cases its input itself, so callers may pass the raw message. Any one of the four
        /// refused, closed or aborted phrases is enough.
        /// </summary>
        private static bool IsConnectionClosedByServer(string exceptionMsg)
        {
            exceptionMsg = exceptionMsg.ToLower();
            return exceptionMsg.Contains("no connection could be made because the target machine actively refused it")
                || exceptionMsg.Contains("the server has closed the connection") || exceptionMsg.Contains("the connection was closed by the server")
                || exceptionMsg.Contains("an established connection was aborted");
        }

        private static bool IsFileOrFolderUnavailable(FtpException ftpException)
        {
            // A reply must exist even for the "not a directory" message test. Without a reply the
            // exception falls through to the later checks.
            return ftpException.Response != null && (ftpException.Response.Code == 550 || ftpException.Message.ToLower().Contains("not a directory"));
        }

        /// <summary>
        /// Any failure to fetch the probe address counts as no internet, including DNS errors,
        /// timeouts and the WebException that GetResponse throws for an error status. The response
        /// is closed so the connection is released.
        /// </summary>
        private static bool IsInternetNotAvailable()
        {
            try
            {
                var webRequest = WebRequest.Create(InternetCheckAddress);
                var response = webRequest.GetResponse();
                response.Close();
                return false;
            }
            catch (Exception)
            {
                return true;
            }
        }

        /// <summary>
        /// Two reply codes qualify: 425 with one of four data-connection phrases, or 421 with the
        /// control/data IP mismatch phrase. A 421 reply reaches this check only if the earlier
        /// timeout and connection-limit classifications did not match it.
        /// </summary>
        private static bool IsOpenDataConnectionFailed(FtpException ftpException)
        {
            if (ftpException.Response == null)
            {
                return false;
            }

            string description = ftpException.Response.Description;
            if (ftpException.Response.Code == 425)
            {
                return description.Contains("Can't open data connection for transfer of") ||
                       description.Contains("Rejected data connection for transfer of") ||
                       description.Contains("IP addresses of control and data connection do not match") ||
                       description.Contains("Cannot open data connection");
            }
            return ftpException.Response.Code == 421 && description.Contains("Rejected command, requested IP address does not match control connection IP");
        }

        private static bool IsCommandDeniedByFirewall(FtpException ftpException)
        {
            if (ftpException.Response == null)
                return false;
            // Needs both reply code 451 and the firewall phrase; the phrase match is
            // case-sensitive.
            return ftpException.Response.Code == 451 &&
                   ftpException.Response.Description.Contains("Command denied by firewall");
        }

        private static bool IsCommandNotSupported(FtpException ex)
        {
            // Any 504 reply maps here, whatever its description says.
            return ex.Response != null && ex.Response.Code == 504;
        }

        private static bool IsFolderPermissionDenied(FtpException ftpException)
        {
            // A message-only check with no reply-code condition, so it also fires for a local path
            // problem.
            return ftpException.Message.Contains("Local path is not a file path or you do not have permission to access it.");
        }

        private static string GetErrorMessage(FtpException ftpException)
        {
            // Returns the server reply description when a reply exists, otherwise the exception
            // message.
            return ftpException.Response == null ? ftpException.Message : ftpException.Response.Description;
        }

        private static bool IsHostFailedToRespond(FtpException exception)
        {
            const string connectionAttemptFailMsg = "A connection attempt failed because the connected party did not properly respond after a period of time, or established connection failed because connected host has failed to respond.";
            string exMsg = exception.Message.ToLower();
            // The whole lower-cased message must equal the socket timeout text exactly, not just
            // contain it, and the status must be UnclassifiableError. Any added text makes the
            // check fail.
            return exMsg.Equals(connectionAttemptFailMsg.ToLower()) && exception.Status == FtpExceptionStatus.UnclassifiableError;
        }


        /// <summary>
        /// Follows the same first-match rule as the FTP overload. SFTP has no reply codes, so most
        /// checks match message text, while SftpErrorCode and SftpExceptionStatus decide file
        /// availability and timeouts. The internet probe comes earlier here than in the FTP chain,
        /// so protocol, key, authentication and file checks run only after a successful probe.
        /// Unmatched exceptions become the contract SftpException.
        /// </summary>
        public Exception Convert(SftpException sftpException)
        {
            if (IsNetworkFailure(sftpException))
                return new NetworkNotAvailableException();

            if (IsIncorrectHostName(sftpException))
                return new HostNameResolutionFailedException();

            if (IsIncorrectUserNameOrPassword(sftpException))
                return new WrongFtpCredentialsException();

            if (IsOperationAborted(sftpException.Message))
                return new OperationAbortedException(sftpException.Message);

            if (IsConnectionClosedByServer(sftpException.Message))
                return new ConnectionClosedByServerException(sftpException.Message);

            if (IsInternetNotAvailable())
                return new InternetNotAvailableException();

            if (IsServerProtocolViolation(sftpException))
                return new ServerProtocolViolationException(sftpException.Message);

            if (IsServerFingerprintRejected(sftpException))
                return new ServerFingerprintRejectedException(sftpException.Message);

            if (IsSelectedAuthMethodNotSupported(sftpException))
                return new AuthenticationMethodNotSupportedException(sftpException.Message);

            if (IsNetworkSessionExpired(sftpException))
                return new NetworkSessionExpiredException(sftpException.Message);

            if (IsBothPasswordAndPrivateKeyRequired(sftpException))
                return new PasswordAndPrivateKeyRequiredException(sftpException.Message);

            if (IsIncorrectPrivateKeyDetails(sftpException))
                return new IncorrectPrivateKeyDetailsException(sftpException.Message);

            if (IsSftpProtocolNotSupported(sftpException))
                return new SftpProtocolNotSupportedException(sftpException.Message);

            if (IsFileOrFolderNotAvailable(sftpException))
                return new FileOrFolderUnavailableException(sftpException.Message);

            if (IsConnectionTimeOut(sftpException.Status))
                return new ConnectionTimeoutException(sftpException.Message);

            if (IsHostFailedToRespond(sftpException))
                return new HostFailedToRespondException(sftpException.Message);

            return GenerateSftpException(sftpException);
        }

        private static bool IsIncorrectUserNameOrPassword(SftpException sftpException)
        {
            // A case-sensitive substring test, unlike the lower-cased FTP text checks.
            return sftpException.Message.Contains("A supplied password or user name is incorrect.");
        }

        /// <summary>
        /// A text-only variant of the FTP abort check, with no reply-code test because SFTP
        /// exceptions carry none.
        /// </summary>
        private static bool IsOperationAborted(string exMsg)
        {
            string operationAborted = "The operation was aborted.".ToLower();
            return exMsg.ToLower().Contains(operationAborted);
        }

        private static bool IsServerFingerprintRejected(SftpException sftpException)
        {
            return sftpException.Message.Contains("The server key was rejected by the client.");
        }

        private static bool IsSelectedAuthMethodNotSupported(SftpException sftpException)
        {
            return sftpException.Message.Contains("No suitable authentication method is supported.");
        }

        private static bool IsBothPasswordAndPrivateKeyRequired(SftpException sftpException)
        {
            return sftpException.Message.Contains("Authentication was partially successful, but server requires additional authentication");
        }

        private static bool IsIncorrectPrivateKeyDetails(SftpException sftpException)
        {
            return sftpException.Message.Contains("A public key corresponding to the supplied private key was not accepted by the server or the user name is incorrect.");
        }

        private static bool IsNetworkSessionExpired(SftpException sftpException)
        {
            return sftpException.Message.Contains("The channel has been closed.");
        }

        private static bool IsSftpProtocolNotSupported(SftpException sftpException)
        {
            // Uses exact equality, so the whole message must match this text.
            return sftpException.Message.Equals("Rebex SFTP does not support FTP or FTP/SSL protocol. Use Rebex FTP or FTP/SSL component instead.");
        }

        private static bool IsFileOrFolderNotAvailable(SftpException sftpException)
        {
            // Permission-denied status codes are grouped with missing files, and any message
            // containing "not exist" also qualifies, even when the code is something else.
            return (sftpException.Code == SftpErrorCode.NoSuchFile || sftpException.Code == SftpErrorCode.PermissionDenied || sftpException.Message.Contains("not exist"));
        }

        private static bool IsConnectionTimeOut(SftpExceptionStatus status)
        {
            return status == SftpExceptionStatus.Timeout;
        }

        private static FtpTransferCore.FtpComponentContract.Exceptions.SftpException GenerateSftpException(SftpException sftpException)
        {
            return new FtpTransferCore.FtpComponentContract.Exceptions.SftpException(sftpException.Message);
        }

        private static bool IsHostFailedToRespond(SftpException exception)
        {
            const string connectionAttemptFailMsg = "A connection attempt failed because the connected party did not properly respond after a period of time, or established connection failed because connected host has failed to respond.";
            string exMsg = exception.Message.ToLower();
            return exMsg.Equals(connectionAttemptFailMsg.ToLower()) && exception.Status == SftpExceptionStatus.UnclassifiableError;
        }


        /// <summary>
        /// Network failure first, then certificate rejection, then closure by the remote end;
        /// anything else is wrapped as the contract TlsException with the original message.
        /// </summary>
        public Exception Convert(TlsException tlsException)
        {
            if (IsNetworkFailure(tlsException))
                return new NetworkNotAvailableException();

            if (IsCertificateRejected(tlsException))
                return new SSLCertificateRejectedException(tlsException.Message);

            // Lower-cased here because IsConnectionClosedByRemoteEnd does not lower-case its
            // argument itself.
            if (IsConnectionClosedByRemoteEnd(tlsException.Message.ToLower()))
                return new ConnectionClosedByRemoteEndException(tlsException.Message);

            return new FtpTransferCore.FtpComponentContract.Exceptions.TlsException(tlsException.Message);
        }

        private static bool IsCertificateRejected(TlsException tlsException)
        {
            string exMsg = tlsException.Message.ToLower();
            return exMsg.Contains("Server certificate was rejected by the verifier because of other problem.".ToLower());
        }

        private static bool IsConnectionClosedByRemoteEnd(string exceptionMsg)
        {
            return exceptionMsg.Contains("connection was closed by the remote connection end");
        }

        /// <summary>
        /// Only a network failure is translated; any other socket exception is returned unchanged,
        /// as the same instance.
        /// </summary>
        public Exception Convert(System.Net.Sockets.SocketException exception)
        {
            if (IsNetworkFailure(exception))
                return new NetworkNotAvailableException();

            return exception;
        }

        private static bool IsNetworkFailure(Exception exception)
        {
            // True when the OS reports no usable network interface, or when the exception is a
            // SocketException with ConnectionReset. For other exception types the cast gives null
            // and only the interface check matters.
            return !System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable() || IsConnectionReset(exception as System.Net.Sockets.SocketException);
        }

        private static bool IsConnectionReset(System.Net.Sockets.SocketException socketException)
        {
            return socketException != null && socketException.SocketErrorCode == System.Net.Sockets.SocketError.ConnectionReset;
        }

        public Exception Convert(FtpException ex, IProxySettings proxySetting)
        {
            // A null from the proxy checks means no proxy-specific match, so the ordinary FTP
            // chain runs.
            return GetProxyRelatedException(ex, proxySetting) ?? Convert(ex);
        }

        /// <summary>
        /// Network failure is checked for every proxy type. The other proxy checks run only for
        /// HTTP proxies; all other types get null so the caller falls back. The timeout check
        /// applies only when the exception is an FtpException, since the cast gives null for other
        /// types.
        /// </summary>
        private static Exception GetProxyRelatedException(Exception e, IProxySettings ps)
        {
            if(IsNetworkFailure(e))
                return new NetworkNotAvailableException();

            if (ps.ConnectionType != ProxyConnectionType.HTTP)
            {
                return null;
            }
           
            if (IsProxyIpIncorrect(e, ps))
                return new WrongProxyIpException();
            if (IsProxyAuthenticationFailed(e))
                return new WrongProxyCredentialsException();

            var exception = e as FtpException;

            if (exception != null && IsConnectionTimeOut(exception))
                return new ProxyConnectionTimeoutException();

            if (IsConnectionClosedByServer(e.Message))
                return new ConnectionClosedByProxyServerException(e.Message);

            return null;
        }

        /// <summary>
        /// Reports a wrong proxy IP in three cases: the configured host fails
        /// ProxySocket.IsValidHost, the message says the host name could not be resolved, or the
        /// message contains the configured proxy address. An empty address never matches the last
        /// test.
        /// </summary>
        private static bool IsProxyIpIncorrect(Exception ex, IProxySettings proxySetting)
        {
            string proxyAddress = proxySetting.HostAddress;

            if (!ProxySocket.IsValidHost(proxyAddress))
                return true;

            bool isCorrectProxyIp = !string.IsNullOrEmpty(proxyAddress) &&
                                    ex.Message.Contains(proxyAddress);
            if (IsHostNameNotResolved(ex.Message))
                return true;

            return isCorrectProxyIp;
        }

        private static bool IsHostNameNotResolved(string exceptionMsg)
        {
            // Accepts both spellings, "hostname" and "host name", ignoring case.
            return exceptionMsg.ToLower().Contains("unable to resolve hostname") ||
                   exceptionMsg.ToLower().Contains("unable to resolve host name");
        }

        private static bool IsProxyAuthenticationFailed(Exception exception)
        {
            // Case-sensitive. Any message containing the digits "407", the HTTP
            // proxy-authentication-required status, matches wherever they appear.
            return exception.Message.Contains("Authentication failed") || exception.Message.Contains("407");
        }


        public Exception Convert(System.Net.Sockets.SocketException ex, IProxySettings proxySetting)
        {
            // Falls back to the socket overload, which translates only network failures.
            return GetProxyRelatedException(ex, proxySetting) ?? Convert(ex);
        }

        public Exception Convert(SftpException ex, IProxySettings proxySetting)
        {
            // For SFTP the FtpException cast inside the proxy checks gives null, so no proxy
            // timeout can result and timeouts are left to the SFTP chain.
            return GetProxyRelatedException(ex, proxySetting) ?? Convert(ex);
        }

        public Exception Convert(ArgumentException ex, IProxySettings proxySetting)
        {
            return GetProxyRelatedException(ex, proxySetting) ?? Convert(ex);
        }

        /// <summary>
        /// Private overload that the proxy-aware ArgumentException overload falls back to. Only
        /// Rebex's invalid-hostname text is translated; the original exception is returned
        /// otherwise.
        /// </summary>
        private static Exception Convert(ArgumentException ex)
        {
            if (ex.Message.Contains("Hostname is invalid."))
            {
                return new HostNameResolutionFailedException();
            }
            return ex;
        }

        /// <summary>
        /// Always returns a proxy-related contract type and never the original exception. When
        /// nothing earlier matches, an unresolved host name gives WrongProxyIpException and
        /// anything else gives WrongProxySettingsException.
        /// </summary>
        public Exception Convert(ProxySocketException ex)
        {
            if (IsNetworkFailure(ex))
                return new NetworkNotAvailableException();
            if(IsConnectionClosedByServer(ex.Message))
                return new ConnectionClosedByProxyServerException(ex.Message);

            if (IsProxyAuthenticationFailed(ex))
                return new WrongProxyCredentialsException();

            if (IsProxyConnectionTimeout(ex))
                return new ProxyConnectionTimeoutException();

            return IsHostNameNotResolved(ex.Message) ? new WrongProxyIpException() : new WrongProxySettingsException();
        }

        private static bool IsProxyConnectionTimeout(ProxySocketException ex)
        {
            string exMsg = ex.Message.ToLower();
            // Either timeout phrase in the lower-cased message, or a Timeout status, is enough.
            return exMsg.Contains("an operation timed out.")
                || exMsg.Contains("timeout exceeded.")
                || ex.Status.Equals(ProxySocketExceptionStatus.Timeout);
        }

        public Exception Convert(WrongProxyCredentialsException exception, IProxySettings proxySetting)
        {
            // For HTTP proxies a credentials error is widened to a general settings error; for
            // other proxy types the given exception is returned as is.
            return proxySetting.ConnectionType == ProxyConnectionType.HTTP ? new WrongProxySettingsException() : exception;
        }

        public Exception Convert(System.IO.IOException ex)
        {
            // The I/O exception is returned unchanged while any network interface is available and
            // is replaced only when none is.
            return System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable() ? ex : new NetworkNotAvailableException();
        }
    }
}
