/*
 * Contracts for smart-card access in the PC/SC style: establishing and releasing a context,
 * listing readers, waiting on status changes, and connecting to a disposable channel that
 * exchanges APDUs. The API methods return uint status codes.
 */
using System;
using System.Collections.Generic;

namespace Xilium.CefGlue.Common.Shared.Helpers;

public enum TagFamily
{
    Unknown,
    Type2,
    Classic1K,
    Classic4K,
    IsoDep,
}

public interface IPcscApi
{
    uint EstablishContext(out nint context);
    uint ReleaseContext(nint context);
    uint Cancel(nint context);
    uint ListReaders(nint context, out IReadOnlyList<string> readers);
    uint GetStatusChange(nint context, uint timeoutMs, PcscReaderState[] states);
    ICardChannel Connect(nint context, string reader);
}

public interface ICardChannel : IDisposable
{
    byte[] Transmit(byte[] apdu);
}
