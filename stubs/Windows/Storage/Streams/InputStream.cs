/*
 * Stand-in for Windows.Storage.Streams.IInputStream and InputStreamOptions: a stream read into a
 * buffer (Buffer.cs), as the speech synthesis stream is read.
 */
using Windows.Foundation;

namespace Windows.Storage.Streams;

public enum InputStreamOptions
{
    None,
}

public interface IInputStream
{
    /// <summary>Reads up to count bytes into buffer; the buffer's Length is set to the bytes read.</summary>
    IAsyncOperation<IBuffer> ReadAsync(IBuffer buffer, uint count, InputStreamOptions options);
}
