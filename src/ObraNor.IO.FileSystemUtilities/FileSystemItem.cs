/*
 * Record of one file or directory entry. Its name, path, size, optional times and Unix permissions
 * are set once in the constructor and cannot change afterwards. The IsFtpItem flag, the symlink
 * flag and the symlink target stay settable, so whoever builds the item can mark its origin and
 * link details later.
 */
namespace ObraNor.IO.FileSystemUtilities
{
    using System;

    public class FileSystemItem : IFileSystemItem
    {
        public FileSystemItem(string name, string fullPath, bool isDirectory, long size, DateTime? modifiedTime,
            DateTime? creationTime, DateTime? lastAccessTime, UnixFilePermissions permissions)
        {
            Name = name;
            FullPath = fullPath;
            IsDirectory = isDirectory;
            Size = size;
            ModifiedTime = modifiedTime;
            CreationTime = creationTime;
            LastAccessTime = lastAccessTime;
            Permissions = permissions;
        }

        public string Name { get; private set; }

        public string FullPath { get; private set; }

        public bool IsDirectory { get; private set; }

        public long Size { get; private set; }

        /// <summary>
        /// The three times are nullable, so an entry can be built without knowing them; callers
        /// must check for null before using them.
        /// </summary>
        public DateTime? ModifiedTime { get; private set; }

        public DateTime? CreationTime { get; private set; }

        public DateTime? LastAccessTime { get; private set; }

        public UnixFilePermissions Permissions { get; private set; }

        public bool IsFtpItem { get; set; }

        public bool IsSymlink { get; set; }

        public string SymlinkPath { get; set; }
    }
}
