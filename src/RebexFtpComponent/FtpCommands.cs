/*
 * Keeps FTP command names as compile-time string constants, visible only within this assembly.
 */
namespace RebexFtpComponent
{
    static class FtpCommands
    {
        public const string Chmod = "CHMOD";
    }
}
