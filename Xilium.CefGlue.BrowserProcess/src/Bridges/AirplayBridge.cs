/*
 * Exposes an "airplay" object to page script with five functions, and turns a native AirPlay
 * mirroring server's callbacks into JS messages. Start keeps the page's callback in onMessage and
 * launches the server with delegates for play, process, stop, session info and init-done. Each
 * delegate builds a message object with a "type" field and posts it through PostCallback to
 * onMessage. The decoder is shared between native callback threads and Stop, so it is swapped and
 * read with Interlocked. The isDecoding flag lets only one decoded frame at a time travel to JS;
 * it is cleared when that message's cancellation token fires.
 */
using System;
using System.Linq;
using System.Threading;

using Xilium.CefGlue;
using Xilium.CefGlue.BrowserProcess.Airplay;

namespace Xilium.CefGlue.BrowserProcess.Bridges
{
    public class AirplayBridge : BaseBridge
    {
        /// <summary>
        /// Registers the bridge functions under the "airplay" name on the bridge value.
        /// </summary>
        V8Handler handler;
        CefV8Value bridge;

        /// <summary>
        /// True while a decoded frame has been posted to JS and not yet released; later frames are
        /// dropped meanwhile. It is volatile because native callback threads and the posted
        /// callback both read and write it.
        /// </summary>
        private volatile bool isDecoding;

        /// <summary>
        /// The delegates are kept in fields so they stay reachable while the native server may
        /// still call them.
        /// </summary>
        AirPlayMirroringPlay? airplayPlayDelegate;
        AirPlayMirroringProcess? airplayProcessDelegate;
        AirPlayMirroringStop? airplayStopDelegate;
        AirPlayMirroringSetSessionInfo? airplaySessionInfoDelegate;
        AirPlayInitDone? airplayInitDoneDelegate;
        /// <summary>
        /// The page's message callback, owned by this bridge and disposed when replaced in Start or
        /// in Dispose.
        /// </summary>
        CefV8Value onMessage;
        /// <summary>
        /// HasValue marks a running server: set in StartAirplay, cleared in Stop.
        /// </summary>
        options_t? currentOptions;

        /// <summary>
        /// Serializes Stop and CloseRemote so a remote is never closed while the server is being
        /// stopped.
        /// </summary>
        private readonly object serverLock = new object();
        private H264Decoder decoder;

        public AirplayBridge(CefFrame frame, CefV8Value bridge) : base(frame)
        {
            handler = new V8Handler(bridge, "airplay");
            this.bridge = bridge;

            handler.RegisterJsFunction(NeuterArrayBuffer, "NeuterArrayBuffer");
            handler.RegisterJsFunction(Start, "Start");
            handler.RegisterJsFunction(Stop, "Stop");
            handler.RegisterJsFunction(CloseRemote, "CloseRemote");
            handler.RegisterJsFunction(BroadcastMdns, "BroadcastMdns");
        }

        /// <summary>
        /// Called when a mirroring stream begins: a new decoder is built from the given buffer and
        /// swapped in atomically, and any previous decoder is disposed, before a "framePlay"
        /// message is posted.
        /// </summary>
        private void AirplayPlay(IntPtr cls, int width, int height, IntPtr buffer, int buflen, int payloadtype, double timestamp, string remote)
        {
            var newDecoder = new H264Decoder(buffer, buflen);
            Interlocked.Exchange(ref decoder, newDecoder)?.Dispose();

            PostAirplayCallback(() =>
            {
                var inner = CefV8Value.CreateObject(null);
                inner.SetValue("type", CefV8Value.CreateString("framePlay"), CefV8PropertyAttribute.None);
                inner.SetValue("remote", CefV8Value.CreateString(remote), CefV8PropertyAttribute.None);
                return inner;
            });
        }

