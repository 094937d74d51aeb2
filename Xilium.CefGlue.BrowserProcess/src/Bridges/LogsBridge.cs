/*
 * Lets page JavaScript write to a log file through `Log` and `Close` functions registered on a
 * "logs" object. `Log` opens the file on first use: it creates the formatted ~/logs folder, prunes
 * old app_*.log files, and opens app_ plus the current UTC date. Each message is appended as a
 * timestamped line. The same file stays open until `Close` or `Dispose` clears the stream, so the
 * next `Log` opens the file named for that day. Write errors are swallowed.
 */
using System;
using System.IO;
using System.Text;
using Xilium.CefGlue.Common.Shared.Helpers;

namespace Xilium.CefGlue.BrowserProcess.Bridges
{
    public class LogsBridge : BaseBridge
    {
        private readonly V8Handler handler;
        private readonly IPathFormatter pathFormatter;
        private Stream logStream;
        private StreamWriter logStreamWriter;

        public LogsBridge(CefFrame frame, CefV8Value parentBridge, IPathFormatter pathFormatter) : base(frame)
        {
            this.pathFormatter = pathFormatter;
            handler = new V8Handler(parentBridge, "logs");
            handler.RegisterJsFunction(Log, nameof(Log));
            handler.RegisterJsFunction(Close, nameof(Close));
        }

        public CefV8Value Log(CefV8Value obj, CefV8Value[] arguments)
        {
            // A missing or non-string first argument is ignored and nothing is written.
            if (arguments == null || arguments.Length == 0 || !arguments[0].IsString) return null;

            string message = arguments[0].GetStringValue() ?? "";
            try
            {
                EnsureLogStream();

                logStreamWriter?.WriteLine($"{DateTime.UtcNow:s}| {message}");

                // Because AutoFlush is on, Position sits at the end of the data just written.
                // Crossing 2,097,152 bytes triggers a trim down to the last 1,048,576 bytes.
                if (logStream != null && logStream.Position > 2_097_152) // ~2 MB
                    TruncateLog();
            }
            catch
            {
                // Logging must never break the app.
            }

            return null;
        }

        public CefV8Value Close(CefV8Value obj, CefV8Value[] arguments)
        {
            CloseLogStream();
            return null;
        }

        private void EnsureLogStream()
        {
            if (logStream != null) return;

            string logPath = pathFormatter.FormatPath("~/logs");
            if (!Directory.Exists(logPath)) Directory.CreateDirectory(logPath);

            // Retention: prune old daily app_yyyy-MM-dd.log files.
            AppLogRetention.PruneOlderThan(logPath, "app_*.log", AppLogRetention.MaxAge, DateTime.UtcNow);

            string filePath = Path.Combine(logPath, $"app_{DateTime.UtcNow:yyyy-MM-dd}.log");

            // Append, but allow other processes to read concurrently.
            logStream = new FileStream(filePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
            // OpenOrCreate starts at offset 0, so without this seek new lines would overwrite
            // existing content.
            logStream.Seek(0, SeekOrigin.End);
            logStreamWriter = new StreamWriter(logStream, Encoding.UTF8) { AutoFlush = true };
        }

        private void TruncateLog()
        {
            if (logStream == null) return;

            // Keep the most recent 1 MB by rewriting it at the start of the file.
            try
            {
                // With Length 2,100,000, reading starts at 1,051,424 and copies the final
                // 1,048,576 bytes to offset 0. SetLength then drops the rest, leaving Position at
                // the new end for later writes.
                logStream.Seek(Math.Max(0, logStream.Length - 1_048_576), SeekOrigin.Begin);
                var buffer = new byte[1_048_576];
                int read = logStream.Read(buffer, 0, buffer.Length);

                logStream.Seek(0, SeekOrigin.Begin);
                logStream.Write(buffer, 0, read);
                logStream.SetLength(read);
            }
            catch
            {
                // ignore
            }
        }

        private void CloseLogStream()
        {
            try
            {
                // The writer is disposed before the stream. The finally block nulls both so
                // `EnsureLogStream` reopens on the next `Log` call.
                logStreamWriter?.Dispose();
                logStream?.Dispose();
            }
            catch
            {
                // ignore
            }
            finally
            {
                logStreamWriter = null;
                logStream = null;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                CloseLogStream();
            }
            base.Dispose(disposing);
        }
    }
}
