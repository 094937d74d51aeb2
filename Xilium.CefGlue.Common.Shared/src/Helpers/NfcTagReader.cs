using System.Buffers.Binary;

namespace Xilium.CefGlue.Common.Shared.Helpers;

/// <summary>
/// What one read produced: the UID, and the NDEF message when one was found.
/// </summary>
public sealed record TagRead(string? Uid, byte[]? Ndef);

/// <summary>
/// Reads the UID and the NDEF message of a tag through APDUs carried by
/// <see cref="ICardChannel"/>.
///
/// Storage cards are recognised by the PC/SC part 3 ATR signature [80 4F 0C A0 00 00
/// 03 06 SS NN NN], where NN NN names the card:
///
/// * NTAG and Mifare Ultralight (00 03, 00 3A). The capability container at block 3
///   bounds how far past block 4 the message is fetched.
/// * MIFARE Classic 1K (00 01, 00 26) and 4K (00 02) need Load Key and Authenticate
///   before Read Binary.
///
/// Any other ATR is taken for an ISO-DEP card and read as a Type 4 tag. Every command
/// counts against a fixed budget. Other storage cards yield only their UID.
/// </summary>
public static class NfcTagReader
{
    public const int MaxNdefBytes = 4096;
    public const int MaxTransmits = 200;

    private sealed class TagGoneException : Exception { }

    private sealed class BudgetedChannel(ICardChannel channel)
    {
        private int _left = MaxTransmits;

        public byte[] Send(byte[] apdu)
        {
            // Running out of the command budget is treated like a vanished tag, so Read keeps the
            // UID and drops the message instead of failing.
            if (_left-- <= 0) throw new TagGoneException();
            // A null reply from the channel means the card stopped answering.
            return channel.Transmit(apdu) ?? throw new TagGoneException();
        }

        public byte[]? SendForData(byte[] apdu)
        {
            var response = Send(apdu);
            var n = response.Length;
            // Only a trailing status word of 90 00 counts as success; those two bytes are stripped
            // and any other status gives null.
            return n >= 2 && response[n - 2] == 0x90 && response[n - 1] == 0x00
                ? response.AsSpan(0, n - 2).ToArray()
                : null;
        }

        public byte[]? ReadBinary(int block, int length)
        {
            var data = SendForData([0xFF, 0xB0, 0x00, (byte)block, (byte)length]);
            // A reply shorter than asked for is rejected, so callers can index up to length
            // without checking again.
            return data is not null && data.Length >= length ? data : null;
        }

        public bool LoadKey(byte[] key)
        {
            var apdu = new byte[5 + key.Length];
            new byte[] { 0xFF, 0x82, 0x00, 0x00, (byte)key.Length }.CopyTo(apdu, 0);
            key.CopyTo(apdu, 5);
            return SendForData(apdu) is not null;
        }

        public bool Authenticate(int block) =>
            SendForData([0xFF, 0x86, 0x00, 0x00, 0x05, 0x01, 0x00, (byte)block, 0x60, 0x00]) is not null;
    }

    /// <summary>
    /// Reads the UID, then the NDEF message when the card offers one.
    /// A card that falls silent mid-read keeps whatever UID we already have.
    /// </summary>
    public static TagRead Read(ICardChannel channel, byte[] atr)
    {
        var card = new BudgetedChannel(channel);
        string? uid = null;
        byte[]? ndef = null;
        try
        {
            // The UID is read before the family-specific reads, so a card that stops answering
            // after this still reports its UID.
            uid = PcscTagEvents.UidFromGetDataResponse(card.Send(PcscTagEvents.GetUidApdu), int.MaxValue);
            ndef = FamilyOf(atr) switch
            {
                TagFamily.Type2 => ReadType2(card),
                TagFamily.Classic1K or TagFamily.Classic4K => ReadClassic(card),
                TagFamily.IsoDep => ReadType4(card),
                _ => null,
            };
        }
        catch (TagGoneException) { ndef = null; }
        return new TagRead(uid, ndef);
    }

