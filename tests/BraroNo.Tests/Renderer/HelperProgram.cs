using Xilium.CefGlue;

namespace BraroNo.Tests.Renderer;

/// <summary>
/// The test assembly's entry point, so that it can be the program whose renderer helper the
/// browser end starts (`dotnet BraroNo.Tests.dll --type=renderer ...`), as the main program is.
/// With --audio-sender the helper's main frame sends AudioBridge's messages instead.
/// </summary>
public static class HelperProgram
{
    public static int Main(string[] args)
        => !args.Any(a => a.StartsWith("--type=")) ? 0
            : args.Contains("--audio-sender") ? CefRuntime.ExecuteProcess(new CefMainArgs(args), new AudioSender(), 0)
            : Xilium.CefGlue.BrowserProcess.SubprocessEntry.Run(args);

    /// <summary>
    /// AudioBridge's SetSpeakersMuted(true), SetRoomMicrophoneZeroed(true) and
    /// SetGlobalAudioFilter({enabled: true, attenLimDb: 12.5, postFilterBeta: 0.25}) as it sends them
    /// (the bridge needs Core Audio and is not in the build), then "AudioSent".
    /// </summary>
    private sealed class AudioSender : CefApp
    {
        protected override CefRenderProcessHandler GetRenderProcessHandler() => new Handler();

        private sealed class Handler : CefRenderProcessHandler
        {
            protected override void OnContextCreated(CefBrowser browser, CefFrame frame, CefV8Context context)
            {
                void Send(string name, Action<CefListValue> fill)
                {
                    var message = CefProcessMessage.Create(name);
                    fill(message.Arguments);
                    frame.SendProcessMessage(CefProcessId.Browser, message);
                }
                Send("SetSpeakersMuted", a => a.SetBool(0, true));
                Send("SetRoomMicrophoneZeroed", a => a.SetBool(0, true));
                Send("SetGlobalAudioFilter", a => { a.SetBool(0, true); a.SetDouble(1, 12.5); a.SetDouble(2, 0.25); });
                Send("AudioSent", _ => { });
            }
        }
    }
}