        /// <summary>
        /// Decodes one packet and, if it yields an image and no frame is in flight, posts it to JS
        /// as a "frame" message with orientation, buffer, width and height.
        /// </summary>
        private void AirplayProcess(IntPtr cls, IntPtr buffer, int buflen, int payloadtype, int orientation, double timestamp, string remote)
        {
            // CompareExchange with null for both values is an atomic read; it never changes the
            // field.
            var decoder = Interlocked.CompareExchange(ref this.decoder, null, null);
            if (decoder == null)
            {
                // No decoder means no stream, or Stop has run, so the in-flight flag is reset and
                // the packet is skipped.
                isDecoding = false;
                return;
            }

            Tuple<BufferHolder, int, int, int> outBuffer;
            try
            {
                outBuffer = decoder.DecodePacket(buffer, buflen, payloadtype);
            }
            catch (ObjectDisposedException)
            {
                isDecoding = false;
                return;
            }

            // Item1 holds the decoded image, Item2 its byte length, Item3 and Item4 the width and
            // height.
            PointerLock pointer = outBuffer.Item1.GetPointer();
            if (pointer.Pointer != IntPtr.Zero)
            {
                // A frame is already in flight to JS, so this one is dropped and its pointer lock
                // released.
                if (isDecoding)
                {
                    pointer.Dispose();
                    return;
                }
                else
                {
                    isDecoding = true;
                    PostAirplayCallback((cancellationToken) =>
                    {
                        // The image bytes are copied into a new ArrayBuffer, which is why the
                        // pointer lock can be released right after.
                        var arrayBuffer = CefV8Value.CreateArrayBufferWithCopy(pointer.Pointer, (ulong)outBuffer.Item2);
                        pointer.Dispose();
                        // When the token is cancelled the next frame may be posted, and the buffer
                        // is neutered.
                        cancellationToken.Register(() =>
                        {
                            isDecoding = false;
                            arrayBuffer.NeuterArrayBuffer();
                        });

                        var inner = CefV8Value.CreateObject(null);
                        inner.SetValue("type", CefV8Value.CreateString("frame"), CefV8PropertyAttribute.None);
                        inner.SetValue("remote", CefV8Value.CreateString(remote ?? ""), CefV8PropertyAttribute.None);
                        inner.SetValue("orientation", CefV8Value.CreateInt(orientation), CefV8PropertyAttribute.None);
                        inner.SetValue("buffer", arrayBuffer, CefV8PropertyAttribute.None);
                        inner.SetValue("width", CefV8Value.CreateInt(outBuffer.Item3), CefV8PropertyAttribute.None);
                        inner.SetValue("height", CefV8Value.CreateInt(outBuffer.Item4), CefV8PropertyAttribute.None);
                        return inner;
                    });
                }
            }
            else
                pointer.Dispose();
        }

        protected void PostAirplayCallback(Func<CancellationToken, CefV8Value> messageCreator)
        {
            PostCallback(messageCreator, onMessage);
        }

        protected void PostAirplayCallback(Func<CefV8Value> messageCreator)
        {
            PostCallback(messageCreator, onMessage, null);
        }