    public static TagFamily FamilyOf(byte[] atr)
    {
        // Byte 12 (the standard byte) is not checked; only the bytes shown must match.
        if (atr.Length < 15 ||
            atr[4] != 0x80 || atr[5] != 0x4F || atr[7] != 0xA0 || atr[8] != 0x00 ||
            atr[9] != 0x00 || atr[10] != 0x03 || atr[11] != 0x06) {
            return TagFamily.IsoDep;
        }

        // For example, 00 26 gives 0x26 and is read as Classic 1K; any unlisted name yields
        // Unknown and only the UID is read.
        var capacity = (atr[13] << 8) | atr[14];
        return capacity switch { 0x01 or 0x26 => TagFamily.Classic1K, 0x02 => TagFamily.Classic4K, 0x03 or 0x3A => TagFamily.Type2, _ => TagFamily.Unknown };
    }

    // TLVs inside an NDEF area: 00 is skipped, FE terminates, others are T (LL | FF LL LL) V;
    // the NDEF message is the value of tag 03.
    public enum TlvScan { Found, Absent, NeedMore }

    public static TlvScan FindNdefMessage(IReadOnlyList<byte> area, out int offset, out int length)
    {
        offset = 0;
        length = 0;
        for (var i = 0; i < area.Count;) {
            var tag = area[i];
            if (tag == 0x00) {
                i++;
                continue;
            }
            if (tag == 0xFE) {
                return TlvScan.Absent;
            }
            // A tag with no length byte yet may just be cut off at the end of what has been read
            // so far.
            if (i + 1 >= area.Count) {
                return TlvScan.NeedMore;
            }
            int len = area[i + 1];
            var header = 2;
            // Long form FF LL LL, for example FF 01 2C, gives a length of 300 and a four-byte
            // header.
            if (len == 0xFF) {
                if (i + 3 >= area.Count) return TlvScan.NeedMore;
                len = (area[i + 2] << 8) | area[i + 3];
                header = 4;
            }
            if (tag == 0x03) {
                offset = i + header;
                length = len;
                // A value running past the end of the area may still arrive with more blocks.
                return offset + len > area.Count ? TlvScan.NeedMore : TlvScan.Found;
            }
            // This jump can pass the end of the area; the loop then ends with NeedMore.
            i += header + len;
        }
        return TlvScan.NeedMore;
    }

    // Found: the message. Absent: TLV terminator reached, nothing will appear. NeedMore
    // with the area exhausted: absent after all.
    private static byte[]? MessageOrNull(List<byte> area, bool complete, out bool done)
    {
        switch (FindNdefMessage(area, out var offset, out var length)) {
            case TlvScan.Found: done = true; return area.GetRange(offset, length).ToArray();
            case TlvScan.Absent: done = true; return null;
            default: done = complete; return null;
        }
    }

    private static byte[]? ReadType2(BudgetedChannel card)
    {
        // The capability container at block 3 bounds how far the message can reach:
        // E1 <version> <size/8> ...
        var cc = card.ReadBinary(3, 16);
        if (cc is null || cc[0] != 0xE1) return null;
        // For example, a size byte of 0x6D allows 872 bytes. The extra 4 bytes leave room for a
        // long TLV header around a message of MaxNdefBytes.
        var cap = Math.Min(cc[2] * 8, MaxNdefBytes + 4);

        // The 16 bytes read at block 3 cover blocks 3 to 6, so the area starts with the 12 bytes
        // of blocks 4 to 6.
        var area = new List<byte>(cc.Length - 4);
        area.AddRange(new ArraySegment<byte>(cc, 4, cc.Length - 4));
        for (;;) {
            // Bytes past the declared size are dropped so they are never taken as TLVs.
            if (area.Count > cap) {
                area.RemoveRange(cap, area.Count - cap);
            }
            var message = MessageOrNull(area, area.Count >= cap, out var done);
            if (done) return message;
            // Blocks are 4 bytes long. With 12 bytes held, the next read starts at block 7.
            var block = card.ReadBinary(4 + area.Count / 4, 16);
            if (block is null) return null;
            area.AddRange(block);
        }
    }

    public static readonly byte[] MadKey = [0xA0, 0xA1, 0xA2, 0xA3, 0xA4, 0xA5];
    public static readonly byte[] NdefSectorKey = [0xD3, 0xF7, 0xD3, 0xF7, 0xD3, 0xF7];

