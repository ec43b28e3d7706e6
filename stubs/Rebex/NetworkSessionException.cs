// Stand-in for Rebex's libraries (they need a paid licence): the exceptions that RebexFtpComponent reads,
// written from its callers.
namespace Rebex
{
    public class ConnectionState
    {
        public ConnectionState(bool connected)
        {
            Connected = connected;
        }

        public bool Connected { get; private set; }
    }
}

namespace Rebex.Net
{
    using System;

    public enum NetworkSessionExceptionStatus
    {
        UnclassifiableError,
        ConnectFailure,
        NameResolutionFailure,
        ProtocolError,
        ServerProtocolViolation,
        Timeout,
        ConnectionTimeout,
        ConnectionClosed,
        OperationAborted,
        AnotherOperationPending
    }

    /// <summary>
    /// Only four members are named here, while Rebex's FtpExceptionStatus names the other
    /// NetworkSessionExceptionStatus values as well; in this stub a status such as ConnectFailure
    /// still comes through the cast in Status as the number 1, but it matches no named member.
    /// </summary>
    public enum FtpExceptionStatus
    {
        UnclassifiableError = NetworkSessionExceptionStatus.UnclassifiableError,
        Timeout = NetworkSessionExceptionStatus.Timeout,
        ConnectionTimeout = NetworkSessionExceptionStatus.ConnectionTimeout,
        AnotherOperationPending = NetworkSessionExceptionStatus.AnotherOperationPending
    }

    public enum SftpExceptionStatus
    {
        UnclassifiableError = NetworkSessionExceptionStatus.UnclassifiableError,
        Timeout = NetworkSessionExceptionStatus.Timeout
    }

    public enum SftpErrorCode
    {
        Ok,
        Eof,
        NoSuchFile,
        PermissionDenied,
        Failure
    }

    public class NetworkSessionException : Exception
    {
        public NetworkSessionException(string message, NetworkSessionExceptionStatus status, Exception innerException = null)
            : base(message, innerException)
        {
            Status = status;
        }

        public NetworkSessionExceptionStatus Status { get; private set; }
    }

    public class FtpException : NetworkSessionException
    {
        public FtpException(string message, NetworkSessionExceptionStatus status, FtpResponse response = null, Exception innerException = null)
            : base(message, status, innerException)
        {
            Response = response;
        }

        public new FtpExceptionStatus Status
        {
            get { return (FtpExceptionStatus)base.Status; }
        }

        public FtpResponse Response { get; private set; }
    }

    public class SftpException : NetworkSessionException
    {
        public SftpException(string message, NetworkSessionExceptionStatus status, SftpErrorCode code = SftpErrorCode.Failure, Exception innerException = null)
            : base(message, status, innerException)
        {
            Code = code;
        }

        public new SftpExceptionStatus Status
        {
            get { return (SftpExceptionStatus)base.Status; }
        }

        public SftpErrorCode Code { get; private set; }
    }

    public class TlsException : Exception
    {
        public TlsException(string message, Exception innerException = null)
            : base(message, innerException)
        {
        }
    }

    public enum ProxySocketExceptionStatus
    {
        UnclassifiableError,
        ConnectFailure,
        ProtocolError,
        Timeout
    }

    public class ProxySocketException : Exception
    {
        public ProxySocketException(string message, ProxySocketExceptionStatus status, Exception innerException = null)
            : base(message, innerException)
        {
            Status = status;
        }

        public ProxySocketExceptionStatus Status { get; private set; }
    }

    public class FtpResponse
    {
        public FtpResponse(int code, string description)
        {
            Code = code;
            Description = description;
        }

        public int Code { get; private set; }

        public string Description { get; private set; }

        public override string ToString()
        {
            return Code + " " + Description;
        }
    }
}
