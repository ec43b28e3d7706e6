/*
 * Contract shared by the FTP, FTPS and SFTP components for working with a remote server. It covers
 * opening and closing the connection, transferring files with resume offsets and progress events,
 * listing and changing directories, and creating, renaming, moving, deleting and time-stamping
 * remote items. CommandSent and ResponseReceived expose the raw protocol traffic. The interface
 * extends IDisposable, so an instance is disposed once it is no longer needed.
 */
namespace FtpTransferCore.FtpComponentContract
{
    using System;
    using System.Collections.ObjectModel;
    using FtpTransferCore.ClientSettings;
    using FtpTransferCore.FtpComponentContract.Enums;
    using FtpTransferCore.FtpComponentContract.EventArgs;
    using ObraNor.IO.FileSystemUtilities;

    public interface IFtpComponent : IDisposable
    {
        event EventHandler<TransferProgressChangedEventArgs> TransferProgressChanged;

        event EventHandler<TransferProgressChangedEventArgs> MobileProgressChanged;

        event EventHandler<CommandSentEventArgs> CommandSent;

        event EventHandler<ResponseReadEventArgs> ResponseReceived;

        bool IsBusy { get; }

        string RootDirectory { get; }

        ServerOsName ServerOsName { get; }

        int TimeOut { get; set; }

        IFtpConnectionSettings FtpConnectionSettings { get; }

        /// <summary>
        /// Has only a setter, so a caller can supply the per-file mode chooser but cannot read it
        /// back through this contract.
        /// </summary>
        ITransferModeSettings TransferModeSettings { set; }

        void OpenConnection();

        bool IsConnectionOpen();

        void CloseConnection();

        void CheckProxySettings(IFtpConnectionSettings settings);

        void UpdateFtpConnectionSettings(IFtpConnectionSettings settings);

        void SetFtpMode(FtpMode ftpMode);

        bool IsToUsePassiveMode();

        bool IsFtpReady();

        void KeepAlive();

        void UploadFile(string localPath, string remotePath);

        void ResumeFileUpload(string localPath, string remotePath, long resumeOffset);

        void UploadMobileFile(string localPath, string remotePath);

        void ResumeMobileFileUpload(string localPath, string remotePath, long resumeOffset);

        void DownloadFile(string remotePath, string localPath);

        void ResumeFileDownload(string remotePath, string localPath, long resumeOffset);

        void AbortTransfer();

        void CopyToAnotherServer(IFtpComponent destFtpComponent, string srcFileFullPath, string destFileFullPath);

        Collection<IFileSystemItem> GetDirectoryListing(string path);

        string GetCurrentDirectory();

        void ChangeWorkingDirectory(string path);

        bool IsFileExists(string path);

        bool IsDirectoryExists(string path);

        long GetFileSize(string path);

        DateTime GetFileLastModifiedDateTime(string path);

        /// <summary>
        /// Unlike the file variant, this takes the parent path and the directory name separately
        /// and returns a nullable value, so callers must handle null.
        /// </summary>
        DateTime? GetDirLastModifiedDateTime(string dirPath, string dirName);

        void SetFileLastModifiedDateTime(string remotePath, DateTime? newDateTime);

        void SetUnixFilePermissions(IFileSystemItem item, UnixFilePermissions permissions);

        void CreateDirectory(string path);

        void Rename(string fromPath, string toPath);

        void Move(string fromPath, string toPath);

        void DeleteFile(string path);

        void DeleteDirectory(string path);

        void DeleteDirectoryRecursively(string path);

        bool IsCrcChecksumSupported();

        string GetRemoteCrcChecksum(string filePath);

        string GetLocalCrcChecksum(string filePath);

        bool IsAppendSupported();
    }
}
