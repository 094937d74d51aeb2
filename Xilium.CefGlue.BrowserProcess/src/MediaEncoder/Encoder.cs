using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX;
using Windows.Graphics.DirectX.Direct3D11;
using Windows.Graphics.Imaging;
using Xilium.CefGlue.BrowserProcess.MediaEncoder.AudioCapture;

namespace Xilium.CefGlue.BrowserProcess.MediaEncoder;

/// <summary>
/// Records a window and, when one is named, a microphone into an MP4 file (H.264 video at the
/// asked size, frame rate and bit rate; AAC audio). The encoding is done by the ffmpeg program:
/// while recording, the window's frames go to it raw and are encoded at once, and the
/// microphone's filtered samples are kept in a WAV file; when the recording is cancelled, the two
/// are joined into the output file, with progress reported as "encoding". With echo cancellation
/// the speakers' sound is recorded too and taken out of the microphone's.
/// </summary>
public sealed class Encoder : IDisposable
{
    const int AudioSampleRate = 48000;

    readonly IDirect3DDevice device;
    readonly GraphicsCaptureItem item;
    readonly string outputFile;
    readonly string? audioInputId;
    readonly uint width;
    readonly uint height;
    readonly uint bitrateInBps;
    readonly uint frameRate;
    readonly MicAudioFilterKind filter;
    readonly bool enableAec;
    readonly Action<string, double>? progress;
    readonly List<Process> processes = [];
    readonly object audioLock = new();
    string? workFolder;
    WasapiCapture? mic;
    IAudioCapture? speakers;
    WaveFileWriter? micWriter;
    WaveFileWriter? speakersWriter;
    Exception? audioFailure;
    bool audioClosed;

    public Encoder(IDirect3DDevice device, GraphicsCaptureItem item, string outputFile, string? audioInputId, uint width, uint height,
        uint bitrateInBps, uint frameRate, MicAudioFilterKind filter, bool enableAec, Action<string, double>? progress)
    {
        this.device = device;
        this.item = item;
        this.outputFile = outputFile;
        this.audioInputId = audioInputId;
        this.width = width;
        this.height = height;
        this.bitrateInBps = bitrateInBps;
        this.frameRate = Math.Max(frameRate, 1);
        this.filter = filter;
        this.enableAec = enableAec;
        this.progress = progress;
    }

