/*
 * Serves a fixed in-memory body as a CEF resource: the headers give the stored status, MIME type
 * and full length, and Read and Skip advance a single cursor through the array until it is used
 * up.
 */
using System.Runtime.InteropServices;
using Xilium.CefGlue;

namespace Xilium.CefGlue.Common.Browser;

/// <summary>A response held in memory: status, MIME type and body.</summary>
public class BytesResourceHandler : CefResourceHandler
{
	private readonly int _status;
	private readonly string _statusText;
	private readonly byte[] _body;
	private readonly string _mimeType;
	private int _position;

	public BytesResourceHandler(int status, string statusText, byte[]? body, string mimeType)
	{
		_status = status;
		_statusText = statusText;
		// A null body becomes empty, so responses such as 404s report length zero.
		_body = body ?? Array.Empty<byte>();
		_mimeType = mimeType;
	}

	/// <summary>
	/// Picks the MIME type by lowercase extension; unknown or missing extensions fall back to
	/// application/octet-stream.
	/// </summary>
	public static string MimeTypeOf(string path) => Path.GetExtension(path).ToLowerInvariant() switch
	{
		".html" or ".htm" => "text/html",
		".js" or ".mjs" => "text/javascript",
		".css" => "text/css",
		".json" => "application/json",
		".svg" => "image/svg+xml",
		".png" => "image/png",
		".jpg" or ".jpeg" => "image/jpeg",
		".gif" => "image/gif",
		".ico" => "image/x-icon",
		".wasm" => "application/wasm",
		".woff2" => "font/woff2",
		".txt" => "text/plain",
		_ => "application/octet-stream",
	};

	protected override bool Open(CefRequest request, out bool handleRequest, CefCallback callback)
	{
		// The body is already in memory, so the request is handled at once without waiting on the
		// callback.
		handleRequest = true;
		return true;
	}

	protected override void GetResponseHeaders(CefResponse response, out long responseLength, out string redirectUrl)
	{
		response.Status = _status;
		response.StatusText = _statusText;
		response.MimeType = _mimeType;
		responseLength = _body.Length;
		redirectUrl = null;
	}

	protected override bool Skip(long bytesToSkip, out long bytesSkipped, CefResourceSkipCallback callback)
	{
		bytesSkipped = Math.Min(bytesToSkip, _body.Length - _position);
		_position += (int)bytesSkipped;
		return bytesSkipped > 0;
	}

	protected override bool Read(IntPtr dataOut, int bytesToRead, out int bytesRead, CefResourceReadCallback callback)
	{
		bytesRead = Math.Min(bytesToRead, _body.Length - _position);
		// Returning false once the cursor reaches the end tells CEF the response is complete.
		if (bytesRead <= 0)
			return false;
		Marshal.Copy(_body, _position, dataOut, bytesRead);
		_position += bytesRead;
		return true;
	}

	protected override void Cancel()
	{
	}
}
