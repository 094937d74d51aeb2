namespace Xilium.CefGlue.Common.Shared.Helpers;

/// <summary>
/// The per-reader state the observation loop hands to PCSC.
/// </summary>
public sealed class PcscReaderState(string reader, uint currentState)
{
    public string Reader { get; } = reader;

    public uint CurrentState { get; set; } = currentState;
    public uint EventState { get; set; }

    /// <summary>
    /// Starts empty until the reader reports an ATR.
    /// </summary>
    public byte[] Atr { get; set; } = [];
}
