/*
 * Tests NfcTagReader against a simulated PC/SC card channel, and PcscMonitor against an API whose
 * native library cannot load. FakeTag answers the reader's storage-card commands from a byte array
 * and ISO 7816 SELECT/READ BINARY as a Type 4 tag. It counts every transmit, so tests can check
 * that the reader stays within MaxTransmits. Each test passes an ATR to go with the tag it builds.
 */
using System.Collections.Concurrent;
using Xilium.CefGlue.Common.Shared.Helpers;

namespace BraroNo.Tests.Shared;

public class NfcTests
{
    static readonly byte[] Uid = [0x04, 0xA2, 0x3B, 0x11];
    static readonly byte[] Message = [0xD1, 0x01, 0x04, 0x54, 0x02, 0x65, 0x6E, 0x68]; // NDEF text record "h"
    /// <summary>
    /// The answers-to-reset built here differ only in the two bytes hi and lo; NtagAtr and the
    /// variant used for the blank tag both come from it.
    /// </summary>
    static byte[] Atr(byte hi, byte lo) => [0x3B, 0x8F, 0x80, 0x01, 0x80, 0x4F, 0x0C, 0xA0, 0x00, 0x00, 0x03, 0x06, 0x03, hi, lo, 0, 0, 0, 0, 0x6A];
    static readonly byte[] NtagAtr = Atr(0x00, 0x03);
    static readonly byte[] IsoDepAtr = [0x3B, 0x80, 0x80, 0x01, 0x01];

    /// <summary>
    /// A tag on a PC/SC reader, answering the reader's storage-card APDUs (GET DATA, READ BINARY)
    /// over its memory, and ISO 7816 SELECT/READ BINARY as a Type 4 tag.
    /// </summary>
    sealed class FakeTag(byte[] memory, int blockSize, byte[]? type4File = null) : ICardChannel
    {
        static readonly byte[] Ok = [0x90, 0x00];
        string _selected = "";
        public int Transmits;

        public byte[] Transmit(byte[] apdu)
        {
            Transmits++;
            // Dispatches on the class and instruction bytes, and any other pair gets a fixed
            // two-byte error status.
            switch (apdu[0], apdu[1])
            {
                case (0xFF, 0xCA): return [.. Uid, .. Ok];
                case (0xFF, 0xB0):
                    // Storage-card reads address memory by block: P2 times blockSize gives the
                    // start and Le the length, so P2 = 3 with 4-byte blocks reads from byte 12. A
                    // read past the end returns an error status instead of data.
                    var start = apdu[3] * blockSize;
                    if (start + apdu[4] > memory.Length) return [0x6A, 0x82];
                    return [.. memory.AsSpan(start, apdu[4]), .. Ok];
                // SELECT records the file id from the command data as hex. A later READ BINARY
                // then serves the capability container after E103 and type4File after any other
                // selection.
                case (0x00, 0xA4): _selected = Convert.ToHexString(apdu[5..(5 + apdu[4])]); return Ok;
                case (0x00, 0xB0) when type4File != null:
                    var file = _selected == "E103" ? Type4Cc : type4File;
                    // Type 4 reads take a 16-bit offset from P1 and P2 and return at most Le
                    // bytes, cut off at the end of the file.
                    var offset = apdu[2] << 8 | apdu[3];
                    return [.. file.AsSpan(offset, Math.Min(apdu[4], file.Length - offset)), .. Ok];
                default: return [0x6D, 0x00];
            }
        }

        public void Dispose() { }
    }

    static readonly byte[] Type4Cc = [0x00, 0x0F, 0x20, 0x00, 0x3B, 0x00, 0x34, 0x04, 0x06, 0xE1, 0x04, 0x00, 0xFF, 0x00, 0x00];

    [Fact]
    public void Type4TagReadsTheFileTheContainerNames()
    {
        // The file starts with a two-byte big-endian length, 0 and 8 here, followed by the
        // message.
        byte[] file = [0x00, (byte)Message.Length, .. Message];
        var read = NfcTagReader.Read(new FakeTag([], 4, type4File: file), IsoDepAtr);

        Assert.Equal(Message, read.Ndef);
    }

    [Fact]
    public void SilentOrEndlessTagsKeepTheUidWithinTheCommandBudget()
    {
        // A Type 2 container claiming 2 KB of zero padding never ends its TLVs.
        var memory = new byte[4 * 600];
        // The container sits at byte 12, which is block 3 with 4-byte blocks; the rest of the 2400
        // bytes stay zero.
        new byte[] { 0xE1, 0x10, 0xFF, 0x00 }.CopyTo(memory, 12);
        var endless = new FakeTag(memory, 4);

        Assert.Null(NfcTagReader.Read(endless, NtagAtr).Ndef);
        // The reader sends at least two commands and no more than MaxTransmits, then returns no
        // NDEF.
        Assert.InRange(endless.Transmits, 2, NfcTagReader.MaxTransmits);
        // A blank 64-byte tag under the other ATR variant still gives the UID as uppercase hex
        // with no message.
        Assert.Equal(new TagRead("04A23B11", null), NfcTagReader.Read(new FakeTag(new byte[64], 4), Atr(0x00, 0x44)));
    }

    /// <summary>A machine without the smart-card library: every call fails to load it.</summary>
    sealed class MissingPcsc : IPcscApi
    {
        /// <summary>
        /// The first call throws with a library name in its message, which the test later looks for
        /// in the log.
        /// </summary>
        public uint EstablishContext(out nint context) => throw new DllNotFoundException("Unable to load shared library 'winscard.dll'");
        public uint ReleaseContext(nint context) => throw new DllNotFoundException();
        public uint Cancel(nint context) => throw new DllNotFoundException();
        public uint ListReaders(nint context, out IReadOnlyList<string> readers) => throw new DllNotFoundException();
        public uint GetStatusChange(nint context, uint timeoutMs, PcscReaderState[] states) => throw new DllNotFoundException();
        public ICardChannel Connect(nint context, string reader) => throw new DllNotFoundException();
    }

    [Fact]
    public void MonitorWithoutTheSmartCardLibraryReportsNoReadersAndKeepsTrying()
    {
        var logged = new BlockingCollection<string>();
        // A 10 ms retry interval lets two log entries arrive well within the 5-second waits.
        var monitor = new PcscMonitor(new MissingPcsc(), TimeSpan.FromMilliseconds(10), log: logged.Add);

        using (monitor.Subscribe(_ => { }))
        {
            // Before, the exception ended the monitor's thread and with it the whole process.
            Assert.True(logged.TryTake(out var first, 5000) && logged.TryTake(out _, 5000), "no retry logged");
            Assert.Contains("winscard.dll", first);
            // While the library cannot load, the monitor reports an empty reader list.
            Assert.Empty(monitor.Readers);
        }
    }
}
