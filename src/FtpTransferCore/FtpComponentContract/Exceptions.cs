/*
 * Declares the contract's exception types, one class per kind of failure, each deriving directly
 * from System.Exception and adding no fields or properties. Callers tell failures apart only by
 * type. No class derives from another, so catching FtpException, SftpException or TlsException
 * does not catch the more specific types. Most classes take a message that is passed to the base.
 * Those with no declared constructor can only be created through the implicit parameterless one,
 * so they carry the runtime's default message.
 */
namespace FtpTransferCore.FtpComponentContract.Exceptions
{
    using System;

    public class AbortTimeoutExceededException : Exception
    {
        public AbortTimeoutExceededException(string message)
            : base(message)
        {
        }
    }

    public class AnotherOperationPendingException : Exception
    {
        public AnotherOperationPendingException(string message)
            : base(message)
        {
        }
    }

    public class AuthenticationMethodNotSupportedException : Exception
    {
        public AuthenticationMethodNotSupportedException(string message)
            : base(message)
        {
        }
    }

    public class CommandDeniedByFirewallException : Exception
    {
        public CommandDeniedByFirewallException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// With only the implicit parameterless constructor, no message or inner exception can be
    /// attached; the same holds for every other class here that has an empty body.
    /// </summary>
    public class CommandNotSupportedException : Exception
    {
    }

    public class ConnectionClosedByProxyServerException : Exception
    {
        public ConnectionClosedByProxyServerException(string message)
            : base(message)
        {
        }
    }

    public class ConnectionClosedByRemoteEndException : Exception
    {
        public ConnectionClosedByRemoteEndException(string message)
            : base(message)
        {
        }
    }

    public class ConnectionClosedByServerException : Exception
    {
        public ConnectionClosedByServerException(string message)
            : base(message)
        {
        }
    }

    public class ConnectionTimeoutException : Exception
    {
        public ConnectionTimeoutException(string message)
            : base(message)
        {
        }
    }

    public class FileInUseOnServerException : Exception
    {
        public FileInUseOnServerException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// The FTP tests expect this when the size of a remote file that does not exist is asked for.
    /// </summary>
    public class FileOrFolderUnavailableException : Exception
    {
        public FileOrFolderUnavailableException(string message)
            : base(message)
        {
        }
    }

    public class FolderPermissionsDeniedException : Exception
    {
    }

    /// <summary>
    /// The FTP tests expect this type for a connection failure outside the recognised cases, such
    /// as a closed port, as long as the internet check succeeds.
    /// </summary>
    public class FtpException : Exception
    {
        public FtpException(string message)
            : base(message)
        {
        }
    }

    public class HostFailedToRespondException : Exception
    {
        public HostFailedToRespondException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// The FTP tests expect this when the host name cannot be resolved, for example a name under
    /// the reserved .invalid domain.
    /// </summary>
    public class HostNameResolutionFailedException : Exception
    {
    }

    public class IncorrectPrivateKeyDetailsException : Exception
    {
        public IncorrectPrivateKeyDetailsException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// The FTP tests expect this instead of FtpException for the same closed-port failure when the
    /// internet check address does not answer either.
    /// </summary>
    public class InternetNotAvailableException : Exception
    {
    }

    public class MaxConnectionLimitReachedException : Exception
    {
        public MaxConnectionLimitReachedException(string message)
            : base(message)
        {
        }
    }

    public class MultiFileOperationsNotAllowedException : Exception
    {
        public MultiFileOperationsNotAllowedException(string message)
            : base(message)
        {
        }
    }

    public class NetworkNotAvailableException : Exception
    {
    }

    public class NetworkSessionExpiredException : Exception
    {
        public NetworkSessionExpiredException(string message)
            : base(message)
        {
        }
    }

    public class OpenDataConnectionFailedException : Exception
    {
        public OpenDataConnectionFailedException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// The FTP tests expect this from an upload that is stopped by AbortTransfer called from
    /// another thread.
    /// </summary>
    public class OperationAbortedException : Exception
    {
        public OperationAbortedException(string message)
            : base(message)
        {
        }
    }

    public class PasswordAndPrivateKeyRequiredException : Exception
    {
        public PasswordAndPrivateKeyRequiredException(string message)
            : base(message)
        {
        }
    }

    public class PrivateKeyNotAccessibleException : Exception
    {
    }

    public class PrivateKeyNotFoundException : Exception
    {
    }

    public class ProxyConnectionTimeoutException : Exception
    {
    }

    public class SSLCertificateRejectedException : Exception
    {
        public SSLCertificateRejectedException(string message)
            : base(message)
        {
        }
    }

    public class ServerFingerprintRejectedException : Exception
    {
        public ServerFingerprintRejectedException(string message)
            : base(message)
        {
        }
    }

    public class ServerProtocolViolationException : Exception
    {
        public ServerProtocolViolationException(string message)
            : base(message)
        {
        }
    }

    public class SetUnixFilePermissionsFailedException : Exception
    {
    }

    public class SftpException : Exception
    {
        public SftpException(string message)
            : base(message)
        {
        }
    }

    public class SftpProtocolNotSupportedException : Exception
    {
        public SftpProtocolNotSupportedException(string message)
            : base(message)
        {
        }
    }

    public class TlsException : Exception
    {
        public TlsException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// The FTP tests expect this when the server rejects the password at login.
    /// </summary>
    public class WrongFtpCredentialsException : Exception
    {
    }

    public class WrongProxyCredentialsException : Exception
    {
    }

    public class WrongProxyIpException : Exception
    {
    }

    public class WrongProxySettingsException : Exception
    {
    }
}
