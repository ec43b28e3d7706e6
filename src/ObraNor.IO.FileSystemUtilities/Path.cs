/*
 * Joins and splits paths that may use either slash or backslash, and always joins with a forward
 * slash.
 */
namespace ObraNor.IO.FileSystemUtilities
{
    public static class Path
    {
        private static readonly char[] _separators = { '/', '\\' };

        public static string Combine(string path1, string path2)
        {
            // All trailing separators of path1 and leading separators of path2 are dropped before
            // exactly one "/" is inserted. For example, Combine("/pub/", "\\f.txt") gives
            // "/pub/f.txt". A null argument throws.
            return path1.TrimEnd(_separators) + "/" + path2.TrimStart(_separators);
        }

        public static string GetFileName(string path)
        {
            // With no separator, LastIndexOfAny returns -1, so the whole path comes back. A path
            // that ends in a separator returns an empty name.
            return path.Substring(path.LastIndexOfAny(_separators) + 1);
        }
    }
}
