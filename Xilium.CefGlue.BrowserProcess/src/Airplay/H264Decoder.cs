/*
 * Decodes the mirrored screen's H.264 stream with FFmpeg, one access unit at a time, into RGBA
 * pictures in native memory. The stream's parameter sets (the configuration the mirroring session
 * starts with) go in front of the first access unit. A picture stays valid until the next one
 * replaces it and every pointer taken from its holder is released; only then is its memory freed.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

using FFmpeg.AutoGen;
namespace Xilium.CefGlue.BrowserProcess.Airplay;

public unsafe class H264Decoder : IDisposable
{
    private readonly object gate = new object();
    private AVCodecContext* context;
    private AVPacket* packet;
    private AVFrame* frame;
    private SwsContext* scaler;
    private byte[] config;
    private BufferHolder picture;
    private IntPtr pictureMemory;
    private bool disposed;

    /// <summary>
    /// The binding names the FFmpeg release it was generated for; where the system's FFmpeg is
    /// older, each library is bound at the newest version the system has.
    /// </summary>
    static H264Decoder()
    {
        foreach (var name in new[] { "avutil", "avcodec", "swscale" })
        {
            for (var version = ffmpeg.LibraryVersionMap[name]; version > 0; version--)
            {
                if (NativeLibrary.TryLoad($"lib{name}.so.{version}", out var handle))
                {
                    NativeLibrary.Free(handle);
                    ffmpeg.LibraryVersionMap[name] = version;
                    ffmpeg.RootPath = "";
                    break;
                }
            }
        }
        DynamicallyLoadedBindings.Initialize();
    }

    public H264Decoder(IntPtr config, int length)
    {
        this.config = new byte[length];
        Marshal.Copy(config, this.config, 0, length);

        var codec = ffmpeg.avcodec_find_decoder(AVCodecID.AV_CODEC_ID_H264);
        context = ffmpeg.avcodec_alloc_context3(codec);
        // One decoding thread: a picture comes out as soon as its access unit is in.
        AVDictionary* options = null;
        ffmpeg.av_dict_set(&options, "threads", "1", 0);
        try
        {
            ffmpeg.avcodec_open2(context, codec, &options).ThrowExceptionIfError();
        }
        finally
        {
            ffmpeg.av_dict_free(&options);
        }
        packet = ffmpeg.av_packet_alloc();
        frame = ffmpeg.av_frame_alloc();
    }

    /// <summary>
    /// Decodes one access unit. Returns the newest picture it completed (holder, byte length,
    /// width, height), or a holder of a null pointer when none is complete yet.
    /// </summary>
    public Tuple<BufferHolder, int, int, int> DecodePacket(IntPtr buffer, int length, int payloadType)
    {
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);

            // FFmpeg reads past the end of a packet; the zeroed padding it asks for follows the data.
            var offset = config?.Length ?? 0;
            var bytes = new byte[offset + length + ffmpeg.AV_INPUT_BUFFER_PADDING_SIZE];
            config?.CopyTo(bytes, 0);
            config = null;
            Marshal.Copy(buffer, bytes, offset, length);

            fixed (byte* data = bytes)
            {
                packet->data = data;
                packet->size = offset + length;
                var sent = ffmpeg.avcodec_send_packet(context, packet);
                packet->data = null;
                packet->size = 0;
                sent.ThrowExceptionIfError();
            }

            Tuple<BufferHolder, int, int, int> result = null;
            while (ffmpeg.avcodec_receive_frame(context, frame) == 0)
            {
                result = Convert();
                ffmpeg.av_frame_unref(frame);
            }
            return result ?? Tuple.Create(new BufferHolder(IntPtr.Zero), 0, 0, 0);
        }
    }

    private Tuple<BufferHolder, int, int, int> Convert()
    {
        int width = frame->width, height = frame->height, size = width * height * 4;
        scaler = ffmpeg.sws_getCachedContext(scaler, width, height, (AVPixelFormat)frame->format,
            width, height, AVPixelFormat.AV_PIX_FMT_RGBA, ffmpeg.SWS_BILINEAR, null, null, null);
        // The scaler's vector code converts whole blocks of pixels, so for a width that is not a
        // multiple of the block it writes past the end of the last row (up to 32 bytes seen).
        var memory = Marshal.AllocHGlobal(size + 64);
        ffmpeg.sws_scale(scaler, frame->data.ToArray(), frame->linesize.ToArray(), 0, height,
            new[] { (byte*)memory }, new[] { width * 4 });

        Release();
        picture = new BufferHolder(memory);
        pictureMemory = memory;
        return Tuple.Create(picture, size, width, height);
    }

    /// <summary>
    /// Frees the current picture once its pointers are released, without waiting for that here.
    /// </summary>
    private void Release()
    {
        var holder = picture;
        var memory = pictureMemory;
        picture = null;
        pictureMemory = IntPtr.Zero;
        if (holder != null)
        {
            Task.Run(() =>
            {
                holder.Dispose();
                Marshal.FreeHGlobal(memory);
            });
        }
    }

    public void Dispose()
    {
        lock (gate)
        {
            if (disposed)
                return;
            disposed = true;
            Release();
            var c = context;
            ffmpeg.avcodec_free_context(&c);
            var p = packet;
            ffmpeg.av_packet_free(&p);
            var f = frame;
            ffmpeg.av_frame_free(&f);
            ffmpeg.sws_freeContext(scaler);
            context = null;
            packet = null;
            frame = null;
            scaler = null;
        }
    }
}
