/*
 * Stand-in for Windows.Storage.Streams.InputStreamOptions: how a stream is read into a buffer
 * (Buffer.cs), as the speech synthesis stream is read.
 */
namespace Windows.Storage.Streams;

public enum InputStreamOptions
{
    None,
}
