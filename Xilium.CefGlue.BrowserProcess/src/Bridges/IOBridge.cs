/*
 * Exposes file, hashing, download, HTTP and signature-check functions to JavaScript through a
 * V8Handler named "io" that hangs off a parent bridge object. The constructor registers each
 * public callback, and each callback reads its CefV8Value arguments, resolves paths through the
 * injected IPathFormatter, then either returns a value at once or hands async work to ExecuteTask
 * or ExecutePromise from BaseBridge. Async bodies return a Func<CefV8Value>, so V8 objects are
 * built inside that delegate rather than in the worker code. Paths that LocalSecretStore treats as
 * protected are read and written through it, and other writes go through DurableFile. HTTP
 * callbacks build an HttpClient from Proxy.CreateHttpClientHandler and send a "ShowProxy" process
 * message to the browser process when a 407 proxy-authentication status is seen; the signature
 * check calls WinVerifyTrust through P/Invoke and then matches the signer's certificate subject.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Xilium.CefGlue.Common.Shared.Helpers;

namespace Xilium.CefGlue.BrowserProcess.Bridges
{
    /// <summary>
    /// Bridge object whose methods all share the signature (CefV8Value obj, CefV8Value[] arguments)
    /// so they can be registered as JavaScript functions; most return null and deliver results
    /// through a callback or promise.
    /// </summary>
    public class IOBridge : BaseBridge
    {
        /// <summary>
        /// Holds every JavaScript registration made in the constructor; it is created once and
        /// never replaced.
        /// </summary>
        private readonly V8Handler handler;
        /// <summary>
        /// Maps script-supplied paths to full paths for every path-taking method, and maps full
        /// paths back to relative ones in List.
        /// </summary>
        private readonly IPathFormatter pathFormatter;

        /// <summary>
        /// 30000 ms is 30 seconds; HttpRequest uses it only when the options carry no timeoutMs.
        /// </summary>
        const int HttpRequestDefaultTimeoutMs = 30000;
        /// <summary>
        /// 150 * 1024 * 1024 = 157,286,400 bytes; it is both the default for HttpRequest's maxBytes
        /// and the upper bound it is clamped to.
        /// </summary>
        const int HttpRequestMaxBytes = 150 * 1024 * 1024; // 150 MiB

        //
        // WinTrust P/Invoke declarations (Windows only)
        //
        static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 =
            new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        /// <summary>
        /// Value for dwUIChoice so WinVerifyTrust shows no dialog.
        /// </summary>
        const uint WTD_UI_NONE = 2;
        /// <summary>
        /// Value for fdwRevocationChecks so no certificate revocation lookup is done.
        /// </summary>
        const uint WTD_REVOKE_NONE = 0;
        /// <summary>
        /// Tells WinVerifyTrust that pFile points to a WINTRUST_FILE_INFO.
        /// </summary>
        const uint WTD_CHOICE_FILE = 1;
        /// <summary>
        /// First call state: run the verification and keep state data in hWVTStateData.
        /// </summary>
        const uint WTD_STATEACTION_VERIFY = 1;
        /// <summary>
        /// Second call state: release the state data kept by the verify call.
        /// </summary>
        const uint WTD_STATEACTION_CLOSE = 2;

        /// <summary>
        /// The Authenticode check; WinTrustVerify treats a return of 0 as a trusted file and
        /// anything else as failure.
        /// </summary>
        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        static extern int WinVerifyTrust(IntPtr hwnd, ref Guid pgActionID, ref WINTRUST_DATA pWVTData);

        /// <summary>
        /// Sequential layout with a Unicode charset so pcwszFilePath marshals as a wide-character
        /// string pointer in the native field order.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct WINTRUST_FILE_INFO
        {
            /// <summary>
            /// Must hold the marshalled size of this struct; WinTrustVerify sets it from
            /// Marshal.SizeOf.
            /// </summary>
            public uint cbStruct;
            public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        /// <summary>
        /// Passed by ref to WinVerifyTrust, so the field order and sizes here must follow the
        /// native structure exactly.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct WINTRUST_DATA
        {
            public uint cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public uint dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            /// <summary>
            /// Points at the unmanaged WINTRUST_FILE_INFO block that WinTrustVerify allocates and
            /// frees.
            /// </summary>
            public IntPtr pFile;
            public uint dwStateAction;
            /// <summary>
            /// Filled by the verify call and read back by the close call, which is why the same
            /// wtdata instance is reused for both calls.
            /// </summary>
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
            public IntPtr pSignatureSettings;
        }

        /// <summary>
        /// allowHttpRequest defaults to false, so HttpRequest is exposed only when a caller opts
        /// in; all other functions are always registered.
        /// </summary>
        public IOBridge(CefFrame frame, IPathFormatter pathFormatter, CefV8Value parentBridge, bool allowHttpRequest = false)
            : base(frame)
        {
            this.pathFormatter = pathFormatter;

            // Functions registered below appear under the "io" name on parentBridge.
            handler = new V8Handler(parentBridge, "io");

            handler.RegisterJsFunction(ReadFile, "ReadFile");
            handler.RegisterJsFunction(FileExists, "FileExists");
            handler.RegisterJsFunction(WriteFile, "WriteFile");
            handler.RegisterJsFunction(DeleteFile, "DeleteFile");
            handler.RegisterJsFunction(HashFile, "HashFile");
            handler.RegisterJsFunction(DownloadFile, "DownloadFile");
            handler.RegisterJsFunction(DeleteFolder, "DeleteFolder");
            handler.RegisterJsFunction(CreateFolder, "CreateFolder");
            handler.RegisterJsFunction(MoveFile, "MoveFile");
            handler.RegisterJsFunction(CopyFile, "CopyFile");
            handler.RegisterJsFunction(Fetch, "Fetch");
            // Leaving HttpRequest out of the registrations means scripts have no HttpRequest
            // function at all, rather than one that fails when called.
            if (allowHttpRequest)
                handler.RegisterJsFunction(HttpRequest, "HttpRequest");
            handler.RegisterJsFunction(FormatPath, "FormatPath");
            handler.RegisterJsFunction(ShowProxy, "ShowProxy");
            handler.RegisterJsFunction(List, "List");
            handler.RegisterJsFunction(ReadBinaryFileBuffer, "ReadBinaryFileBuffer");
            handler.RegisterJsFunction(VerifyAsar, "VerifyAsar");
            handler.RegisterJsFunction(EnableProxyLog, "EnableProxyLog");
            handler.RegisterJsFunction(ProxyLog, "ProxyLog");
            handler.RegisterJsFunction(CheckFileSignature, "CheckFileSignature");
        }

#pragma warning disable CA1416 // CheckFileSignature is Windows-only (marked with [SupportedOSPlatform("windows")])
        /// <summary>
        /// Formats the path and, as a side effect, creates its parent directory if it is missing;
        /// for example a file path two folders deep creates both folders. Because ReadFile,
        /// FileExists, WriteFile, DeleteFile and DownloadFile all use this, even a read or
        /// existence check can create directories.
        /// </summary>
        public string SanitizePath(string filePath)
        {
            var fullPath = pathFormatter.FormatPath(filePath);

            // GetDirectoryName returns null for a root path and an empty string for a bare name,
            // and the check below skips creation in both cases.
            var directory = Path.GetDirectoryName(fullPath);
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            return fullPath;
        }

        // Secret files are stored encrypted at rest through the local secret store.
        static bool IsSecretFile(string fullPath)
            => Xilium.CefGlue.Common.Shared.Helpers.LocalSecretStore.IsProtectedPath(
                fullPath, PathFormatter.Instance.BasePath);

        /// <summary>
        /// Returns the whole file as a string, or null when the first argument is missing or not a
        /// string; a missing file throws "File not found" instead of returning null.
        /// </summary>
        public CefV8Value ReadFile(CefV8Value obj, CefV8Value[] arguments)
        {
            if (arguments.Length >= 1 && arguments[0].IsString)
            {
                var path = SanitizePath(arguments[0].GetStringValue());

                if (!File.Exists(path)) throw new Exception("File not found");

                // Protected paths are read through the secret store, so the text returned is what
                // LocalSecretStore.ReadAllText yields, not the raw bytes on disk.
                if (IsSecretFile(path))
                    return CefV8Value.CreateString(
                        Xilium.CefGlue.Common.Shared.Helpers.LocalSecretStore.Default.ReadAllText(path, false));

                // FileShare.ReadWrite lets the read succeed while another handle has the file open
                // for writing.
                using (var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    using (var streamReader = new StreamReader(file))
                    {
                        return CefV8Value.CreateString(streamReader.ReadToEnd());
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Returns a JavaScript bool; note that SanitizePath may create the parent folder before
        /// the existence check runs.
        /// </summary>
        public CefV8Value FileExists(CefV8Value obj, CefV8Value[] arguments)
        {
            if (arguments.Length >= 1 && arguments[0].IsString)
            {
                var path = SanitizePath(arguments[0].GetStringValue());

                return CefV8Value.CreateBool(File.Exists(path));
            }

            return null;
        }

        /// <summary>
        /// Writes an ArrayBuffer as raw bytes and any other value through GetStringValue as text;
        /// either way it returns null and has no result to await.
        /// </summary>
        public CefV8Value WriteFile(CefV8Value obj, CefV8Value[] arguments)
        {
            if (arguments.Length >= 2)
            {
                var path = SanitizePath(arguments[0].GetStringValue());
                var cefFile = arguments[1];

                if (cefFile.IsArrayBuffer)
                {
                    // The buffer length is narrowed from ulong to int before allocating the
                    // managed copy.
                    var total = (int)cefFile.GetArrayBufferByteLength().ToUInt64();
                    var buffer = new byte[total];
                    // Marshal.Copy is skipped for a zero-length buffer, so an empty ArrayBuffer
                    // produces an empty file.
                    if (total > 0)
                        System.Runtime.InteropServices.Marshal.Copy(cefFile.GetArrayBufferData(), buffer, 0, total);

                    if (IsSecretFile(path))
                        Xilium.CefGlue.Common.Shared.Helpers.LocalSecretStore.Default.WriteAllBytes(path, buffer);
                    else
                        Xilium.CefGlue.Common.Shared.Helpers.DurableFile.WriteAllBytes(path, buffer);
                }
                else
                {
                    // Text writes pick the secret store or DurableFile by the same IsSecretFile
                    // test used for bytes.
                    if (IsSecretFile(path))
                        Xilium.CefGlue.Common.Shared.Helpers.LocalSecretStore.Default.WriteAllText(
                            path, cefFile.GetStringValue());
                    else
                        Xilium.CefGlue.Common.Shared.Helpers.DurableFile.WriteAllText(path, cefFile.GetStringValue());
                }
            }

            return null;
        }

        /// <summary>
        /// A missing file is not an error; the call simply does nothing and returns null.
        /// </summary>
        public CefV8Value DeleteFile(CefV8Value obj, CefV8Value[] arguments)
        {
            if (arguments.Length >= 1)
            {
                var path = SanitizePath(arguments[0].GetStringValue());

                if (File.Exists(path))
                    File.Delete(path);
            }

            return null;
        }

        /// <summary>
        /// Uses FormatPath directly rather than SanitizePath, so no parent folder is created; the
        /// recursive flag removes the folder with all of its contents.
        /// </summary>
        public CefV8Value DeleteFolder(CefV8Value obj, CefV8Value[] arguments)
        {
            if (arguments.Length >= 1)
            {
                var path = pathFormatter.FormatPath(arguments[0].GetStringValue());

                if (Directory.Exists(path))
                    Directory.Delete(path, true);
            }
            return null;
        }

        /// <summary>
        /// Directory.CreateDirectory creates every missing level and does nothing when the folder
        /// already exists.
        /// </summary>
        public CefV8Value CreateFolder(CefV8Value obj, CefV8Value[] arguments)
        {
            if (arguments.Length >= 1)
            {
                var path = pathFormatter.FormatPath(arguments[0].GetStringValue());
                Directory.CreateDirectory(path);
            }
            return null;
        }

        /// <summary>
        /// Only the source is checked here; unlike CopyFile, this method does not create the
        /// target's parent folder before DurableFile.Move runs.
        /// </summary>
        public CefV8Value MoveFile(CefV8Value obj, CefV8Value[] arguments)
        {
            if (arguments.Length >= 2)
            {
                var sourcePath = pathFormatter.FormatPath(arguments[0].GetStringValue());
                var targetPath = pathFormatter.FormatPath(arguments[1].GetStringValue());

                if (!File.Exists(sourcePath)) throw new Exception("File not found");

                DurableFile.Move(sourcePath, targetPath);
            }

            return null;
        }

        /// <summary>
        /// Copies a file, throwing "File not found" for a missing source, and creates the target's
        /// parent folder first so DurableFile.Copy has somewhere to write.
        /// </summary>
        public CefV8Value CopyFile(CefV8Value obj, CefV8Value[] arguments)
        {
            if (arguments.Length >= 2)
            {
                var sourcePath = pathFormatter.FormatPath(arguments[0].GetStringValue());
                var targetPath = pathFormatter.FormatPath(arguments[1].GetStringValue());

                if (!File.Exists(sourcePath)) throw new Exception("File not found");

                // GetDirectoryName yields null or an empty string for a root or bare name, and
                // those cases skip folder creation.
                var directory = Path.GetDirectoryName(targetPath);

                if (!string.IsNullOrEmpty(directory))
                    Directory.CreateDirectory(directory);

                DurableFile.Copy(sourcePath, targetPath);
            }

            return null;
        }

        /// <summary>
        /// Hashes the file with SHA-512 and passes the Base64 text to the callback; the 64-byte
        /// digest always becomes an 88-character string.
        /// </summary>
        public CefV8Value HashFile(CefV8Value obj, CefV8Value[] arguments)
        {
            if (arguments.Length >= 2)
            {
                var filePath = pathFormatter.FormatPath(arguments[0].GetStringValue());
                var callback = arguments[1];

                ExecuteTask(callback, async () =>
                {
                    using (var fileStream = File.OpenRead(filePath))
                    using (var hasher = SHA512.Create())
                    {
                        fileStream.Position = 0;
                        // Reads the whole file asynchronously; the bridge's CancellationToken
                        // stops the hash if the bridge is cancelled.
                        var hashValue = await hasher.ComputeHashAsync(fileStream, CancellationToken);

                        // The string is created inside the returned delegate so the V8 value is
                        // built only when BaseBridge runs it.
                        return () =>
                        {
                            return CefV8Value.CreateString(Convert.ToBase64String(hashValue));
                        };
                    }
                });
            }

            return null;
        }

        /// <summary>
        /// Manifest-based ASAR provenance check. Verifies the ASAR at the given path
        /// against the signed manifest and returns { accepted, verdict, version }.
        /// </summary>
        public CefV8Value VerifyAsar(CefV8Value obj, CefV8Value[] arguments)
        {
            // Bad arguments still return a promise, which rejects with a usage message instead of
            // throwing synchronously into the script.
            if (arguments.Length < 2 || !arguments[0].IsString || !arguments[1].IsString)
            {
                return ExecutePromise(async ct =>
                {
                    // Awaiting a completed task makes the lambda truly async, so the throw faults
                    // the returned task and rejects the promise.
                    await Task.CompletedTask;
                    throw new Exception("verifyAsar(path: string, manifestYml: string)");
                });
            }

            // Both strings are read from V8 here, before the promise starts, so the async body
            // only touches plain .NET strings.
            var filePath = pathFormatter.FormatPath(arguments[0].GetStringValue());
            var manifestYml = arguments[1].GetStringValue();

            return ExecutePromise(async ct =>
            {
                // The never-booted marker is read next to the ASAR.
                var neverBootedReason = AsarTrust.ReadNeverBooted(
                    pathFormatter.FormatPath("~/app.asar.never-booted"));

                // AsarTrust.Verify is synchronous, so Task.Run moves it off the calling thread; ct
                // is passed to Task.Run.
                var verdict = await Task.Run(
                    () => AsarTrust.Verify(filePath, manifestYml, neverBootedReason), ct);

                return () =>
                {
                    var result = CefV8Value.CreateObject(null);
                    result.SetValue("accepted", CefV8Value.CreateBool(verdict.Accepted));
                    result.SetValue("verdict", CefV8Value.CreateString(verdict.Wire));
                    // A null version becomes a JavaScript null rather than an empty string.
                    result.SetValue("version", verdict.Version == null
                        ? CefV8Value.CreateNull()
                        : CefV8Value.CreateString(verdict.Version));
                    return result;
                };
            });
        }

        /// <summary>
        /// Expects a request object with url, optional headers, path and optional progress
        /// function, plus a callback that receives the byte count written.
        /// </summary>
        public CefV8Value DownloadFile(CefV8Value obj, CefV8Value[] arguments)
        {
            if (arguments.Length >= 2)
            {
                var req = arguments[0];
                var callback = arguments[1];

                ExecuteTask(callback, async () =>
                {
                    var uri = new Uri(req.GetValue("url").GetStringValue());
                    // A new HttpClient is built per download, using a handler that Proxy
                    // configures for this specific uri.
                    using (var httpClient = new HttpClient(Proxy.CreateHttpClientHandler(uri)))
                    {
                        // Sends Cache-Control: no-cache, max-age=0 so intermediaries are asked not
                        // to serve a cached copy.
                        httpClient.DefaultRequestHeaders.CacheControl = new CacheControlHeaderValue
                        {
                            NoCache = true,
                            MaxAge = TimeSpan.Zero
                        };

                        var headers = req.GetValue("headers");
                        if (headers.IsObject)
                        {
                            foreach (var key in headers.GetKeys())
                            {
                                // DefaultRequestHeaders.Add validates names and values and throws
                                // for content headers such as Content-Type, which faults the task.
                                httpClient.DefaultRequestHeaders.Add(key, headers.GetValue(key).GetStringValue());
                            }
                        }

                        // SanitizePath creates the destination's folder before the download
                        // starts.
                        var path = SanitizePath(req.GetValue("path").GetStringValue());

                        var progress = req.GetValue("progress");
                        var canSendProgress = progress.IsFunction;
                        // Progress reports are posted to the render side; when progress is not a
                        // function, each report returns without posting anything.
                        var OnStreamCallback = new Action<int, long?>((received, total) =>
                        {
                            if (!canSendProgress)
                                return;

                            PostRenderTask(context =>
                            {
                                // A cancelled bridge stops pending progress callbacks from calling
                                // into script.
                                CancellationToken.ThrowIfCancellationRequested();

                                var cefrReceived = CefV8Value.CreateInt(received);

                                var status = CefV8Value.CreateObject(null);
                                status.SetValue("received", cefrReceived);

                                if (total.HasValue)
                                {
                                    // The total is narrowed to Int32 before it reaches JavaScript,
                                    // and it is omitted when the server sent no Content-Length.
                                    var cefrTotal = CefV8Value.CreateInt((Int32)total.Value);
                                    status.SetValue("total", cefrTotal);
                                }

                                progress.ExecuteFunctionWithContext(context, null, new[] { status });
                            }, 0);
                        });

                        HttpResponseMessage response = null;
                        HttpRequestException httpException = null;
                        try
                        {
                            // ResponseHeadersRead returns as soon as headers arrive, so the body
                            // is streamed chunk by chunk below instead of being buffered whole.
                            response = await httpClient.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, CancellationToken);
                        }
                        catch (HttpRequestException httpRequestException)
                        {
                            // Only HttpRequestException is captured for the 407 check below; other
                            // exceptions, such as cancellation, leave the task directly.
                            httpException = httpRequestException;
                        }

                        if (response != null && response.IsSuccessStatusCode)
                        {
                            var lastPosition = 0L;

                            var contentLength = response.Content.Headers.ContentLength;

                            // 102400 bytes is a 100 KiB chunk per read.
                            var buffer = new byte[102400];
                            int bytesRead = 0;
                            // An initial report of 0 lets the page show the total before any bytes
                            // arrive.
                            OnStreamCallback(0, contentLength);

                            // Write to a temp file and replace the destination only once the
                            // download is complete. CreateNew refuses a pre-existing path.
                            var tempPath = DurableFile.TempPathFor(path);
                            // On any failure while streaming or replacing, the temp file is
                            // removed and the exception rethrown, so the destination keeps its
                            // previous content.
                            try
                            {
                                using (var stream = await response.Content.ReadAsStreamAsync(CancellationToken))
                                using (var fileStream = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                                {
                                    while ((bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length, CancellationToken)) > 0)
                                    {
                                        await fileStream.WriteAsync(buffer, 0, bytesRead, CancellationToken);
                                        // Reports the cumulative bytes written; after three full
                                        // chunks that is 3 * 102400 = 307200.
                                        OnStreamCallback((int)fileStream.Position, contentLength);
                                    }

                                    // Captured before the stream is disposed so the callback can
                                    // return the final size.
                                    lastPosition = fileStream.Position;
                                    // Flushing to disk before Replace ensures the data is on disk
                                    // when the temp file takes the destination's place.
                                    fileStream.Flush(flushToDisk: true);
                                }

                                // Runs after the using block, so the temp file's handle is already
                                // closed when it replaces the destination.
                                DurableFile.Replace(tempPath, path);
                            }
                            catch
                            {
                                // Errors from deleting the temp file are swallowed so the original
                                // exception is the one rethrown.
                                try { File.Delete(tempPath); } catch { }
                                throw;
                            }

                            return () =>
                            {
                                // The callback result is the number of bytes written, as an Int32.
                                return CefV8Value.CreateInt((Int32)lastPosition);
                            };
                        }
                        else
                        {
                            // A 407 carried by the exception makes the main frame ask the browser
                            // process to show its proxy prompt before the task fails.
                            if (httpException != null && httpException.StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
                            {
                                await PostRenderTask(_ =>
                                {
                                    Frame.Browser.GetMainFrame()?.SendProcessMessage(CefProcessId.Browser, CefProcessMessage.Create("ShowProxy"));
                                }, 0);
                            }

                            if (httpException != null)
                                throw httpException;
                            // A non-success response fails with the status name; for example a 404
                            // gives "NotFound".
                            throw new Exception(response?.StatusCode.ToString() ?? "Unknown error");
                        }
                    }
                });
            }

            return null;
        }

        /// <summary>
        /// Returns the formatted path without touching the disk, unlike SanitizePath.
        /// </summary>
        public CefV8Value FormatPath(CefV8Value obj, CefV8Value[] arguments)
        {
            if (arguments.Length >= 1 && arguments[0].IsString)
            {
                var path = arguments[0].GetStringValue();

                return CefV8Value.CreateString(pathFormatter.FormatPath(path));
            }

            return null;
        }

        /// <summary>
        /// Lists one directory level as objects with name, relative path and a "directory" or
        /// "file" type; a missing folder makes EnumerateFileSystemInfos throw
        /// DirectoryNotFoundException.
        /// </summary>
        public CefV8Value List(CefV8Value obj, CefV8Value[] arguments)
        {
            if (arguments.Length >= 1 && arguments[0].IsString)
            {
                DirectoryInfo dirInfo = new DirectoryInfo(pathFormatter.FormatPath(arguments[0].GetStringValue()));
                var filesAndFolders = dirInfo.EnumerateFileSystemInfos().ToArray();
                // The array is sized from the materialized list, so index i always falls within
                // it.
                var cefList = CefV8Value.CreateArray(filesAndFolders.Length);
                for (var i = 0; i < filesAndFolders.Length; i++)
                {
                    var disknode = filesAndFolders[i];
                    // Paths are mapped back through the formatter so scripts get relative paths
                    // rather than full disk paths.
                    var relative = pathFormatter.ToRelativePath(disknode.FullName);

                    var diskNodeValue = CefV8Value.CreateObject(null);
                    diskNodeValue.SetValue("name", CefV8Value.CreateString(disknode.Name));
                    diskNodeValue.SetValue("path", CefV8Value.CreateString(relative));
                    diskNodeValue.SetValue("type", disknode is DirectoryInfo
                        ? CefV8Value.CreateString("directory")
                        : CefV8Value.CreateString("file"));

                    cefList.SetValue(i, diskNodeValue);
                }
                return cefList;
            }
            return null;
        }

        /// <summary>
        /// Reads one block from a file at a given offset and resolves with { buffer, read,
        /// fileSize, position }; bufferSize defaults to 30 * 1024 = 30720 and position defaults to
        /// 0.
        /// </summary>
        public CefV8Value ReadBinaryFileBuffer(CefV8Value obj, CefV8Value[] arguments)
        {
            if (arguments.Length != 1 || !arguments[0].IsObject)
            {
                return ExecutePromise(async ct =>
                {
                    await Task.CompletedTask;
                    throw new Exception("option parameter is missing { path:string, bufferSize?:number, position?:number }");
                });
            }

            var options = arguments[0];
            // A missing path throws right away, outside the promise, whereas a wrong argument
            // shape rejects the promise instead.
            var path = pathFormatter.FormatPath(options.GetStringProperty("path") ?? throw new Exception("path is missing"));
            var bufferSize = options.GetIntProperty("bufferSize") ?? 30 * 1024;
            var position = options.GetDoubleProperty("position") ?? 0;

            return ExecutePromise(async ct =>
            {
                using (var fileStream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    fileStream.Position = (long)position;
                    // size limits the returned buffer to what remains; for a 50000-byte file at
                    // position 40000 with a 30720 buffer, size is min(10000, 30720) = 10000.
                    var size = Math.Min(fileStream.Length - position, bufferSize);
                    var bytes = new byte[bufferSize];
                    // A single ReadAsync call, so read can be smaller than the buffer even before
                    // the end of the file is reached.
                    var read = await fileStream.ReadAsync(bytes, 0, bytes.Length, ct);

                    var fileLength = fileStream.Length;
                    var newPosition = fileStream.Position;

                    return () =>
                    {
                        // The array is pinned so its address stays fixed while the ArrayBuffer is
                        // created, and the finally block always unpins it.
                        var handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
                        try
                        {
                            var bytesPtr = handle.AddrOfPinnedObject();
                            var returnObject = CefV8Value.CreateObject(null);

                            var cefrBuffer = CefV8Value.CreateArrayBufferWithCopy(bytesPtr, (ulong)size);
                            returnObject.SetValue("buffer", cefrBuffer);
                            returnObject.SetValue("read", CefV8Value.CreateInt(read));
                            // fileSize and position are sent as doubles so values beyond the Int32
                            // range still reach JavaScript.
                            returnObject.SetValue("fileSize", CefV8Value.CreateDouble(fileLength));
                            returnObject.SetValue("position", CefV8Value.CreateDouble(newPosition));

                            return returnObject;
                        }
                        finally
                        {
                            handle.Free();
                        }
                    };
                }
            });
        }

        /// <summary>
        /// Asks the browser process to show the proxy UI; the null-conditional call skips sending
        /// when there is no main frame.
        /// </summary>
        public CefV8Value ShowProxy(CefV8Value obj, CefV8Value[] arguments)
        {
            var message = CefProcessMessage.Create("ShowProxy");
            Frame.Browser.GetMainFrame()?.SendProcessMessage(CefProcessId.Browser, message);
            return null;
        }

        /// <summary>
        /// Not public but still registered; a non-bool argument leaves the current logging setting
        /// unchanged.
        /// </summary>
        CefV8Value EnableProxyLog(CefV8Value obj, CefV8Value[] arguments)
        {
            if (arguments.Length >= 1 && arguments[0].IsBool)
            {
                Proxy.IsLogEnabled = arguments[0].GetBoolValue();
            }
            return null;
        }

        /// <summary>
        /// Messages are dropped unless EnableProxyLog has turned logging on, and non-string
        /// arguments are ignored.
        /// </summary>
        CefV8Value ProxyLog(CefV8Value obj, CefV8Value[] arguments)
        {
            if (arguments.Length >= 1 && arguments[0].IsString && Proxy.IsLogEnabled)
            {
                Proxy.Log(arguments[0].GetStringValue());
            }

            return null;
        }

        /// <summary>
        /// Always issues a GET and, unlike DownloadFile, reports HTTP failures inside the result
        /// object { ok, content, statusCode, error } instead of failing the task.
        /// </summary>
        public CefV8Value Fetch(CefV8Value obj, CefV8Value[] arguments)
        {
            if (arguments.Length >= 2)
            {
                var req = arguments[0];
                var callback = arguments[1];

                ExecuteTask(callback, async () =>
                {
                    var uri = new Uri(req.GetValue("url").GetStringValue());
                    using var httpClient = new HttpClient(Proxy.CreateHttpClientHandler(uri));

                    httpClient.DefaultRequestHeaders.CacheControl = new CacheControlHeaderValue
                    {
                        NoCache = true,
                        MaxAge = TimeSpan.Zero
                    };

                    var headers = req.GetValue("headers");
                    if (headers.IsObject)
                    {
                        foreach (var key in headers.GetKeys())
                        {
                            httpClient.DefaultRequestHeaders.Add(key, headers.GetValue(key).GetStringValue());
                        }
                    }

                    // The method is fixed to GET no matter what the request object contains.
                    using var message = new HttpRequestMessage(HttpMethod.Get, uri);

                    HttpResponseMessage response = null;
                    HttpRequestException httpException = null;
                    string content = "";

                    try
                    {
                        response = await httpClient.SendAsync(message, CancellationToken);
                        // The body is read even for error statuses, so content can hold a server's
                        // error page.
                        content = await response.Content.ReadAsStringAsync(CancellationToken);
                    }
                    catch (HttpRequestException httprequestException)
                    {
                        httpException = httprequestException;
                    }
                    // Only the status properties of the response are read after this point;
                    // content was already copied into a string.
                    response?.Dispose();

                    return () =>
                    {
                        // Only a 407 that surfaced as an exception triggers the proxy prompt here.
                        if (httpException != null &&
                            httpException.StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
                        {
                            Frame.Browser.GetMainFrame()?.SendProcessMessage(CefProcessId.Browser,
                                CefProcessMessage.Create("ShowProxy"));
                        }

                        var cefrResults = CefV8Value.CreateObject(null);

                        cefrResults.SetValue("ok", CefV8Value.CreateBool(response?.IsSuccessStatusCode ?? false));
                        cefrResults.SetValue("content", CefV8Value.CreateString(content));
                        // With no response, statusCode falls back to 0 and ok to false.
                        cefrResults.SetValue("statusCode",
                            CefV8Value.CreateInt((int?)response?.StatusCode ?? default));
                        // error holds the full exception text, or an empty string when the request
                        // completed.
                        cefrResults.SetValue("error", CefV8Value.CreateString(httpException?.ToString() ?? ""));

                        return cefrResults;
                    };
                });
            }
            return null;
        }

        /// <summary>
        /// All V8 options are read synchronously into plain .NET values before the promise starts;
        /// validation and the network call then run inside the promise, so their errors reject it.
        /// </summary>
        public CefV8Value HttpRequest(CefV8Value obj, CefV8Value[] arguments)
        {
            var options = arguments.Length >= 1 && arguments[0].IsObject ? arguments[0] : null;
            var urlText = options?.GetStringProperty("url");
            // The method is upper-cased, so "post" and "POST" are treated the same; it defaults to
            // GET.
            var method = (options?.GetStringProperty("method") ?? "GET").ToUpperInvariant();
            // maxBytes is clamped to 0 through 150 MiB; 200 MiB becomes 157,286,400, and a
            // negative value becomes 0, which keeps no body bytes and sets truncated for any
            // non-empty body.
            var maxBytes = Math.Clamp(options?.GetIntProperty("maxBytes") ?? HttpRequestMaxBytes, 0, HttpRequestMaxBytes);
            // timeoutMs is not clamped; CancelAfter treats -1 as no timeout and throws for other
            // negative values.
            var timeoutMs = options?.GetIntProperty("timeoutMs") ?? HttpRequestDefaultTimeoutMs;
            var requestBody = options?.GetStringProperty("body");
            var contentType = options?.GetStringProperty("contentType");
            var headers = new List<KeyValuePair<string, string>>();
            var headersValue = options?.GetValue("headers");
            // Header values are taken as strings through GetStringValue, one entry per key.
            if (headersValue != null && headersValue.IsObject)
                foreach (var key in headersValue.GetKeys())
                    headers.Add(new KeyValuePair<string, string>(key, headersValue.GetValue(key).GetStringValue()));

            return ExecutePromise(async ct =>
            {
                // Only absolute http or https URLs pass; a relative URL or another scheme such as
                // file rejects the promise.
                if (!Uri.TryCreate(urlText, UriKind.Absolute, out var url) ||
                    (url.Scheme != Uri.UriSchemeHttps && url.Scheme != Uri.UriSchemeHttp))
                    throw new Exception("httpRequest: an absolute http(s) url is required");

                // Five methods are accepted; anything else, for example PUT, rejects with
                // "unsupported method".
                var httpMethod = method switch
                {
                    "GET" => HttpMethod.Get,
                    "HEAD" => HttpMethod.Head,
                    "POST" => HttpMethod.Post,
                    "PATCH" => HttpMethod.Patch,
                    "DELETE" => HttpMethod.Delete,
                    _ => throw new Exception("httpRequest: unsupported method " + method),
                };
                // The policy sees method, URL, content type, body and header names before any
                // network traffic; a non-null result is the error message.
                var policyError = WhipRequestPolicy.Shared.Check(
                    method,
                    url,
                    contentType,
                    requestBody,
                    headers.Select(h => h.Key));
                if (policyError != null)
                    throw new Exception(policyError);
                // The linked source cancels when either the caller's token fires or timeoutMs
                // elapses, and its token covers both the send and the body read.
                using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    timeout.CancelAfter(timeoutMs);
                    var handler = Proxy.CreateHttpClientHandler(url);
                    // With redirects off for these methods, a 3xx status and its Location reach
                    // both the caller and WhipRequestPolicy.Completed.
                    if (method == "POST" || method == "PATCH" || method == "DELETE")
                        handler.AllowAutoRedirect = false;
                    using (var httpClient = new HttpClient(handler))
                    using (var request = new HttpRequestMessage(httpMethod, url))
                    {
                        foreach (var header in headers)
                            request.Headers.TryAddWithoutValidation(header.Key, header.Value);
                        if (requestBody != null)
                        {
                            // The body is sent as UTF-8 with contentType as its media type; the
                            // MediaTypeHeaderValue constructor rejects a null or empty value.
                            request.Content = new StringContent(requestBody, Encoding.UTF8);
                            request.Content.Headers.ContentType = new MediaTypeHeaderValue(contentType);
                        }
                        using (var response = await httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token))
                        {
                            // A 407 does not reject the promise; the browser process is asked to
                            // show its proxy UI and the 407 response is still returned.
                            if (response.StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
                                Frame.Browser.GetMainFrame()?.SendProcessMessage(
                                    CefProcessId.Browser, CefProcessMessage.Create("ShowProxy"));

                            var responseHeaders = new Dictionary<string, string>();
                            // Response and content headers are merged under lower-case names, and
                            // repeats are joined with ", "; two Set-Cookie values a=1 and b=2
                            // become "a=1, b=2".
                            foreach (var kvp in response.Headers.Concat(response.Content.Headers))
                            {
                                var key = kvp.Key.ToLowerInvariant();
                                var value = string.Join(", ", kvp.Value);
                                responseHeaders[key] = responseHeaders.TryGetValue(key, out var prior)
                                    ? prior + ", " + value : value;
                            }

                            byte[] body = null;
                            var truncated = false;
                            // HEAD responses skip the body, so body stays null and is sent to
                            // script as null.
                            if (method != "HEAD")
                            {
                                await using (var stream = await response.Content.ReadAsStreamAsync(timeout.Token))
                                using (var memory = new MemoryStream())
                                {
                                    // Bodies are read in 81920-byte chunks.
                                    var chunk = new byte[81920];
                                    int bytesRead;
                                    while ((bytesRead = await stream.ReadAsync(chunk, timeout.Token)) > 0)
                                    {
                                        // Example: with maxBytes 100000, after one chunk of 81920
                                        // the next would reach 163840, so only 18080 bytes are
                                        // written and reading stops with truncated set.
                                        if (memory.Length + bytesRead > maxBytes)
                                        {
                                            memory.Write(chunk, 0, (int)(maxBytes - memory.Length));
                                            truncated = true;
                                            break;
                                        }
                                        memory.Write(chunk, 0, bytesRead);
                                    }
                                    body = memory.ToArray();
                                }
                            }

                            // The policy is told about completion only after the body has been
                            // read, with the status and any Location header.
                            var status = (int)response.StatusCode;
                            WhipRequestPolicy.Shared.Completed(
                                method, url, status,
                                response.Headers.Location?.OriginalString);
                            var statusText = response.ReasonPhrase ?? "";
                            // RequestMessage reflects the last request sent, so finalUrl can
                            // differ from url when redirects were followed.
                            var finalUrl = response.RequestMessage?.RequestUri?.ToString() ?? url.ToString();

                            return () =>
                            {
                                var result = CefV8Value.CreateObject(null);
                                result.SetValue("status", CefV8Value.CreateInt(status));
                                result.SetValue("statusText", CefV8Value.CreateString(statusText));
                                result.SetValue("url", CefV8Value.CreateString(finalUrl));

                                var responseHeadersValue = CefV8Value.CreateObject(null);
                                foreach (var header in responseHeaders)
                                    responseHeadersValue.SetValue(header.Key, CefV8Value.CreateString(header.Value));
                                result.SetValue("headers", responseHeadersValue);

                                result.SetValue("truncated", CefV8Value.CreateBool(truncated));

                                // A null body means a HEAD request; any other method yields an
                                // ArrayBuffer, possibly empty.
                                if (body == null)
                                    result.SetValue("body", CefV8Value.CreateNull());
                                else
                                {
                                    // Pinned only for the call that creates the ArrayBuffer from
                                    // its address, then freed in the finally block.
                                    var handle = GCHandle.Alloc(body, GCHandleType.Pinned);
                                    try
                                    {
                                        result.SetValue("body", CefV8Value.CreateArrayBufferWithCopy(
                                            handle.AddrOfPinnedObject(), (ulong)body.Length));
                                    }
                                    finally { handle.Free(); }
                                }
                                return result;
                            };
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Accepts a path string or an options object { file, signerSubject } plus a callback that
        /// receives a bool; signerSubject replaces the built-in default subject only when it is
        /// given as a string.
        /// </summary>
        public CefV8Value CheckFileSignature(CefV8Value obj, CefV8Value[] arguments)
        {
            if (arguments.Length >= 2)
            {
                string file = null;
                var signerSubject = "CN=Example Publisher Ltd";

                if (arguments[0].IsObject)
                {
                    var options = arguments[0];
                    file = options.GetValue("file").GetStringValue();
                    signerSubject = options.GetStringProperty("signerSubject") ?? signerSubject;
                }
                else
                {
                    file = arguments[0].GetStringValue();
                }

                file = pathFormatter.FormatPath(file);
                var callback = arguments[1];
                // The subject is inserted into a regular expression, so characters with regex
                // meaning in it act as regex syntax.
                var subjectPattern = signerSubject;

                // Task.Run moves the blocking WinVerifyTrust and certificate work off the calling
                // thread.
                ExecuteTask(callback, () =>
                {
                    return Task.Run<Func<CefV8Value>>(() =>
                    {
                        var isValid = VerifyAuthenticodeSignature(file, subjectPattern);
                        return () => CefV8Value.CreateBool(isValid);
                    }, CancellationToken);
                });
            }

            return null;
        }

        /// <summary>
        /// Verifies the file's Authenticode signature with WinVerifyTrust and then checks
        /// that the signing certificate's Subject matches the expected pattern as whole
        /// relative names (from the start or a ", " up to a "," or the end).
        ///
        /// Returns true iff both checks pass.
        /// </summary>
        [System.Runtime.Versioning.SupportedOSPlatform("windows")]
        static bool VerifyAuthenticodeSignature(string filePath, string expectedSubjectPattern)
        {
            // Order matters: the certificate subject is checked only after WinVerifyTrust accepts
            // the file.
            try
            {
                if (!WinTrustVerify(filePath))
                    return false;

                using (var cert = X509Certificate.CreateFromSignedFile(filePath))
                {
                    // The pattern must fill a whole relative name: "CN=Foo" matches "CN=Foo,
                    // O=Bar" and "O=Bar, CN=Foo" but not "CN=FooBar, O=Bar".
                    return Regex.IsMatch(cert.Subject, "(?:^|, )(?:" + expectedSubjectPattern + ")(?:,|$)");
                }
            }
            catch
            {
                // Any exception, including an unsigned file or wintrust.dll being unavailable off
                // Windows, yields false rather than an error.
                return false;
            }
        }

        /// <summary>
        /// Wintrust verification of file signature using the generic Authenticode policy
        /// with WTD_REVOKE_NONE, so no revocation fetch is made.
        /// </summary>
        [System.Runtime.Versioning.SupportedOSPlatform("windows")]
        static bool WinTrustVerify(string filePath)
        {
            // Describes the file to check by path only; no open handle or known subject is
            // supplied.
            var fileInfo = new WINTRUST_FILE_INFO
            {
                cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(),
                pcwszFilePath = filePath,
                hFile = IntPtr.Zero,
                pgKnownSubject = IntPtr.Zero
            };

            // WINTRUST_DATA can only hold a pointer to the file info, so the struct is copied into
            // unmanaged memory that lives until the finally block.
            var fileInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_FILE_INFO>());
            try
            {
                // fDeleteOld is false because the freshly allocated block holds no previous
                // structure to free.
                Marshal.StructureToPtr(fileInfo, fileInfoPtr, false);

                var wtdata = new WINTRUST_DATA
                {
                    cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
                    pPolicyCallbackData = IntPtr.Zero,
                    pSIPClientData = IntPtr.Zero,
                    dwUIChoice = WTD_UI_NONE,
                    // WTD_REVOKE_NONE: skip the CRL/OCSP fetch.
                    fdwRevocationChecks = WTD_REVOKE_NONE,
                    dwUnionChoice = WTD_CHOICE_FILE,
                    pFile = fileInfoPtr,
                    dwStateAction = WTD_STATEACTION_VERIFY,
                    hWVTStateData = IntPtr.Zero,
                    pwszURLReference = IntPtr.Zero,
                    dwProvFlags = 0x00000000,
                    dwUIContext = 0,
                    pSignatureSettings = IntPtr.Zero
                };

                var action = WINTRUST_ACTION_GENERIC_VERIFY_V2;
                // The result is kept before the close call, since only the verify call's status
                // decides trust.
                var status = WinVerifyTrust(IntPtr.Zero, ref action, ref wtdata);

                // The close call runs whatever the verify status, releasing the state data held in
                // hWVTStateData.
                wtdata.dwStateAction = WTD_STATEACTION_CLOSE;
                WinVerifyTrust(IntPtr.Zero, ref action, ref wtdata);

                return status == 0;
            }
            finally
            {
                // DestroyStructure frees the string that StructureToPtr marshalled for
                // pcwszFilePath before the block itself is released.
                Marshal.DestroyStructure<WINTRUST_FILE_INFO>(fileInfoPtr);
                Marshal.FreeHGlobal(fileInfoPtr);
            }
        }
    }
#pragma warning restore CA1416
}