        /// <summary>
        /// Builds the server options and starts the native media server; only the mirroring and
        /// init-done callbacks are set, all playback and audio callbacks stay null.
        /// </summary>
        public void StartAirplay(string name, uint width, uint height, string macAddress, bool usePassword)
        {
            // Each colon-separated hex pair becomes one character with that code, so "0A:1B"
            // becomes two characters with codes 0x0A and 0x1B.
            var hwaddr = string.Join("", macAddress.Split(':').Select(hx => ((char)(Convert.ToInt16(hx, 16))).ToString()));

            airplayPlayDelegate = AirplayPlay;
            airplayProcessDelegate = AirplayProcess;
            airplayStopDelegate = (cls, remote) =>
            {
                // mirrorStop is posted only when a decoder was present, so a stop after Stop has
                // already disposed it posts nothing.
                bool wasReady = DisposeDecoder();

                if (wasReady)
                {
                    PostAirplayCallback(() =>
                    {
                        var inner = CefV8Value.CreateObject(null);
                        inner.SetValue("type", CefV8Value.CreateString("mirrorStop"), CefV8PropertyAttribute.None);
                        inner.SetValue("remote", CefV8Value.CreateString(remote ?? ""), CefV8PropertyAttribute.None);
                        return inner;
                    });
                }
            };
            // Posts a "sessionInfo" message whose "session" object holds the id, remote, device
            // id, model and name, with null strings sent as empty.
            airplaySessionInfoDelegate = (cls, sessionId, deviceId, model, deviceName, remote) =>
            {
                PostAirplayCallback(() =>
                {
                    var message = CefV8Value.CreateObject(null);
                    var inner = CefV8Value.CreateObject(null);
                    message.SetValue("type", CefV8Value.CreateString("sessionInfo"), CefV8PropertyAttribute.None);
                    message.SetValue("session", inner, CefV8PropertyAttribute.None);
                    inner.SetValue("sessionId", CefV8Value.CreateString(sessionId ?? ""), CefV8PropertyAttribute.None);
                    inner.SetValue("remote", CefV8Value.CreateString(remote ?? ""), CefV8PropertyAttribute.None);
                    inner.SetValue("deviceId", CefV8Value.CreateString(deviceId ?? ""), CefV8PropertyAttribute.None);
                    inner.SetValue("model", CefV8Value.CreateString(model ?? ""), CefV8PropertyAttribute.None);
                    inner.SetValue("name", CefV8Value.CreateString(deviceName ?? ""), CefV8PropertyAttribute.None);
                    return message;
                });
            };
            // Posts "serverStart" with the pk string from the server.
            airplayInitDoneDelegate = (cls, pk) =>
            {
                PostAirplayCallback(() =>
                {
                    var message = CefV8Value.CreateObject(null);
                    message.SetValue("type", CefV8Value.CreateString("serverStart"), CefV8PropertyAttribute.None);
                    message.SetValue("pk", CefV8Value.CreateString(pk ?? ""), CefV8PropertyAttribute.None);
                    return message;
                });
            };

            currentOptions = new options_t
            {
                width = width,
                height = height,
                hwaddr = hwaddr,
                password = null,
                port_airplay = 7100,
                port_raop = 5000,
                cb = new airplay_callbacks_s
                {
                    cls = IntPtr.Zero,
                    AirPlayPlayback_Open = null,
                    AirPlayPlayback_Play = null,
                    AirPlayPlayback_Pause = null,
                    AirPlayPlayback_Stop = null,

                    AirPlayPlayback_Seek = null,
                    AirPlayPlayback_SetVolume = null,
                    AirPlayPlayback_ShowPhoto = null,
                    AirPlayPlayback_GetDuration = null,
                    AirPlayPlayback_GetPostion = null,
                    AirPlayPlayback_IsPlaying = null,
                    AirPlayPlayback_IsPaused = null,

                    AirPlayAudio_Init = null,
                    AirPlayAudio_Process = null,
                    AirPlayAudio_destroy = null,
                    AirPlayAudio_SetVolume = null,
                    AirPlayAudio_SetMetadata = null,
                    AirPlayAudio_SetCoverart = null,
                    AirPlayAudio_Flush = null,

                    AirPlayMirroring_Play = airplayPlayDelegate,
                    AirPlayMirroring_Process = airplayProcessDelegate,
                    AirPlayMirroring_Stop = airplayStopDelegate,

                    AirPlayMirroring_SetSessionInfo = airplaySessionInfoDelegate,
                    AirPlay_InitDone = airplayInitDoneDelegate
                }
            };

            // The options struct is passed by value.
            Airplay.AirPlay.APStartMediaServer(currentOptions.Value);
        }