    private static byte[]? ReadClassic(BudgetedChannel card)
    {
        // The MAD in sector 0 names which sectors carry the NDEF application. Its key A is
        // public (Load Key, authenticate, read), and a tag with no MAD has no NDEF Tag
        // Application either. The NDEF sectors take the public NDEF key.
        if (!card.LoadKey(MadKey) || !card.Authenticate(1)) return null;
        var b1 = card.ReadBinary(1, 16);
        var b2 = card.ReadBinary(2, 16);
        if (b1 is null || b2 is null) return null;

        var mad = new byte[32];
        b1.CopyTo(mad, 0);
        b2.CopyTo(mad, 16);
        var sectors = new List<int>();
        // The MAD has two bytes per sector, so sector i sits at 2*i. The NDEF AID E103 is stored
        // low byte first, 03 E1, and only sectors 1 to 15 are listed.
        for (var i = 1; i <= 15; i++) {
            if (mad[2 * i] == 0x03 && mad[2 * i + 1] == 0xE1) sectors.Add(i);
        }
        if (sectors.Count == 0 || !card.LoadKey(NdefSectorKey)) return null;
        var area = new List<byte>();
        for (var n = 0; n < sectors.Count; n++) {
            // Each sector has four blocks. The last one is the sector trailer and is not read.
            var block0 = sectors[n] * 4;
            if (!card.Authenticate(block0)) return null;
            for (var b = block0; b < block0 + 3; b++) {
                var raw = card.ReadBinary(b, 16);
                if (raw is null) return null;
                area.AddRange(raw);
            }
            // On the last sector or past the cap the message is whatever is there. The cap
            // leaves room for a four-byte TLV header.
            var message = MessageOrNull(area, n == sectors.Count - 1 || area.Count >= MaxNdefBytes + 4, out var done);
            if (done) return message;
        }
        return null;
    }

    // NFC Forum Type 4 Tag: the NDEF application, its capability container, the file it
    // names, and its length word.
    public static readonly byte[] NdefApplicationId = [0xD2, 0x76, 0x00, 0x00, 0x85, 0x01, 0x01];

    private static byte[]? ReadType4(BudgetedChannel card)
    {
        var select = new byte[] { 0x00, 0xA4, 0x04, 0x00, (byte)NdefApplicationId.Length }.Concat(NdefApplicationId).Append((byte)0x00).ToArray();
        if (card.SendForData(select) is null || card.SendForData(SelectFile(0xE1, 0x03)) is null) return null;
        // The NDEF file control TLV and the length word at offset 0 bound every read.
        var cc = card.SendForData(ReadBinaryIso(0, 15));
        // Byte 7 must open the NDEF file control TLV and byte 13 must be 00 for read access; bytes
        // 9 and 10 then name the file.
        if (cc is null || cc.Length < 15 || cc[7] != 0x04 || cc[13] != 0x00) return null;
        // The read size comes from the container's bytes 3 and 4, held to 1..240 so it fits in one
        // length byte.
        var chunk = Math.Clamp((cc[3] << 8) | cc[4], 1, 0xF0);

        if (card.SendForData(SelectFile(cc[9], cc[10])) is null) return null;
        var len = card.SendForData(ReadBinaryIso(0, 2));
        if (len is null || len.Length < 2) return null;
        var n = (len[0] << 8) | len[1];
        // An oversized length is refused before the buffer is allocated.
        if (n > MaxNdefBytes) return null;
        var file = new byte[n];
        for (var read = 0; read < n;) {
            // File offsets begin after the two-byte length word.
            var block = card.SendForData(ReadBinaryIso(2 + read, Math.Min(chunk, n - read)));
            // An empty reply would make no progress, so it ends the read.
            if (block is null || block.Length == 0) return null;
            var take = Math.Min(block.Length, n - read);
            Array.Copy(block, 0, file, read, take);
            read += take;
        }
        return file;
    }

    private static byte[] SelectFile(byte hi, byte lo) => [0x00, 0xA4, 0x00, 0x0C, 0x02, hi, lo];
    private static byte[] ReadBinaryIso(int offset, int length) => [0x00, 0xB0, (byte)(offset >> 8), (byte)offset, (byte)length];
}
