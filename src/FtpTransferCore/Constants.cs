/*
 * Shared constants for a fixed set of server ports, the anonymous login name and the two path
 * separators, plus an enumeration of error kinds.
 */
namespace FtpTransferCore
{
    using System.Collections.Generic;

    public static class Constants
    {
        /// <summary>
        /// The list is an array exposed as IList, so items can be replaced, but Add and Remove
        /// throw NotSupportedException.
        /// </summary>
        public static readonly IList<int> RemotePcServerPorts = new[] { 22101, 22102, 22103, 22104, 22105 };

        public const string AnonymousUserName = "anonymous";

        public const char WindowsFileSystemPathSeparator = '\\';

        public const char UnixFileSystemPathSeparator = '/';
    }

    public enum ErrorType
    {
        None,
        InvalidCredentials,
        ServerNotAvailable,
        MaxConnectionReached,
        Random_Error
    }
}
