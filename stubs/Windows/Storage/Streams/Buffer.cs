/*
 * Stand-in for Windows.Storage.Streams.IBuffer and Buffer, and for the byte-array extensions of
 * System.Runtime.InteropServices.WindowsRuntime (AsBuffer, ToArray). A buffer holds its bytes in
 * memory.
 */
namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
        uint Capacity { get; }
        uint Length { get; set; }
    }

    public sealed class Buffer : IBuffer
    {
        internal byte[] Bytes;
        private uint length;

        public Buffer(uint capacity) => Bytes = new byte[capacity];

        internal Buffer(byte[] bytes, uint length)
        {
            Bytes = bytes;
            this.length = length;
        }

        public uint Capacity => (uint)Bytes.Length;

        public uint Length
        {
            get => length;
            set => length = value <= Capacity ? value : throw new ArgumentOutOfRangeException(nameof(value));
        }
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    using global::Windows.Storage.Streams;

    public static class WindowsRuntimeBufferExtensions
    {
        /// <summary>A buffer over the array itself, as the real extension gives: writes to it land in the array.</summary>
        public static IBuffer AsBuffer(this byte[] source) => new global::Windows.Storage.Streams.Buffer(source, (uint)source.Length);

        public static byte[] ToArray(this IBuffer source) => ((global::Windows.Storage.Streams.Buffer)source).Bytes.AsSpan(0, (int)source.Length).ToArray();
    }
}
