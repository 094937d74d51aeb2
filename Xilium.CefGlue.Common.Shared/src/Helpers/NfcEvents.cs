namespace Xilium.CefGlue.Common.Shared.Helpers;

/// <summary>
/// Reader snapshot that translates to an interface object.
/// </summary>
public sealed record NfcReaderSnapshot(string Name, string TagUid, string TagAtr, bool HasTag, string TagNdef = null);

/// <summary>
/// Event object that translates to an interface object.
/// </summary>
public sealed record NfcEvent(string Type, string Reader, string Uid, string Atr, string Ndef = null);
