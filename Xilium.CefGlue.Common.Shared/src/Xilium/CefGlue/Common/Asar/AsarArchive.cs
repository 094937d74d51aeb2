/*
 * Reads the asar format: a pickled header size, a pickled JSON header naming every file's size and
 * offset (directories nest under "files"), then the file bodies. Entries marked "unpacked" live
 * beside the archive in <archive>.unpacked/.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace Xilium.CefGlue.Common.Asar;

/// <summary>
/// One file of an archive; Filename is its path inside the archive with '/' between folders.
/// </summary>
public sealed record AsarFileEntry(string Filename, long Offset, long Size, bool Unpacked);

/// <summary>
/// The parsed header of an archive.
/// </summary>
public sealed class AsarHeader
{
    readonly List<AsarFileEntry> _files;

    internal AsarHeader(List<AsarFileEntry> files) => _files = files;

    /// Every file of the archive, folders walked depth-first; a fresh list on each call.
    public List<AsarFileEntry> ListAllFiles() => new(_files);
}

/// <summary>
/// An archive held in memory. A header that cannot be read, or an entry pointing past the end,
/// throws InvalidDataException naming the EAsarException kind.
/// </summary>
public sealed class AsarArchive
{
    readonly string _path;
    readonly byte[] _bytes;
    readonly long _bodyOffset;
    readonly Dictionary<string, AsarFileEntry> _byName = new(StringComparer.Ordinal);

    public AsarArchive(string path, byte[] bytes)
    {
        _path  = path;
        _bytes = bytes;
        // [4][header pickle size][payload size][json length][json, padded to 4][bodies]
        if (bytes.Length < 16 || BinaryPrimitives.ReadUInt32LittleEndian(bytes) != 4)
            throw Invalid(EAsarException.ASAR_INVALID_DESCRIPTOR);
        long headerSize = BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(4));
        long jsonLength = BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(12));
        if (headerSize < 8 || 8 + headerSize > bytes.Length || jsonLength > headerSize - 8)
            throw Invalid(EAsarException.ASAR_INVALID_DESCRIPTOR);
        _bodyOffset = 8 + headerSize;

        var files = new List<AsarFileEntry>();
        try
        {
            using var doc = JsonDocument.Parse(bytes.AsMemory(16, (int)jsonLength));
            Walk(doc.RootElement.GetProperty("files"), "", files);
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException or FormatException)
        {
            throw Invalid(EAsarException.ASAR_INVALID_DESCRIPTOR);
        }
        foreach (var file in files)
            _byName[file.Filename] = file;
        Header = new AsarHeader(files);
    }

    public AsarHeader Header { get; }

    /// The bytes of one file, or null when the archive has no such file.
    public byte[] ReadFile(string filename)
    {
        if (!_byName.TryGetValue(filename.TrimStart('/'), out var entry))
            return null;
        if (entry.Unpacked)
        {
            var unpacked = Path.Combine(_path + ".unpacked", entry.Filename);
            return File.Exists(unpacked) ? File.ReadAllBytes(unpacked) : null;
        }
        return _bytes.AsSpan((int)(_bodyOffset + entry.Offset), (int)entry.Size).ToArray();
    }

    void Walk(JsonElement folder, string prefix, List<AsarFileEntry> files)
    {
        foreach (var node in folder.EnumerateObject())
        {
            var name = prefix + node.Name;
            if (node.Value.TryGetProperty("files", out var children))
            {
                Walk(children, name + "/", files);
                continue;
            }
            // Symbolic links carry no body.
            if (node.Value.TryGetProperty("link", out _))
                continue;
            var size     = node.Value.GetProperty("size").GetInt64();
            var unpacked = node.Value.TryGetProperty("unpacked", out var u) && u.ValueKind == JsonValueKind.True;
            long offset  = 0;
            if (!unpacked)
            {
                var o = node.Value.GetProperty("offset");
                offset = o.ValueKind == JsonValueKind.String
                    ? long.Parse(o.GetString(), System.Globalization.CultureInfo.InvariantCulture)
                    : o.GetInt64();
                if (size < 0 || offset < 0 || _bodyOffset + offset + size > _bytes.Length)
                    throw Invalid(EAsarException.ASAR_INVALID_FILE_SIZE);
            }
            files.Add(new AsarFileEntry(name, offset, size, unpacked));
        }
    }

    static InvalidDataException Invalid(EAsarException kind) => new(kind.ToString());
}
