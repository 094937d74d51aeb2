/*
 * Stand-in for Windows.Storage.Streams.IBuffer, and for the byte-array extensions of
 * System.Runtime.InteropServices.WindowsRuntime (AsBuffer, ToArray). A buffer holds its bytes in
 * memory, the first Length of them filled.
 */
namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
    }

    internal sealed class Buffer(byte[] bytes, uint length) : IBuffer
    {
        public byte[] Bytes { get; } = bytes;

        public uint Capacity => (uint)Bytes.Length;

        public uint Length { get; set; } = length;
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    using global::Windows.Storage.Streams;

    public static class WindowsRuntimeBufferExtensions
    {
        /// <summary>A buffer over the array itself, as the real extension gives: writes to it land in the array.</summary>
        public static IBuffer AsBuffer(this byte[] source) => new global::Windows.Storage.Streams.Buffer(source, (uint)source.Length);

        public static byte[] ToArray(this IBuffer source)
        {
            var buffer = (global::Windows.Storage.Streams.Buffer)source;
            return buffer.Bytes.AsSpan(0, (int)buffer.Length).ToArray();
        }
    }
}
