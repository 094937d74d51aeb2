/*
 * Stand-in for Windows.Storage.Streams.DataWriter: bytes and strings (UTF-8) gathered in memory
 * and handed over as one buffer.
 */
using System.Text;

namespace Windows.Storage.Streams;

public enum ByteOrder
{
    LittleEndian,
}

public sealed class DataWriter
{
    private readonly MemoryStream bytes = new();

    /// <summary>Kept as set: only bytes and strings are written, which have no byte order.</summary>
    public ByteOrder ByteOrder { get; set; }

    public void WriteBytes(byte[] value) => bytes.Write(value);

    /// <summary>Writes the string as UTF-8 and returns the number of bytes written.</summary>
    public uint WriteString(string value)
    {
        var encoded = Encoding.UTF8.GetBytes(value);
        bytes.Write(encoded);
        return (uint)encoded.Length;
    }

    public IBuffer DetachBuffer()
    {
        var data = bytes.ToArray();
        bytes.SetLength(0);
        return new Buffer(data, (uint)data.Length);
    }
}