    /// <summary>
    /// Records until the token is cancelled, then writes the output file and returns.
    /// </summary>
    public async Task EncodeAsync(CancellationToken cancellationToken)
    {
        if (width == 0 || height == 0)
            throw new ArgumentException("width and height must be above 0");
        workFolder = Directory.CreateTempSubdirectory("brarono-capture-").FullName;
        var videoFile = Path.Combine(workFolder, "video.mkv");
        var micFile = Path.Combine(workFolder, "mic.wav");
        var speakersFile = Path.Combine(workFolder, "speakers.wav");

        var size = item.Size;
        using var framePool = Direct3D11CaptureFramePool.CreateFreeThreaded(device, DirectXPixelFormat.B8G8R8A8UIntNormalized, 2, size);
        using var session = framePool.CreateCaptureSession(item);
        // H.264's usual 4:2:0 layout needs an even width and height; other sizes keep every
        // chroma sample, so the file still has exactly the asked size.
        var chroma = width % 2 == 0 && height % 2 == 0 ? "yuv420p" : "yuv444p";
        var video = StartFfmpeg(true,
            "-f", "rawvideo", "-pix_fmt", "bgra", "-video_size", $"{size.Width}x{size.Height}", "-framerate", Invariant(frameRate), "-i", "pipe:0",
            "-vf", $"scale={width}:{height}", "-c:v", "libx264", "-preset", "ultrafast", "-b:v", Invariant(bitrateInBps), "-pix_fmt", chroma,
            "-f", "matroska", videoFile);

        var micStopped = StartMicrophone(micFile, speakersFile);
        session.StartCapture();
        progress?.Invoke("recording", 0);

        var pixels = new byte[size.Width * size.Height * 4];
        var buffer = pixels.AsBuffer();
        var clock = Stopwatch.StartNew();
        long framesWritten = 0;
        try
        {
            while (true)
            {
                using (var frame = framePool.TryGetNextFrame())
                {
                    // Without a new frame (e.g. the window is hidden), the last one is repeated.
                    if (frame is not null)
                    {
                        using var surface = new SurfaceWithInfo { Surface = frame.Surface, SystemRelativeTime = frame.SystemRelativeTime };
                        using var bitmap = await SoftwareBitmap.CreateCopyFromSurfaceAsync(surface.Surface);
                        bitmap.CopyToBuffer(buffer);
                    }
                }
                // The file keeps the recording's pace: a frame is written for every frame
                // interval that has passed, so a slow read repeats the frame it has.
                var due = (long)(clock.Elapsed.TotalSeconds * frameRate) + 1;
                for (; framesWritten < due; framesWritten++)
                    await video.StandardInput.BaseStream.WriteAsync(pixels);
                if (cancellationToken.IsCancellationRequested)
                    break;
                var next = TimeSpan.FromSeconds((double)framesWritten / frameRate) - clock.Elapsed;
                try
                {
                    if (next > TimeSpan.Zero)
                        await Task.Delay(next, cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }
        catch (IOException e)
        {
            throw new InvalidOperationException("Video encoding failed: " + ErrorText(video, e.Message), e);
        }
        finally
        {
            StopMicrophone();
        }
        if (micStopped is not null)
            await micStopped;
        string? micRecording, speakersRecording;
        lock (audioLock)
        {
            micRecording = micWriter is null ? null : micFile;
            speakersRecording = speakersWriter is null ? null : speakersFile;
            CloseAudioFiles();
            if (audioFailure is not null)
                throw new InvalidOperationException("Microphone recording failed: " + audioFailure.Message, audioFailure);
        }

        video.StandardInput.Close();
        await video.WaitForExitAsync();
        if (video.ExitCode != 0)
            throw new InvalidOperationException("Video encoding failed: " + ErrorText(video, "exit code " + video.ExitCode));

        await JoinAsync(videoFile, micRecording, speakersRecording, (double)framesWritten / frameRate);
    }

    /// <summary>
    /// Starts recording the named microphone (and the speakers for echo cancellation); the task
    /// ends when the microphone stopped. Null when no microphone is named.
    /// </summary>
    Task? StartMicrophone(string micFile, string speakersFile)
    {
        if (string.IsNullOrEmpty(audioInputId))
            return null;
        // The id is the device interface id; the endpoint id is a part of it.
        using var enumerator = new MMDeviceEnumerator();
        var endpoint = enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active)
            .FirstOrDefault(d => audioInputId.Contains(d.ID, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException("Microphone not found: " + audioInputId);

        mic = new WasapiCapture(endpoint);
        var format = mic.WaveFormat;
        var processor = new MicAudioPostProcessor(filter, format.SampleRate);
        micWriter = new WaveFileWriter(micFile, new WaveFormat(format.SampleRate, 16, 1));
        var stopped = new TaskCompletionSource();
        mic.DataAvailable += (_, e) =>
        {
            var samples = ToMono(format, e.Buffer, e.BytesRecorded);
            processor.Process(samples);
            lock (audioLock)
                micWriter?.WriteSamples(samples, 0, samples.Length);
        };
        mic.RecordingStopped += (_, e) =>
        {
            lock (audioLock)
                audioFailure ??= e.Exception;
            processor.Dispose();
            stopped.TrySetResult();
        };

        if (enableAec)
        {
            var loopback = new DirectSoundAudioCapture();
            loopback.Initialize(AudioSampleRate, AudioSampleRate / 100);
            loopback.FrameAvailable += samples =>
            {
                lock (audioLock)
                {
                    if (audioClosed)
                        return;
                    speakersWriter ??= new WaveFileWriter(speakersFile, new WaveFormat(loopback.SampleRate, 16, 1));
                    speakersWriter.WriteSamples(samples, 0, samples.Length);
                }
            };
            // Without the speakers' sound there is nothing to cancel: the microphone is kept as it is.
            if (loopback.StartCapture())
                speakers = loopback;
            else
                loopback.Dispose();
        }
        mic.StartRecording();
        return stopped.Task;
    }

    /// <summary>Ends the audio files; samples that come later are dropped. Called under the audio lock.</summary>
    void CloseAudioFiles()
    {
        audioClosed = true;
        micWriter?.Dispose();
        micWriter = null;
        speakersWriter?.Dispose();
        speakersWriter = null;
    }

    void StopMicrophone()
    {
        speakers?.StopCapture();
        mic?.StopRecording();
    }

    /// <summary>
    /// Joins the video and the recorded audio into the output file, reporting the progress.
    /// </summary>
    async Task JoinAsync(string videoFile, string? micFile, string? speakersFile, double seconds)
    {
        var args = new List<string> { "-progress", "pipe:1", "-nostats", "-i", videoFile };
        if (micFile is not null)
        {
            args.AddRange(["-i", micFile]);
            var graph = new StringBuilder($"[1:a]aresample={AudioSampleRate}");
            if (speakersFile is not null)
            {
                // The speakers' sound, as an adaptive filter finds it in the microphone's, is
                // subtracted; what stays is the room.
                args.AddRange(["-i", speakersFile]);
                graph.Insert(0, $"[2:a]aresample={AudioSampleRate}[speakers];");
                graph.Append("[mic];[speakers][mic]anlms=order=256:mu=0.5:out_mode=n");
            }
            if (filter == MicAudioFilterKind.NoiseSuppression)
                graph.Append(",afftdn");
            graph.Append("[audio]");
            args.AddRange(["-filter_complex", graph.ToString(), "-map", "0:v", "-map", "[audio]", "-c:a", "aac", "-b:a", "128k"]);
        }
        var joined = Path.Combine(workFolder!, "joined.mp4");
        args.AddRange(["-c:v", "copy", "-movflags", "+faststart", "-f", "mp4", joined]);

        var join = StartFfmpeg(false, [.. args]);
        progress?.Invoke("encoding", 0);
        while (await join.StandardOutput.ReadLineAsync() is { } line)
        {
            if (line.StartsWith("out_time_us=") && long.TryParse(line.AsSpan(12), out var micros) && seconds > 0)
                progress?.Invoke("encoding", Math.Clamp(micros / 1e6 / seconds * 100, 0, 100));
        }
        await join.WaitForExitAsync();
        if (join.ExitCode != 0)
            throw new InvalidOperationException("Encoding failed: " + ErrorText(join, "exit code " + join.ExitCode));

        var folder = Path.GetDirectoryName(Path.GetFullPath(outputFile));
        if (folder is not null)
            Directory.CreateDirectory(folder);
        File.Move(joined, outputFile, true);
        progress?.Invoke("encoding", 100);
    }

    /// <summary>
    /// The device's samples as 16-bit mono, each the mean of its frame's channels.
    /// </summary>
    static short[] ToMono(WaveFormat format, byte[] buffer, int bytes)
    {
        var floats = format.Encoding == WaveFormatEncoding.IeeeFloat;
        var sampleBytes = floats ? 4 : 2;
        var channels = format.Channels;
        var samples = new short[bytes / sampleBytes / channels];
        for (int i = 0; i < samples.Length; i++)
        {
            float sum = 0;
            for (int ch = 0; ch < channels; ch++)
            {
                var offset = (i * channels + ch) * sampleBytes;
                sum += floats ? BitConverter.ToSingle(buffer, offset) : BitConverter.ToInt16(buffer, offset) / (float)short.MaxValue;
            }
            samples[i] = (short)(Math.Clamp(sum / channels, -1f, 1f) * short.MaxValue);
        }
        return samples;
    }

    Process StartFfmpeg(bool writesInput, params string[] args)
    {
        var info = new ProcessStartInfo("ffmpeg")
        {
            UseShellExecute = false,
            RedirectStandardInput = writesInput,
            RedirectStandardOutput = !writesInput,
            RedirectStandardError = true,
        };
        foreach (var arg in new[] { "-hide_banner", "-loglevel", "error", "-y" }.Concat(args))
            info.ArgumentList.Add(arg);
        var process = new Process { StartInfo = info };
        var errors = new StringBuilder();
        process.ErrorDataReceived += (_, e) => { if (e.Data is not null) lock (errors) errors.AppendLine(e.Data); };
        process.Start();
        process.BeginErrorReadLine();
        lock (processes)
            processes.Add(process);
        errorTexts[process] = errors;
        return process;
    }

    readonly Dictionary<Process, StringBuilder> errorTexts = [];

    string ErrorText(Process process, string fallback)
    {
        var errors = errorTexts[process];
        lock (errors)
            return errors.Length > 0 ? errors.ToString().Trim() : fallback;
    }

    static string Invariant(uint value) => value.ToString(CultureInfo.InvariantCulture);

    public void Dispose()
    {
        StopMicrophone();
        mic?.Dispose();
        speakers?.Dispose();
        lock (audioLock)
            CloseAudioFiles();
        lock (processes)
        {
            foreach (var process in processes)
            {
                try
                {
                    if (!process.HasExited)
                        process.Kill();
                }
                catch (InvalidOperationException) { }
                process.Dispose();
            }
            processes.Clear();
        }
        if (workFolder is not null && Directory.Exists(workFolder))
            Directory.Delete(workFolder, true);
    }
}
