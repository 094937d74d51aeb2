/*
 * The winscard.dll calls of the smart-card API (the wide-character forms), with their structs and
 * the return codes the callers test. Results are the native status codes, unchanged.
 */
using System;
using System.Runtime.InteropServices;

namespace Xilium.CefGlue.BrowserProcess.Bridges.Nfc;

internal static class WinSCard
{
	private const string Library = "winscard.dll";

	public const uint ScardNoError = 0x00000000;
	public const uint ScardInsufficientBuffer = 0x80100008;
	public const uint ScardSharingViolation = 0x8010000B;

	public enum SCardShare : uint
	{
		Shared = 2,
	}

	[Flags]
	public enum SCardProtocol : uint
	{
		T0 = 0x0001,
		T1 = 0x0002,
	}

	public enum SCardDisposition : uint
	{
		Leave = 0,
	}

	/// <summary>
	/// SCARD_READERSTATEW: the reader, the state the caller knows, and on return the reader's state
	/// with the ATR of the card in it.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	public struct ReaderState
	{
		[MarshalAs(UnmanagedType.LPWStr)]
		public string Reader;
		public nint UserData;
		public uint CurrentState;
		public uint EventState;
		public uint AtrLength;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 36)]
		public byte[] Atr;

		public static ReaderState For(string reader, uint currentState) => new ReaderState {
			Reader = reader,
			CurrentState = currentState,
			Atr = new byte[36],
		};
	}

	/// <summary>
	/// SCARD_IO_REQUEST: the protocol control information header of a transmission.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct IoRequest
	{
		public uint Protocol;
		public uint PciLength;
	}

	[DllImport(Library)]
	public static extern uint SCardEstablishContext(uint scope, nint reserved1, nint reserved2, out nint context);

	[DllImport(Library)]
	public static extern uint SCardReleaseContext(nint context);

	[DllImport(Library)]
	public static extern uint SCardCancel(nint context);

	[DllImport(Library, EntryPoint = "SCardListReadersW", CharSet = CharSet.Unicode)]
	public static extern uint SCardListReaders(nint context, string? groups, [Out] char[]? readers, ref uint length);

	[DllImport(Library, EntryPoint = "SCardGetStatusChangeW", CharSet = CharSet.Unicode)]
	public static extern uint SCardGetStatusChange(nint context, uint timeoutMs, [In, Out] ReaderState[] states, uint count);

	[DllImport(Library, EntryPoint = "SCardConnectW", CharSet = CharSet.Unicode)]
	public static extern uint SCardConnect(nint context, string reader, SCardShare share, SCardProtocol preferredProtocols,
		out nint card, out uint activeProtocol);

	[DllImport(Library)]
	public static extern uint SCardTransmit(nint card, ref IoRequest sendPci, byte[] sendBuffer, uint sendLength,
		nint recvPci, [Out] byte[] recvBuffer, ref uint recvLength);

	[DllImport(Library)]
	public static extern uint SCardDisconnect(nint card, SCardDisposition disposition);
}
