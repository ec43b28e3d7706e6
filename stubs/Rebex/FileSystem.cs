// Stand-in for Rebex's libraries (they need a paid licence): the virtual file system types that
// CustomFileSystemProvider and RemotePcServer build on, written from their callers.
namespace Rebex.IO.FileSystem
{
    using System;
    using System.Collections.Generic;
    using System.IO;

    [Flags]
    public enum NodeType
    {
        File = 1,
        Directory = 2,
        All = File | Directory
    }

    public enum NodeContentAccess
    {
        Read,
        Write,
        ReadWrite
    }

    public class FileSystemProviderSettings
    {
    }

    public class NodePath
    {
        public NodePath(string stringPath)
        {
            StringPath = stringPath;
        }

        public string StringPath { get; private set; }

        public NodePath ParentPath
        {
            get { return new NodePath(StringPath.Substring(0, StringPath.LastIndexOf('/'))); }
        }

        public NodePath AddPathPart(string name)
        {
            return new NodePath(StringPath.TrimEnd('/') + "/" + name);
        }
    }

    public class NodeTimeInfo
    {
        public NodeTimeInfo(DateTime creationTime, DateTime lastAccessTime, DateTime lastWriteTime)
        {
            CreationTime = creationTime;
            LastAccessTime = lastAccessTime;
            LastWriteTime = lastWriteTime;
        }

        public DateTime CreationTime { get; private set; }

        public DateTime LastAccessTime { get; private set; }

        public DateTime LastWriteTime { get; private set; }
    }

    public class NodeAttributes
    {
        public NodeAttributes(FileAttributes fileAttributes)
        {
            FileAttributes = fileAttributes;
        }

        public FileAttributes FileAttributes { get; private set; }
    }

    public abstract class NodeBase
    {
        protected NodeBase(string name, DirectoryNode parent, NodeTimeInfo timeInfo, NodeAttributes attributes)
        {
            Name = name;
            Parent = parent;
            TimeInfo = timeInfo;
            Attributes = attributes;
            Path = parent == null ? new NodePath("/") : parent.Path.AddPathPart(name);
        }

        public string Name { get; private set; }

        public DirectoryNode Parent { get; private set; }

        public NodePath Path { get; private set; }

        public NodeTimeInfo TimeInfo { get; private set; }

        public NodeAttributes Attributes { get; private set; }

        public bool IsDirectory
        {
            get { return this is DirectoryNode; }
        }

        public bool IsFile
        {
            get { return this is FileNode; }
        }
    }

    public class DirectoryNode : NodeBase
    {
        public DirectoryNode(string name, DirectoryNode parent, NodeTimeInfo timeInfo = null, NodeAttributes attributes = null)
            : base(name, parent, timeInfo, attributes)
        {
        }
    }

    public class FileNode : NodeBase
    {
        public FileNode(string name, DirectoryNode parent, NodeTimeInfo timeInfo = null, NodeAttributes attributes = null)
            : base(name, parent, timeInfo, attributes)
        {
        }
    }

    public class NodeContentParameters
    {
        public NodeContentParameters(NodeContentAccess accessType)
        {
            AccessType = accessType;
        }

        public NodeContentAccess AccessType { get; private set; }
    }

    public class NodeContent
    {
        private NodeContent(Stream stream, bool isReadOnly)
        {
            Stream = stream;
            IsReadOnly = isReadOnly;
        }

        public Stream Stream { get; private set; }

        public bool IsReadOnly { get; private set; }

        public static NodeContent CreateReadOnlyContent(Stream stream)
        {
            return new NodeContent(stream, true);
        }

        public static NodeContent CreateImmediateWriteContent(Stream stream)
        {
            return new NodeContent(stream, false);
        }
    }

    public abstract class FileSystemProvider
    {
    }

    public class MountCapableFileSystemProvider : FileSystemProvider
    {
        private readonly Dictionary<string, FileSystemProvider> _mounts = new Dictionary<string, FileSystemProvider>();

        public IDictionary<string, FileSystemProvider> Mounts
        {
            get { return _mounts; }
        }

        public void Mount(string name, FileSystemProvider provider)
        {
            _mounts.Add(name, provider);
        }
    }

    public abstract class ReadWriteFileSystemProvider : FileSystemProvider
    {
        protected ReadWriteFileSystemProvider(FileSystemProviderSettings settings)
        {
            Settings = settings;
        }

        public FileSystemProviderSettings Settings { get; private set; }

        /// <summary>
        /// Nothing in this stub calls these members; in Rebex the file server calls them on the
        /// provider to answer client requests.
        /// </summary>
        protected abstract NodeTimeInfo GetTimeInfo(NodeBase node);

        protected abstract NodeBase GetChild(string name, DirectoryNode parent);

        protected abstract IEnumerable<NodeBase> GetChildren(DirectoryNode parent, NodeType nodeType);

        protected abstract bool Exists(NodePath path, NodeType nodeType);

        protected abstract long GetLength(NodeBase node);

        protected abstract NodeContent GetContent(NodeBase node, NodeContentParameters contentRequest);

        protected abstract DirectoryNode CreateDirectory(DirectoryNode parent, DirectoryNode child);

        protected abstract FileNode CreateFile(DirectoryNode parent, FileNode child);

        protected abstract NodeBase Delete(NodeBase node);

        protected abstract NodeBase Rename(NodeBase node, string newName);

        protected abstract NodeBase SaveContent(NodeBase node, NodeContent content);

        protected abstract NodeBase SetAttributes(NodeBase node, NodeAttributes attributes);

        protected abstract NodeBase SetTimeInfo(NodeBase node, NodeTimeInfo newTimeInfo);
    }
}
