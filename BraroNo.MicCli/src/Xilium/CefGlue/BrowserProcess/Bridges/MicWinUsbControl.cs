/*
 * Drives a USB microphone through vendor control transfers on its WinUSB interface. TryOpen finds
 * the interface with SetupAPI by matching the vendor id and interface number in the device path,
 * opens it and initializes WinUSB. Every public operation then goes through ControlTransfer, which
 * fails with "device not open" until the open has succeeded. Parameter reads and writes put a
 * resource id in wIndex, while version, lifecycle and upgrade commands use wIndex 0x10 with the
 * command in wValue. The upgrade raises the shared control-pipe timeout for its duration, then
 * always detaches and restores the timeout; Dispose frees the WinUSB handle and then the file
 * handle.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace Xilium.CefGlue.BrowserProcess.Bridges;

/// <summary>
/// Pilots the braroNo USB microphone directly over WinUSB control transfers.
///
/// Prerequisite: the mic's WCID firmware must be >= 26.5.3 and the device must be
/// bound to WinUSB.
/// </summary>
internal sealed class MicWinUsbControl : IDisposable
{
    // ---- control channel ----------------------------------------------------
    // OUT transfers use bmRequestType 0x40, IN transfers 0xc0. bRequest is always 0;
    // the command travels in wValue and the target in wIndex.
    // All numeric parameters are little-endian.

    private const int COMMAND_TIMEOUT_MS = 1000;
    /// <summary>
    /// Applied only while WriteUpgrade runs, so the size announcement and each block get a much
    /// longer limit than ordinary commands; WriteUpgrade's finally block puts COMMAND_TIMEOUT_MS
    /// back.
    /// </summary>
    private const int UPGRADE_TIMEOUT_MS = 60000;
    /// <summary>
    /// UPGRADE_PAD_SIZE is a multiple of this block size, so the padded total always splits into
    /// whole 32-byte blocks.
    /// </summary>
    private const int UPGRADE_BLOCK_SIZE = 32;
    /// <summary>
    /// Image sizes are rounded up to a multiple of this; for example a 1000-byte image is announced
    /// and sent as 1024 bytes.
    /// </summary>
    private const int UPGRADE_PAD_SIZE = 256;

    /// <summary>wIndex used for device commands and the version read.</summary>
    private const byte COMMAND_INDEX = 0x10;

    /// <summary>One 32-byte firmware block.</summary>
    private const byte RQ_WRITE_UPGRADE = 8;
    /// <summary>4-byte LE total image size.</summary>
    private const byte RQ_PREPARE_UPGRADE = 9;

    // ---- device commands ----------------------------------------------------
    private const byte UPGRADE_CMD_ATTACH = 1;
    /// <summary>
    /// Attach and detach bracket the factory and upgrade commands in RevertToFactory and
    /// WriteUpgrade; SetWrite leaves these small values unchanged in wValue.
    /// </summary>
    private const byte UPGRADE_CMD_DETACH = 2;
    private const byte UPGRADE_CMD_REBOOT = 3;
    private const byte UPGRADE_CMD_FACTORY = 14;

    // ---- device identification ----------------------------------------------
    private const ushort VendorIdMain = 0x20B1;
    /// <summary>
    /// FindDevicePath formats this as "mi_03" and requires it in the device path, together with
    /// "vid_" plus VendorIdMain in four lowercase hex digits.
    /// </summary>
    private const byte MicControlInterface = 3;

    // ---- WinUSB kernel interface --------------------------------------------

    private nint fileHandle = INVALID_HANDLE_VALUE;
    /// <summary>
    /// Zero means not open; IsOpen, and through it every transfer, tests only this field, so it
    /// must be reset to zero whenever the handle is freed.
    /// </summary>
    private nint winUsbHandle = nint.Zero;

    /// <summary>
    /// CreateFile and SetupDiGetClassDevs return this value on failure; fileHandle also holds it
    /// while closed, which lets Dispose skip CloseHandle.
    /// </summary>
    private static readonly nint INVALID_HANDLE_VALUE = new(-1);
    /// <summary>
    /// The interface class enumerated by FindDevicePath; only device interfaces registered under
    /// this GUID are considered.
    /// </summary>
    private static Guid GUID_DEVINTERFACE_BRARONO_MIC_CONTROL = new("F1D5AF6C-89C9-4BFD-85A6-A4D1D53EA6AD");

    /// <summary>
    /// Pack = 1 keeps the struct at the 8 bytes of a USB setup packet (1 + 1 + 2 + 2 + 2) with no
    /// padding, because WinUsb_ControlTransfer takes it by value.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct WINUSB_SETUP_PACKET
    {
        public byte RequestType;
        public byte Request;
        public ushort Value;
        public ushort Index;
        public ushort Length;
    }

    [DllImport("winusb.dll", SetLastError = true)]
    private static extern bool WinUsb_Initialize(nint DeviceHandle, out nint InterfaceHandle);

    [DllImport("winusb.dll", SetLastError = true)]
    private static extern bool WinUsb_Free(nint InterfaceHandle);

    [DllImport("winusb.dll", SetLastError = true)]
    private static extern bool WinUsb_SetPipePolicy(nint InterfaceHandle, byte PipeID, uint PolicyType, uint ValueLength, ref uint Value);

    [DllImport("winusb.dll", SetLastError = true)]
    private static extern bool WinUsb_ControlTransfer(nint InterfaceHandle, WINUSB_SETUP_PACKET SetupPacket, [In, Out] byte[] Buffer, uint BufferLength, out uint LengthTransferred, nint Overlapped);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern nint CreateFile(string lpFileName, uint dwDesiredAccess, uint dwShareMode, nint lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, nint hTemplateFile);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(nint hObject);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern nint SetupDiGetClassDevs(ref Guid ClassGuid, nint Enumerator, nint hwndParent, uint Flags);

    [StructLayout(LayoutKind.Sequential)]
    private struct SP_DEVICE_INTERFACE_DATA
    {
        public uint cbSize;
        public Guid InterfaceClassGuid;
        public uint Flags;
        public nint Reserved;
    }

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiEnumDeviceInterfaces(nint DeviceInfoSet, nint DeviceInfoData, ref Guid InterfaceClassGuid, uint MemberIndex, ref SP_DEVICE_INTERFACE_DATA DeviceInterfaceData);

    /// <summary>
    /// CharSet.Unicode binds the wide variant, so the detail buffer holds a UTF-16 path, which
    /// GetDevicePath reads back.
    /// </summary>
    [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool SetupDiGetDeviceInterfaceDetail(nint DeviceInfoSet, ref SP_DEVICE_INTERFACE_DATA DeviceInterfaceData, nint DeviceInterfaceDetailData, uint DeviceInterfaceDetailDataSize, out uint RequiredSize, nint DeviceInfoData);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiDestroyDeviceInfoList(nint DeviceInfoSet);

    /// <summary>Force the MSB (0x80), read-only/read-write bit.</summary>
    private static byte SetRead(byte request) => (byte)(request | 0x80);
    /// <summary>
    /// Clears bit 0x80 to mark a write, so SetWrite(RQ_PREPARE_UPGRADE) stays 9; SetRead does the
    /// opposite, turning offset 0x03 into 0x83.
    /// </summary>
    private static byte SetWrite(byte request) => (byte)(request & ~0x80);

    /// <summary>
    /// Tracks only the WinUSB handle, which TryOpen sets last, so a half-finished open still reads
    /// as closed.
    /// </summary>
    public bool IsOpen => winUsbHandle != nint.Zero;

    /// <summary>
    /// Opening takes three steps (find the path, CreateFile, WinUsb_Initialize) and stops at the
    /// first failure, leaving its message in error.
    /// </summary>
    public bool TryOpen(out string error)
    {
        error = "";
        var path = FindDevicePath(out error);
        if (path == null)
        {
            return false;
        }

        // Opens the device for reading and writing with shared access and the overlapped flag that
        // WinUSB requires of the file handle it wraps.
        fileHandle = CreateFile(path, 0xC0000000 /*GENERIC_READ | GENERIC_WRITE*/, 0x03 /*SHARE_READ | SHARE_WRITE*/,
                                nint.Zero, 0x03 /*OPEN_EXISTING*/, 0x40000080 /*FILE_FLAG_OVERLAPPED | FILE_ATTRIBUTE_NORMAL*/, nint.Zero);
        if (fileHandle == INVALID_HANDLE_VALUE)
        {
            error = $"CreateFile failed: {Marshal.GetLastWin32Error()}";
            return false;
        }

        // On failure both handles go back to their closed values, so IsOpen stays false and a
        // later Dispose does not close the file a second time.
        if (!WinUsb_Initialize(fileHandle, out winUsbHandle))
        {
            error = $"WinUsb_Initialize failed: {Marshal.GetLastWin32Error()}";
            CloseHandle(fileHandle);
            fileHandle = INVALID_HANDLE_VALUE;
            winUsbHandle = nint.Zero;
            return false;
        }

        SetControlTimeout(COMMAND_TIMEOUT_MS);
        return true;
    }

    /// <summary>
    /// Pipe policies persist on the WinUSB handle, so the timeout stays in force for every later
    /// transfer on pipe 0 until it is set again.
    /// </summary>
    private void SetControlTimeout(uint milliseconds)
        => WinUsb_SetPipePolicy(winUsbHandle, 0 /*pipe 0 = default/control*/,
                                3 /*PIPE_TRANSFER_TIMEOUT*/, 4, ref milliseconds);

    // ---- single-parameter operations ----

    /// <returns>firmware version as major.minor.patch, or null on failure.</returns>
    public string? ReadVersion(out string error)
    {
        // The version is read with a 3-byte IN transfer, value SetRead(4) = 0x84.
        var buffer = new byte[3];
        // The three bytes received are major, minor and patch in that order.
        if (!ControlTransferIn(COMMAND_INDEX, SetRead(4), buffer, out error))
        {
            return null;
        }
        // Each byte is printed in decimal; bytes 1, 2 and 3 give "1.2.3".
        return $"{buffer[0]}.{buffer[1]}.{buffer[2]}";
    }

    /// <summary>Writes a parameter. No response is expected.</summary>
    public bool SetParam(byte resid, byte offset, bool isFloat, uint rawValue, out string error)
    {
        // The 12-byte payload is three 32-bit words in host order (little-endian on Windows):
        // offset, raw value, then an encoding flag that is 0 for float and 1 for integer. Offset
        // 0x03 with raw value 6 gives 03 00 00 00, 06 00 00 00, 01 00 00 00.
        var payload = new byte[12];
        BitConverter.GetBytes((uint)offset).CopyTo(payload, 0); // offset first
        BitConverter.GetBytes(rawValue).CopyTo(payload, 4);
        BitConverter.GetBytes(isFloat ? 0u : 1u).CopyTo(payload, 8);
        // Unlike the command helpers, the resource id goes into wIndex and wValue is 0; the call
        // fails unless all 12 bytes are accepted.
        return ControlTransfer(0x40, resid, 0, payload, (ushort)payload.Length, out error);
    }

    /// <summary>
    /// unchecked keeps the two's-complement bits, so -1 is sent as 0xFFFFFFFF.
    /// </summary>
    public bool SetParamInt(byte resid, byte offset, int value, out string error)
        => SetParam(resid, offset, false, unchecked((uint)value), out error);

    /// <summary>
    /// Sends the IEEE 754 bit pattern of the float; for example 1.0f becomes 0x3F800000.
    /// </summary>
    public bool SetParamFloat(byte resid, byte offset, float value, out string error)
        => SetParam(resid, offset, true, BitConverter.ToUInt32(BitConverter.GetBytes(value), 0), out error);

    /// <summary>
    /// Writes AGCONOFF (0x13/0x00) and then AGCGAIN (0x13/0x03), both as integers; the gain is
    /// written only if the switch was.
    /// </summary>
    public bool SetAgc(bool on, int gain, out string error)
        => SetParamInt(0x13, 0x00, on ? 1 : 0, out error) && SetParamInt(0x13, 0x03, gain, out error);

    /// <summary>Reads a parameter. Returns the raw 4-byte value and exponent.</summary>
    public bool GetParam(byte resid, byte offset, bool isFloat, out int value, out int exponent, out string error)
    {
        // Both outputs are zeroed first, so they read 0 whenever false is returned.
        value = 0;
        exponent = 0;
        var wValue = SetRead(offset); // MSB = direction: read
        // Bit 0x40 of wValue carries the encoding and bit 0x80 the direction, so offsets must stay
        // below 0x40 to keep both flags distinct; the table's largest offset is 0x2d.
        if (isFloat) wValue |= 0x40;

        // This 8-byte IN transfer fails in ControlTransfer if the device returns fewer bytes.
        var buffer = new byte[8];
        if (!ControlTransfer(0xC0, resid, wValue, buffer, (ushort)buffer.Length, out error))
        {
            return false;
        }
        // value comes from bytes 0 to 3 and exponent from bytes 4 to 7, both read as signed
        // little-endian integers.
        value = BitConverter.ToInt32(buffer, 0);
        exponent = BitConverter.ToInt32(buffer, 4);
        return true;
    }

    public bool GetParamInt(byte resid, byte offset, out int value, out string error)
        => GetParam(resid, offset, false, out value, out _, out error);

    public bool GetParamFloat(byte resid, byte offset, out float value, out string error)
    {
        value = 0;
        // The float is returned as mantissa and exponent: value * 2^exponent.
        if (!GetParam(resid, offset, true, out var mantissa, out var exponent, out error))
        {
            return false;
        }
        // For example, mantissa 3 with exponent -1 gives 1.5, and mantissa 5 with exponent 2 gives 20.
        value = mantissa * (float)Math.Pow(2, exponent);
        return true;
    }

    // ---- device lifecycle ---------------------------------------------------

    public bool Attach(out string error) => ControlTransferOut(COMMAND_INDEX, SetWrite(UPGRADE_CMD_ATTACH), new byte[1], out error);
    /// <summary>
    /// Each lifecycle command is an OUT transfer to COMMAND_INDEX that carries a single zero byte.
    /// </summary>
    public bool Detach(out string error) => ControlTransferOut(COMMAND_INDEX, SetWrite(UPGRADE_CMD_DETACH), new byte[1], out error);
    public bool Reboot(out string error) => ControlTransferOut(COMMAND_INDEX, SetWrite(UPGRADE_CMD_REBOOT), new byte[1], out error);

    /// <summary>Attach, send the factory command, then detach.</summary>
    public bool RevertToFactory(out string error)
    {
        // Each step runs only if the one before succeeded, and error holds the message of the step
        // that failed.
        if (!Attach(out error))
        {
            return false;
        }
        if (!ControlTransferOut(COMMAND_INDEX, SetWrite(UPGRADE_CMD_FACTORY), new byte[1], out error))
        {
            return false;
        }
        return Detach(out error);
    }

    /// <summary>
    /// Write a firmware image. The payload is padded up to a 256-byte boundary with
    /// zeros and sent as 32-byte blocks. After the total size is announced the device
    /// is given 30 seconds before the first block is sent.
    /// </summary>
    public bool WriteUpgrade(byte[] image, Action<int>? progress, out string error)
    {
        error = "";
        // An empty image is rejected before anything is sent, so the device is never attached.
        if (image.Length == 0)
        {
            error = "empty firmware image";
            return false;
        }

        // Rounds up to the next multiple of 256: 1000 % 256 = 232, so the size becomes (3 + 1) ×
        // 256 = 1024, while a 512-byte image stays 512.
        var totalSize = image.Length % UPGRADE_PAD_SIZE == 0
            ? image.Length
            : (image.Length / UPGRADE_PAD_SIZE + 1) * UPGRADE_PAD_SIZE;

        // If attaching fails, nothing else is sent and no detach is attempted.
        if (!Attach(out error))
        {
            return false;
        }

        // These flags let the finally block choose which error to report and what to return,
        // whichever way the try block exits.
        var succeeded = false;
        var detached = false;
        try
        {
            // Raised before the size announcement, so that step and every block share the longer
            // limit.
            SetControlTimeout(UPGRADE_TIMEOUT_MS);

            // Announce the 4-byte LE total size.
            var sizeBuffer = new byte[4];
            // Built by hand in little-endian order, so 1024 (0x400) is sent as 00 04 00 00.
            sizeBuffer[0] = (byte)( totalSize        & 0xff);
            sizeBuffer[1] = (byte)((totalSize >>  8) & 0xff);
            sizeBuffer[2] = (byte)((totalSize >> 16) & 0xff);
            sizeBuffer[3] = (byte)((totalSize >> 24) & 0xff);
            if (!ControlTransferOut(COMMAND_INDEX, SetWrite(RQ_PREPARE_UPGRADE), sizeBuffer, out error))
            {
                return false;
            }

            //30 sec
            progress?.Invoke(0);
            // Blocks the calling thread; progress 0 is reported just before, so a caller can show
            // that the transfer has started.
            Thread.Sleep(30000);
            

            // One buffer is reused and cleared for every block, so bytes past the end of the image
            // are sent as zeros.
            var blockBuffer = new byte[UPGRADE_BLOCK_SIZE];
            var offset = 0;
            while (offset < totalSize)
            {
                Array.Clear(blockBuffer, 0, blockBuffer.Length);
                // Counts the real image bytes that remain, which goes to zero or below in the
                // padding. A 700-byte image pads to 768: offset 672 copies 28 bytes, and offsets
                // 704 and 736 copy nothing, so zero blocks are sent.
                var available = Math.Min(UPGRADE_BLOCK_SIZE, image.Length - offset);
                if (available > 0)
                {
                    Array.Copy(image, offset, blockBuffer, 0, available);
                }

                // Because totalSize is a multiple of 256 and offset advances by 32, this always
                // comes out as 32.
                var blockLength = Math.Min(UPGRADE_BLOCK_SIZE, totalSize - offset);

                // contentLength sets both wLength and the byte count, so exactly blockLength bytes
                // of the buffer go out.
                if (!ControlTransferOut(COMMAND_INDEX, SetWrite(RQ_WRITE_UPGRADE), blockBuffer, out error,(ushort)blockLength))
                {
                    return false;
                }

                offset += blockLength;
                // The percentage is of the padded total, computed in long so that offset × 100
                // cannot overflow; for 1024 bytes the first block reports 32 × 100 / 1024 = 3.
                progress?.Invoke((int)(offset * 100L / totalSize));
            }

            // Reached only when every block has been accepted.
            succeeded = true;
        }
        finally
        {
            // Runs on every exit from the try block, including the early returns, so the device is
            // detached even after a failed step.
            detached = Detach(out var detachError);
            // A detach error is reported only when the upload succeeded; otherwise error keeps the
            // message of the step that failed.
            if (succeeded && !detached)
            {
                error = detachError;
            }
            // Puts back the ordinary command timeout for later transfers on this handle.
            SetControlTimeout(COMMAND_TIMEOUT_MS);
        }

        // True only when both the upload and the detach succeeded.
        return succeeded && detached;
    }

    // ---- WinUSB transport ---------------------------------------------------

    private bool ControlTransferIn(byte index, byte value, byte[] buffer, out string error)
        => ControlTransfer(0xC0, index, value, buffer, (ushort)buffer.Length, out error);

    /// <summary>
    /// When contentLength is null the whole buffer is sent; a smaller value sends only that prefix.
    /// </summary>
    private bool ControlTransferOut(byte index, byte value, byte[] buffer, out string error, ushort? contentLength = null)
        => ControlTransfer(0x40, index, value, buffer, contentLength ?? (ushort)buffer.Length, out error);

    /// <summary>
    /// Every transfer in the class ends here; it succeeds only when WinUSB reports success and
    /// exactly length bytes moved.
    /// </summary>
    private bool ControlTransfer(byte requestType, byte index, byte value, byte[] buffer, ushort length, out string error)
    {
        error = "";
        // Rejects calls made before TryOpen succeeds or after Dispose.
        if (!IsOpen)
        {
            error = "device not open";
            return false;
        }

        var setupPacket = new WINUSB_SETUP_PACKET
        {
            RequestType = requestType,
            Request = 0,
            Value = value,
            Index = index,
            Length = length,
        };

        // Blocks for at most the pipe timeout set by SetControlTimeout; a failure reports the
        // Win32 error code.
        if (!WinUsb_ControlTransfer(winUsbHandle, setupPacket, buffer, length, out var transferred, nint.Zero))
        {
            error = $"WinUsb_ControlTransfer failed: {Marshal.GetLastWin32Error()}";
            return false;
        }

        // Any other count, including a short IN reply, is treated as failure.
        if (transferred != length)
        {
            error = $"short transfer: expected {length}, got {transferred}";
            return false;
        }

        return true;
    }

    // ---- device discovery via SetupAPI --------------------------------------

    private static string? FindDevicePath(out string error)
    {
        error = "";
        var classGuid = GUID_DEVINTERFACE_BRARONO_MIC_CONTROL;
        const uint DIGCF_PRESENT = 0x00000002;
        const uint DIGCF_DEVICEINTERFACE = 0x00000010;

        // DIGCF_PRESENT limits the list to connected devices, and DIGCF_DEVICEINTERFACE makes
        // classGuid an interface class rather than a setup class.
        var devInfo = SetupDiGetClassDevs(ref classGuid, nint.Zero, nint.Zero, DIGCF_PRESENT | DIGCF_DEVICEINTERFACE);
        if (devInfo == INVALID_HANDLE_VALUE)
        {
            error = $"SetupDiGetClassDevs failed: {Marshal.GetLastWin32Error()}";
            return null;
        }

        try
        {
            // Only the vendor id is matched (here "vid_20b1"), so the first present interface from
            // that vendor whose path also contains "mi_03" is chosen.
            var vid = $"vid_{VendorIdMain:x4}";
            var mi = $"mi_{MicControlInterface:D2}";
            var interfaceData = new SP_DEVICE_INTERFACE_DATA { cbSize = (uint)Marshal.SizeOf<SP_DEVICE_INTERFACE_DATA>() };

            // The loop ends when SetupDiEnumDeviceInterfaces returns false past the last
            // interface; interfaceData is reused on each pass with cbSize set once.
            for (uint index = 0; SetupDiEnumDeviceInterfaces(devInfo, nint.Zero, ref classGuid, index, ref interfaceData); index++)
            {
                var path = GetDevicePath(devInfo, ref interfaceData);
                if (path == null)
                {
                    continue;
                }

                // A USB child path contains "usb#" and "&mi_XX" per interface.
                var normalized = path.ToLowerInvariant();
                // Both checks run on the lowercased copy, but the original path is returned for
                // CreateFile.
                if (normalized.Contains(vid) && normalized.Contains(mi))
                {
                    return path;
                }
            }

            // Also reached when no interface of the class is present at all.
            error = $"no WinUSB mic interface found ({vid} {mi})";
            return null;
        }
        finally
        {
            // Frees the device list on every exit, including the early return of a matching path.
            SetupDiDestroyDeviceInfoList(devInfo);
        }
    }

    private static string? GetDevicePath(nint devInfo, ref SP_DEVICE_INTERFACE_DATA interfaceData)
    {
        // This sizing call fails for lack of a buffer and is made only to fill requiredSize; zero
        // means the interface could not be described.
        SetupDiGetDeviceInterfaceDetail(devInfo, ref interfaceData, nint.Zero, 0, out var requiredSize, nint.Zero);
        if (requiredSize == 0)
        {
            return null;
        }

        // The unmanaged buffer is freed in the finally block on every path.
        var buffer = Marshal.AllocHGlobal((int)requiredSize);
        try
        {
            // cbSize of SP_DEVICE_INTERFACE_DETAIL_DATA is 8 on x64 (4 + 2 + padding).
            Marshal.WriteInt32(buffer, 8);
            if (!SetupDiGetDeviceInterfaceDetail(devInfo, ref interfaceData, buffer, requiredSize, out _, nint.Zero))
            {
                return null;
            }
            // The device path starts after the 4-byte cbSize field and is read as a
            // null-terminated UTF-16 string.
            return Marshal.PtrToStringUni(buffer + 4);
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>
    /// Frees the WinUSB handle before the file handle it was created from, and resets both fields,
    /// so repeated calls do nothing.
    /// </summary>
    public void Dispose()
    {
        if (winUsbHandle != nint.Zero)
        {
            WinUsb_Free(winUsbHandle);
            winUsbHandle = nint.Zero;
        }
        if (fileHandle != INVALID_HANDLE_VALUE)
        {
            CloseHandle(fileHandle);
            fileHandle = INVALID_HANDLE_VALUE;
        }
    }
}
