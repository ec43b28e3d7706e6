// Stand-in for Rebex's libraries (they need a paid licence): the copy loop that the Ftp and Sftp
// replacements share for their transfers.
namespace Rebex.Net
{
    using System;
    using System.IO;

    internal static class StreamCopier
    {
        private const int _bufferSize = 32768;

        public static long Copy(Stream source, Stream target, long length, Func<bool> isAbortRequested, Action<long> progress)
        {
            var buffer = new byte[_bufferSize];
            long total = 0;
            while (length < 0 || total < length)
            {
                if (isAbortRequested())
                {
                    throw new OperationCanceledException("The operation was aborted.");
                }

                var count = source.Read(buffer, 0, (int)(length < 0 ? buffer.Length : Math.Min(buffer.Length, length - total)));
                if (count == 0)
                {
                    break;
                }

                target.Write(buffer, 0, count);
                total += count;
                progress(total);
            }

            return total;
        }
    }
}
