/*
 * Builds the renderer-side CEF application from the custom schemes, passing them to CommonCefApp.
 * It answers CEF's request for a render process handler with a RenderProcessHandler created once
 * with the app.
 */
using Xilium.CefGlue.Common.Shared;

namespace Xilium.CefGlue.BrowserProcess
{
    /// <summary>
    /// Represents a Cef application instance for the renderer process that registers custom schemes
    /// and supplies the render process handler.
    /// </summary>
    /// <param name="customSchemes">An array of custom scheme definitions to register with the application, enabling support for non-standard URL
    /// protocols.</param>
    internal class RendererCefApp(CustomScheme[] customSchemes) : CommonCefApp(customSchemes)
    {
        /// <summary>
        /// Held in a field so every GetRenderProcessHandler call returns the same handler instance.
        /// </summary>
        private readonly CefRenderProcessHandler _renderProcessHandler = new Handlers.RenderProcessHandler();

        protected override CefRenderProcessHandler GetRenderProcessHandler()
        {
            return _renderProcessHandler;
        }
    }
}
