// Stand-in for Rebex's libraries (they need a paid licence): the listing items that RebexFtpComponent reads.
namespace Rebex.IO
{
    using System;
    using System.Collections.Generic;

    public enum TraversalMode
    {
        NonRecursive,
        Recursive
    }

    public class FileSystemItem
    {
        public string Name { get; set; }

        public bool IsDirectory { get; set; }

        public bool IsFile
        {
            get { return !IsDirectory && !IsLink; }
        }

        public bool IsLink { get; set; }

        public long Length { get; set; }

        public DateTime? Modified { get; set; }

        public DateTime? CreationTime { get; set; }

        public DateTime? LastAccessTime { get; set; }
    }

    public class FileSystemItemCollection : List<FileSystemItem>
    {
    }
}
