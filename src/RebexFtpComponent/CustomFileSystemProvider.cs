/*
 * Exposes a local directory tree to the Rebex file system layer by mapping each node path onto a
 * disk path under a fixed base directory. Each override first turns the node's path into a local
 * path through GetFullPath, then calls the matching File or Directory API. Nodes built here carry
 * no time or attribute data, except where SetAttributes or SetTimeInfo pass new values along.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Rebex.IO.FileSystem;

namespace RebexFtpComponent
{
	public class CustomFileSystemProvider : ReadWriteFileSystemProvider
	{
		private readonly string _basePath;

		public CustomFileSystemProvider(string path, FileSystemProviderSettings settings = null)
			: base(settings)
		{
			// Trailing separators are trimmed so that joining with a node path string does not
			// double them, e.g. "C:\data\" becomes "C:\data"; a null path throws here.
			_basePath = path.TrimEnd(Path.DirectorySeparatorChar);
		}

		protected override NodeTimeInfo GetTimeInfo(NodeBase node)
		{
			var fullPath = GetFullPath(node.Path);
			var creationTime = File.GetCreationTime(fullPath);
			var accessTime = File.GetLastAccessTime(fullPath);
			var writeTime = File.GetLastWriteTime(fullPath);
			return new NodeTimeInfo(creationTime, accessTime, writeTime);
		}

		private string GetFullPath(NodePath path)
		{
			// Plain concatenation, then '/' becomes the platform separator: a path string
			// "/docs/a.txt" under base "C:\data" gives "C:\data\docs\a.txt" on Windows.
			var fullPath = _basePath + path.StringPath;
			fullPath = fullPath.Replace('/', Path.DirectorySeparatorChar);
			return fullPath;
		}

		protected override NodeBase GetChild(string name, DirectoryNode parent)
		{
			var localPath = GetFullPath(parent.Path.AddPathPart(name));
			// Files are checked before directories; null is returned when neither exists on disk.
			if (File.Exists(localPath))
			{
				return new FileNode(name, parent, null, null);
			}
			else if (Directory.Exists(localPath))
			{
				return new DirectoryNode(name, parent, null, null);
			}
			return null;
		}

		protected override IEnumerable<NodeBase> GetChildren(DirectoryNode parent, NodeType nodeType)
		{
			var localPath = GetFullPath(parent.Path);
			
			var results = Enumerable.Empty<NodeBase>();

			// The flags are tested separately, so a request for both kinds returns directories and
			// files together.
			if (nodeType.HasFlag(NodeType.Directory))
			{
				results = results.Union(Directory.EnumerateDirectories(localPath).Select((dirPath) => new DirectoryNode(GetNodeName(dirPath), parent, null, null)));
			}

			if (nodeType.HasFlag(NodeType.File))
			{
				results = results.Union(Directory.GetFiles(localPath).Select((filePath) => new FileNode(GetNodeName(filePath), parent, null, null)));
			}

			return results;
		}

		private static string GetNodeName(string path)
		{
			return Path.GetFileName(path);
		}

		protected override bool Exists(NodePath path, NodeType nodeType)
		{
			var localPath = GetFullPath(path);

			switch (nodeType)
			{
				// Only the exact File or Directory value matches; any combined or other value
				// reports false.
				case NodeType.File:
					return File.Exists(localPath);
				case NodeType.Directory:
					return Directory.Exists(localPath);
				default:
					return false;
			}
		}

		protected override long GetLength(NodeBase node)
		{
			var localPath = GetFullPath(node.Path);
			var info = new FileInfo(localPath);
			return info.Length;
		}

		protected override NodeContent GetContent(NodeBase node, NodeContentParameters contentRequest)
		{
			var localPath = GetFullPath(node.Path);
			FileStream stream;

			if (contentRequest.AccessType == NodeContentAccess.Read)
			{
				stream = File.OpenRead(localPath);
				return NodeContent.CreateReadOnlyContent(stream);
			}

			// Write maps to write-only access, and any other non-read mode opens for read and
			// write; FileMode.Open throws if the file does not exist.
			var fileAccess = (contentRequest.AccessType == NodeContentAccess.Write) ? FileAccess.Write : FileAccess.ReadWrite;
			stream = File.Open(localPath, FileMode.Open, fileAccess);
			return NodeContent.CreateImmediateWriteContent(stream);
		}

		protected override DirectoryNode CreateDirectory(DirectoryNode parent, DirectoryNode child)
		{
			var localPath = GetFullPath(child.Path);
			Directory.CreateDirectory(localPath);
			return child;
		}

		protected override FileNode CreateFile(DirectoryNode parent, FileNode child)
		{
			var localPath = GetFullPath(child.Path);
			// File.Create truncates an existing file to zero length, and the stream is closed at
			// once so the handle is released for later opens.
			File.Create(localPath).Close();
			return child;
		}

		protected override NodeBase Delete(NodeBase node)
		{
			var localPath = GetFullPath(node.Path);

			if (node.IsDirectory)
			{
				// The non-recursive overload throws when the directory still has entries.
				Directory.Delete(localPath);
			}
			else
			{
				File.Delete(localPath);
			}

			return node;
		}

		protected override NodeBase Rename(NodeBase node, string newName)
		{
			var localPath = GetFullPath(node.Path);
			// The target stays in the same parent directory, only the last path part changes.
			var newPath = GetFullPath(node.Path.ParentPath.AddPathPart(newName));

			if (node.IsDirectory)
			{
				Directory.Move(localPath, newPath);
				return new DirectoryNode(newName, node.Parent, null, null);
			}

			File.Move(localPath, newPath);
			return new FileNode(newName, node.Parent, null, null);
		}

		protected override NodeBase SaveContent(NodeBase node, NodeContent content)
		{
			// Returns the node unchanged without touching the disk.
			return node;
		}

		protected override NodeBase SetAttributes(NodeBase node, NodeAttributes attributes)
		{
			var localPath = GetFullPath(node.Path);

			if (node.IsFile)
			{
				File.SetAttributes(localPath, attributes.FileAttributes);
				return new FileNode(node.Name, node.Parent, node.TimeInfo, attributes);
			}

			// Directories are returned as they are, with no attributes applied.
			return node;
		}

		protected override NodeBase SetTimeInfo(NodeBase node, NodeTimeInfo newTimeInfo)
		{
			var localPath = GetFullPath(node.Path);
			var result = node;

			if (node.IsFile)
			{
				// The given times are written as UTC values.
				File.SetCreationTimeUtc(localPath, newTimeInfo.CreationTime);
				File.SetLastAccessTimeUtc(localPath, newTimeInfo.LastAccessTime);
				File.SetLastWriteTimeUtc(localPath, newTimeInfo.LastWriteTime);
				result = new FileNode(node.Name, node.Parent, newTimeInfo, node.Attributes);
			}

			if (node.IsDirectory)
			{
				Directory.SetCreationTimeUtc(localPath, newTimeInfo.CreationTime);
				Directory.SetLastAccessTimeUtc(localPath, newTimeInfo.LastAccessTime);
				Directory.SetLastWriteTimeUtc(localPath, newTimeInfo.LastWriteTime);
				result = new DirectoryNode(node.Name, node.Parent, newTimeInfo, node.Attributes);
			}

			return result;
		}
	}
}