        /// <summary>
        /// Expects exactly five arguments: name, width, height, MAC address and callback; with any
        /// other shape nothing is started.
        /// </summary>
        public CefV8Value Start(CefV8Value obj, CefV8Value[] arguments)
        {
            if (arguments.Length == 5
                && arguments[1].IsUInt
                && arguments[2].IsUInt
                && arguments[4].IsFunction)
            {
                var name = arguments[0];
                var width = arguments[1];
                var height = arguments[2];
                var macAddress = arguments[3];
                var callback = arguments[4];

                // A server started by an earlier call is stopped, and its callback released, first.
                if (currentOptions.HasValue)
                    Stop(obj, arguments);
                onMessage?.Dispose();
                onMessage = callback;
                // Removed from CefObjectTracker so this bridge alone disposes it, in Start or
                // Dispose.
                CefObjectTracker.Untrack(onMessage);

                this.StartAirplay(name.GetStringValue(), width.GetUIntValue(), height.GetUIntValue(), macAddress.GetStringValue(), false);
            }

            return null;
        }

        /// <summary>
        /// Disposes the decoder before stopping the native server, so AirplayProcess calls still
        /// arriving see null or a disposed decoder and drop their packets. No mirrorStop message is
        /// posted here. The arguments are not read, which is why Dispose can pass null.
        /// </summary>
        public CefV8Value Stop(CefV8Value obj, CefV8Value[] arguments)
        {
            lock (serverLock)
            {
                DisposeDecoder();

                Airplay.AirPlay.APStopMediaServer();

                currentOptions = null;
            }

            return null;
        }

        private bool DisposeDecoder()
        {
            // Exchange keeps two callers from disposing the same decoder.
            var oldDecoder = Interlocked.Exchange(ref decoder, null);  // <-- atomically detach
            oldDecoder?.Dispose();       // <-- then dispose
            // True only for the caller that detached a decoder.
            return oldDecoder != null;
        }

        /// <summary>
        /// Asks the server to close one remote, named by a non-empty string argument. Nothing
        /// happens without a running server, and exceptions from the native call are caught and
        /// ignored.
        /// </summary>
        public CefV8Value CloseRemote(CefV8Value obj, CefV8Value[] arguments)
        {
            if (arguments.Length == 0 || !arguments[0].IsString)
                return null;

            var remote = arguments[0].GetStringValue();
            if (string.IsNullOrEmpty(remote))
                return null;

            lock (serverLock)
            {
                if (!currentOptions.HasValue)
                    return null;

                try { Airplay.AirPlay.APCloseRemote(remote); }
                catch (Exception) { }
            }

            return null;
        }

        /// <summary>
        /// Needs an object with hostname, mac, name and pk string properties; any missing one
        /// throws ArgumentNullException before AirplayMDns.Serve is called.
        /// </summary>
        public CefV8Value BroadcastMdns(CefV8Value obj, CefV8Value[] arguments)
        {
            if (arguments.Length > 0 && arguments[0].IsObject)
            {
                var options = arguments[0];

                var hostname = CefV8ValueExtensions.GetStringProperty(options, "hostname") ?? throw new ArgumentNullException("hostname is null");
                var mac = CefV8ValueExtensions.GetStringProperty(options, "mac") ?? throw new ArgumentNullException("mac is null");
                var name = CefV8ValueExtensions.GetStringProperty(options, "name") ?? throw new ArgumentNullException("name is null");
                var pk = CefV8ValueExtensions.GetStringProperty(options, "pk") ?? throw new ArgumentNullException("pk is null");
                AirplayMDns.Serve(hostname, mac, name, pk, false);
            }

            return null;
        }

        /// <summary>
        /// Lets page script neuter an ArrayBuffer it has finished with; non-buffer arguments are
        /// ignored.
        /// </summary>
        CefV8Value NeuterArrayBuffer(CefV8Value obj, CefV8Value[] arguments)
        {
            if (arguments.Length >= 1 && arguments[0].IsArrayBuffer)
                arguments[0].NeuterArrayBuffer();

            return null;
        }

        /// <summary>
        /// Base cleanup runs first, then a running server is stopped, and the decoder and the
        /// retained JS callback are released.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            if (disposing)
            {
                if (currentOptions.HasValue)
                    Stop(null, null);
                DisposeDecoder();
                onMessage?.Dispose();
                onMessage = null;
            }
        }
    }
}
