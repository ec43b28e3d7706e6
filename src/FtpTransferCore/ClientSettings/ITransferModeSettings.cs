/*
 * Lets a caller decide, for each file path, whether that file is transferred in binary or ASCII
 * mode.
 */
namespace FtpTransferCore.ClientSettings
{
    public enum TransferModes
    {
        Binary,
        Ascii
    }

    public interface ITransferModeSettings
    {
        TransferModes GetTransferMode(string filePath);
    }
}
