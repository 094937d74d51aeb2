/*
 * Implements the smart-card API interface on Windows by wrapping the winscard calls and
 * translating between the shared reader-state objects and the native structs. ListReaders and
 * GetStatusChange feed the shared monitor. Connect opens a card and returns a channel, and that
 * channel sends APDUs until it is disposed, which disconnects the card. Most methods return the
 * native status code unchanged, so the caller decides how to react to errors.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

using Xilium.CefGlue.Common.Shared.Helpers;
namespace Xilium.CefGlue.BrowserProcess.Bridges.Nfc;

/// <summary>
/// Windows smart-card plumbing: winscard.dll via the WinSCard helpers. This is the only BrowserProcess code
/// aware of reader tags, ATRs and transport protocols; the shared PcscMonitor and the JS bridge stay
/// platform-agnostic.
/// </summary>
internal sealed class WinSCardApi : IPcscApi
{
	/// <summary>
	/// Shared monitor for this platform, so winscard.dll is polled once.
	/// </summary>
	public static PcscMonitor Monitor { get; } = new(new WinSCardApi());

	public uint EstablishContext(out nint context) => WinSCard.SCardEstablishContext(0, 0, 0, out context);
	public uint ReleaseContext(nint context) => WinSCard.SCardReleaseContext(context);
	public uint Cancel(nint context) => WinSCard.SCardCancel(context);

	public uint ListReaders(nint context, out IReadOnlyList<string> readers) {
		readers = Array.Empty<string>();
		// SCardListReaders runs out of buffer whenever the reader set changes, so it re-queries
		// the multi-sz length until the list length is stable.
		uint rv = 0;
		// Up to three rounds; if every round fails with insufficient buffer, that code is returned
		// and readers stays empty.
		for(int attempt = 0; attempt < 3; attempt++) {
			uint length = 0;
			// A null buffer asks only for the required length in characters.
			rv = WinSCard.SCardListReaders(context, null, null, ref length);
			if(rv != WinSCard.ScardNoError)
				return rv;
			var buffer = new char[length];
			rv = WinSCard.SCardListReaders(context, null, buffer, ref length);
			if(rv == WinSCard.ScardNoError) {
				readers = PcscTagEvents.ParseReaderList(buffer, (int)length);
				return rv;
			}
			if(rv != WinSCard.ScardInsufficientBuffer)
				return rv;
		}
		return rv;
	}

	public uint GetStatusChange(nint context, uint timeoutMs, PcscReaderState[] states) {
		// States are copied into native structs on every call and carry the caller's current
		// state, so the wait returns when a reader differs from it.
		var native = new WinSCard.ReaderState[states.Length];
		for(int i = 0; i < states.Length; i++)
			native[i] = WinSCard.ReaderState.For(states[i].Reader, states[i].CurrentState);

		uint rv = WinSCard.SCardGetStatusChange(context, timeoutMs, native, (uint)native.Length);
		// On failure the caller's states are left unchanged.
		if(rv != WinSCard.ScardNoError)
			return rv;

		for(int i = 0; i < states.Length; i++) {
			states[i].EventState = native[i].EventState;
			// Clamped to the buffer size, so a larger reported length cannot read past the ATR
			// array.
			int length = (int)Math.Min(native[i].AtrLength, (uint)native[i].Atr.Length);
			states[i].Atr = native[i].Atr.AsSpan(0, length).ToArray();
		}
		return rv;
	}

	public ICardChannel Connect(nint context, string reader) {
		// A tag that just arrived may not be readable yet ("sharing violation"), so retry briefly.
		for(int attempt = 0; attempt < 5; attempt++) {
			uint rv = WinSCard.SCardConnect(context, reader, WinSCard.SCardShare.Shared,
				WinSCard.SCardProtocol.T0 | WinSCard.SCardProtocol.T1, out nint card, out uint protocol);
			if(rv == WinSCard.ScardSharingViolation) {
				Thread.Sleep(50);
				continue;
			}
			if(rv != WinSCard.ScardNoError) {
				Console.Error.WriteLine($"[LV_NFC] connect to '{reader}' failed: 0x{rv:X8}");
				return null;
			}
			return new Channel(card, protocol);
		}
		return null;
	}

	private sealed class Channel : ICardChannel
	{
		private nint _card;
		private readonly uint _protocol;

		public Channel(nint card, uint protocol) {
			_card = card;
			_protocol = protocol;
		}

		public byte[] Transmit(byte[] apdu) {
			var sendPci = new WinSCard.IoRequest {
				Protocol = _protocol,
				PciLength = (uint)Marshal.SizeOf<WinSCard.IoRequest>(),
			};
			// Fixed 258-byte receive buffer; recvLength goes in as its capacity and comes back as
			// the response length.
			var recv = new byte[258];
			uint recvLength = (uint)recv.Length;
			if(WinSCard.SCardTransmit(_card, ref sendPci, apdu, (uint)apdu.Length, nint.Zero, recv, ref recvLength) != WinSCard.ScardNoError)
				return null;
			return recv.AsSpan(0, (int)Math.Min(recvLength, (uint)recv.Length)).ToArray();
		}

		public void Dispose() {
			// Zeroing the handle makes repeated Dispose calls do nothing.
			if(_card != nint.Zero) {
				WinSCard.SCardDisconnect(_card, WinSCard.SCardDisposition.Leave);
				_card = nint.Zero;
			}
		}
	}
}
