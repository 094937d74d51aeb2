using System.Text;

namespace Xilium.CefGlue.Common.Shared.Helpers;

/// <summary>
/// Reader snapshot that translates to an interface object.
/// </summary>
public sealed record NfcReaderSnapshot(string Name, string TagUid, string TagAtr, bool HasTag, string TagNdef = null);

/// <summary>
/// Event object that translates to an interface object.
/// </summary>
public sealed record NfcEvent(string Type, string Reader, string Uid, string Atr, string Ndef = null);

/// <summary>Return-code and event-state vocabulary of the PC/SC loop, kept free of the
/// platform pinvoke so listing and status-change results stay unit-testable.</summary>
public static class PcscTagEvents
{
    // SCARD_STATE_* bits.
    public const uint StateUnaware = 0x0000;
    public const uint StateChanged = 0x0002; // set by SCardGetStatusChange on return
    public const uint StateUnknown = 0x0004;
    public const uint StateUnavailable = 0x0008;
    public const uint StateEmpty = 0x0010;
    public const uint StatePresent = 0x0020;
    public const uint StateMute = 0x0200;

    // Pseudo-reader from PC/SC's PnP interface: watched like a reader, gives the event on
    // device arrival/removal.
    public const string PnpNotificationReader = @"\\?PnP?\Notification";

    // Status-change event counter: the upper 16 bits of the event state.
    public static int EventCount(uint eventState) => (int)(eventState >> 16);

    // SCARD_S_SUCCESS and SCARD_E_* from winscard.h (signed HRESULTs, returned as uint).
    public const uint Success = 0x00000000;
    public const uint ErrorCancelled = 0x80100002;
    public const uint ErrorInvalidHandle = 0x80100003;
    public const uint ErrorInsufficientBuffer = 0x80100008;
    public const uint ErrorUnknownReader = 0x80100009;
    public const uint ErrorTimeout = 0x8010000A;
    public const uint ErrorSharingViolation = 0x8010000B;
    public const uint ErrorSystemCancelled = 0x80100012;
    public const uint ErrorReaderUnavailable = 0x80100017;
    public const uint ErrorNoService = 0x8010001D;
    public const uint ErrorServiceStopped = 0x8010001E;
    public const uint ErrorNoReadersAvailable = 0x8010002E;

    /// <summary>What the loop does after a PC/SC call returns.</summary>
    public enum PcscNext
    {
        /// <summary>The call succeeded (an empty reader list counts): go on.</summary>
        Proceed,
        /// <summary>Only the wait's own bound (timeout/cancel) ended it: the context is alive.</summary>
        WaitAgain,
        /// <summary>Re-enumerate without minting a fresh context.</summary>
        ListReadersAgain,
        /// <summary>The service or the context is gone: tear down and establish a new one.</summary>
        NewContext,
    }

    /// <remarks>
    /// <c>SCARD_E_NO_READERS_AVAILABLE</c> counts as an empty list. An invalid handle, a system
    /// cancel, a missing or stopped service are fatal for the context: the caller must
    /// re-establish instead of re-listing on the dead one. Everything else is retried.
    /// </remarks>
    public static PcscNext AfterListReaders(uint returnCode) => returnCode switch
    {
        Success or ErrorNoReadersAvailable => PcscNext.Proceed,
        var rc when IsContextGone(rc) => PcscNext.NewContext,
        _ => PcscNext.ListReadersAgain,
    };

    /// <remarks>
    /// Cancelled or timeout are the wait's own bound - the caller re-checks its state - while
    /// other errors are handled as in <see cref="AfterListReaders"/>.
    /// </remarks>
    public static PcscNext AfterStatusChange(uint returnCode) => returnCode switch
    {
        Success => PcscNext.Proceed,
        ErrorCancelled or ErrorTimeout => PcscNext.WaitAgain,
        var rc when IsContextGone(rc) => PcscNext.NewContext,
        _ => PcscNext.ListReadersAgain,
    };

    private static bool IsContextGone(uint returnCode) => returnCode switch
    {
        ErrorInvalidHandle or ErrorSystemCancelled or ErrorNoService or ErrorServiceStopped => true,
        _ => false,
    };


    /// <summary>GET_DATA(UID, lc=0) for contactless ISO 14443 targets (CLA FF INS CA P1 P2 LC).
    /// Success replies are a UID followed by SW 9000.</summary>
    public static readonly byte[] GetUidApdu = { 0xFF, 0xCA, 0x00, 0x00, 0x00 };

    /// <remarks>Parse the multi-string SCardListReaders buffer: NUL-terminated names ended by
    /// an empty string, or by the end of the given length. Returned names are copies.</remarks>
    public static IReadOnlyList<string> ParseReaderList(char[] buffer, int length)
    {
        var names = new List<string>();
        if (buffer == null)
            return names;

        // An empty name marks the end of the list.
        var limit = Math.Min(length, buffer.Length);
        var nameStart = 0;
        for (int i = 0; i < limit; i++)
        {
            if (buffer[i] != '\0')
                continue;

            if (i == nameStart)
                break;

            names.Add(new string(buffer, nameStart, i - nameStart));
            nameStart = i + 1;
        }
        return names;
    }

    public static bool IsTagPresent(uint eventState) =>
        (eventState & StatePresent) != 0 && (eventState & StateMute) == 0;

    public enum TagChange
    {
        None,
        Arrived,
        Removed,
        /// <summary>Present across the queried state but the event counter advanced.
        /// Surfaced as removed+arrived.</summary>
        Replaced,
    }

    /// <remarks>
    /// Presence is read from the Present bit, and Mute wins so a tag going mute counts as
    /// removed. Arrived/Removed fire only on an actual presence change; a tag present on both
    /// sides with an advanced event counter is Replaced.
    /// </remarks>
    public static TagChange Classify(uint previousState, uint eventState)
    {
        var wasPresent = previousState != 0 && IsTagPresent(previousState);
        var present = IsTagPresent(eventState);
        if (!wasPresent && present)
            return TagChange.Arrived;
        if (wasPresent && !present)
            return TagChange.Removed;
        if (wasPresent && present && EventCount(previousState) != EventCount(eventState))
            return TagChange.Replaced;
        return TagChange.None;
    }

    /// <summary>Hex UID from a GET_DATA(UID) reply. A reply without the 9000 success status
    /// word, empty, or carrying only the status word is ignored (null).</summary>
    public static string UidFromGetDataResponse(byte[] response, int length)
    {
        if (response == null)
            return null;
        // The caller's byte count may exceed the array it handed.
        length = Math.Min(length, response.Length);

        if (length < 3 || response[length - 2] != 0x90 || response[length - 1] != 0x00)
            return null;

        return ToHex(response, length - 2);
    }

    /// <summary>PC/SC ATRs for contactless ISO 14443 targets start 3B 8x 80 01: TS, T0,
    /// interface bytes, category indicator. Contact-interface ATRs are refused.</summary>
    public static bool IsContactlessAtr(byte[] atr, int length)
    {
        if (atr == null)
            return false;
        length = Math.Min(length, atr.Length);

        return length >= 4 && atr[0] == 0x3B && (atr[1] & 0xF0) == 0x80 && atr[2] == 0x80 && atr[3] == 0x01;
    }

    public static string ToHex(byte[] bytes, int length)
    {
        if (bytes == null)
            return "";
        length = Math.Max(0, Math.Min(length, bytes.Length));

        var sb = new StringBuilder(length * 2);
        for (int i = 0; i < length; i++)
            sb.Append(bytes[i].ToString("X2"));
        return sb.ToString();
    }
}
