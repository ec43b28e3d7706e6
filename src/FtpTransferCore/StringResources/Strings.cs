/*
 * Holds a fixed display label for the local disk.
 */
namespace FtpTransferCore.StringResources
{
    public static class Strings
    {
        public const string LocalDisk = "Local Disk";
    }
}
