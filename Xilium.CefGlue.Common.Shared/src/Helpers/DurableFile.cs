using System.IO;
using System.Text;

namespace Xilium.CefGlue.Common.Shared.Helpers
{
    /// <summary>
    /// File writes that never leave a half-written file behind: the content goes to a temporary
    /// file beside the target, is flushed to disk, and then replaces the target in one rename.
    /// A crash or power loss leaves either the old file or the new one.
    /// </summary>
    public static class DurableFile
    {
        public static void WriteAllText(string path, string contents) =>
            WriteAllBytes(path, new UTF8Encoding(false).GetBytes(contents));

        public static void WriteAllBytes(string path, byte[] bytes) =>
            WriteThroughTemp(path, stream => stream.Write(bytes, 0, bytes.Length));

        /// <summary>Copies <paramref name="source"/> over <paramref name="destination"/> the same way.</summary>
        public static void Copy(string source, string destination)
        {
            using var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            WriteThroughTemp(destination, input.CopyTo);
        }

        /// <summary>Renames a file, replacing an existing destination.</summary>
        public static void Move(string source, string destination) =>
            File.Move(source, destination, overwrite: true);

        /// <summary>
        /// A fresh name beside <paramref name="path"/>, on the same volume so the final rename is
        /// atomic; nothing exists there yet.
        /// </summary>
        public static string TempPathFor(string path) =>
            path + "." + Guid.NewGuid().ToString("N") + ".tmp";

        /// <summary>Puts a finished temporary file in place of <paramref name="destination"/>.</summary>
        public static void Replace(string tempPath, string destination) =>
            File.Move(tempPath, destination, overwrite: true);

        private static void WriteThroughTemp(string path, Action<Stream> write)
        {
            var temp = TempPathFor(path);
            try
            {
                using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    write(stream);
                    stream.Flush(flushToDisk: true);
                }
                Replace(temp, path);
            }
            catch
            {
                try { File.Delete(temp); } catch { }
                throw;
            }
        }
    }
}
