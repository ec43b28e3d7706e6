/*
 * Minimal read-only view of a file or directory entry, which is the item type that directory
 * listings return.
 */
namespace ObraNor.IO.FileSystemUtilities
{
    using System;

    public interface IFileSystemItem
    {
        string Name { get; }

        string FullPath { get; }

        bool IsDirectory { get; }

        long Size { get; }

        DateTime? ModifiedTime { get; }
    }
}
