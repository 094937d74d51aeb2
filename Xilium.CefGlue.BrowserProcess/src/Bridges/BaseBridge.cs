/*
 * Lets a CEF frame's JavaScript start .NET work and get the result back on the renderer thread.
 * ExecuteTask awaits the work from the caller's thread and answers through a Node-style callback.
 * ExecutePromise runs the work on the thread pool and settles a promise. Both send their results
 * through PostRenderTask, which enters the frame's V8 context before it touches any V8 value. Each
 * call gets a token linked to the bridge's own source, so Dispose cancels the work. The token is
 * also cancelled once JavaScript has been told the result. After disposal nothing is posted, and
 * pending completions are dropped.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Xilium.CefGlue.BrowserProcess.Bridges
{
    public class BaseBridge : IDisposable
    {
        /// <summary>
        /// The per-call sources in ExecuteTask and ExecutePromise link to this source, and Dispose
        /// cancels it.
        /// </summary>
        readonly CancellationTokenSource cts;

        public bool IsDisposed { get; private set; }
        public CefFrame Frame { get; private set; }
        protected CancellationToken CancellationToken { get; }

        public BaseBridge(CefFrame frame)
        {
            cts = new CancellationTokenSource();
            CancellationToken = cts.Token;
            Frame = frame;
            IsDisposed = false;
        }

        /// <summary>
        /// Enters the frame's context only when it is not already current, and exits only in that
        /// same case, so a caller's own entry is left as it was. If the context cannot be entered,
        /// the method returns a V8 null, which is not a promise.
        /// </summary>
        protected CefV8Value CreatePromiseInContext()
        {
            var ctx = Frame.V8Context;
            bool alreadyEntered = ctx.IsSame(CefV8Context.GetCurrentContext());
            if (!alreadyEntered && !ctx.Enter())
                return CefV8Value.CreateNull();
            try
            {
                var promise = CefV8Value.CreatePromise();
                // Attaching a no-op rejection handler means a later RejectPromise has a handler
                // even when the page never observes the promise.
                var catchFn = promise.GetValue("catch");
                if (catchFn is not null && catchFn.IsFunction)
                {
                    var noop = CefV8Value.CreateFunction("noop", NoopV8Handler.Instance);
                    catchFn.ExecuteFunctionWithContext(ctx, promise, [noop]);
                }
                return promise;
            }
            finally
            {
                if (!alreadyEntered)
                    ctx.Exit();
            }
        }

        /// <summary>
        /// Stateless shared handler that returns undefined and never reports an exception. It
        /// serves as the no-op catch callback.
        /// </summary>
        private sealed class NoopV8Handler : CefV8Handler
        {
            public static readonly NoopV8Handler Instance = new();
            protected override bool Execute(string name, CefV8Value obj, CefV8Value[] arguments, out CefV8Value returnValue, out string exception)
            {
                returnValue = CefV8Value.CreateUndefined();
                exception = null;
                return true;
            }
        }

        /// <summary>
        /// Adapter for work that ignores cancellation: the token is dropped.
        /// </summary>
        public void ExecuteTask(CefV8Value callback, Func<Task<Func<CefV8Value>>> func)
        {
            ExecuteTask(callback, _ => func());
        }

        /// <summary>
        /// Calls callback(error, value) on the renderer thread. On failure the arguments are the
        /// exception text and null; on success they are null and the built value. Because the
        /// method is async void, callers cannot await it.
        /// </summary>
        public async void ExecuteTask(CefV8Value callback, Func<CancellationToken, Task<Func<CefV8Value>>> func)
        {
            if (IsDisposed)
                return;
            Exception funcException = null;
            Func<CefV8Value> valueBuilder = null;
            // Dispose cancels this linked token. It is also cancelled after the callback runs,
            // which fires anything func registered on it.
            using var localCts = CancellationTokenSource.CreateLinkedTokenSource(CancellationToken);
            try
            {
                valueBuilder = await func(localCts.Token);
            }
            catch (Exception ex)
            {
                funcException = ex;
            }
            // Checked again, since the bridge may have been disposed while func was awaited.
            if (IsDisposed)
                return;
            await PostRenderTask(context =>
            {
                try
                {
                    if (callback is not null && callback.IsFunction)
                    {
                        if (funcException is not null)
                        {
                            callback.ExecuteFunctionWithContext(context, null, [
                                CefV8Value.CreateString(funcException.ToString()),
                                CefV8Value.CreateNull()
                            ]);
                        }
                        else
                        {
                            try
                            {
                                // The value is built here, inside the entered context, because V8
                                // values must be created on the renderer thread. A null builder
                                // yields JavaScript null, and a builder that throws sends its
                                // exception text as the error instead.
                                var value = valueBuilder?.Invoke() ?? CefV8Value.CreateNull();
                                callback.ExecuteFunctionWithContext(context, null, [
                                CefV8Value.CreateNull(),
                                value
                            ]);
                            }
                            catch (Exception ex)
                            {
                                callback.ExecuteFunctionWithContext(context, null, [
                                 CefV8Value.CreateString(ex.ToString()),
                                 CefV8Value.CreateNull()
                             ]);
                            }
                        }
                    }
                }
                finally
                {
                    localCts.Cancel();
                }
            });
        }
        /// <summary>
        /// Returns the promise at once and settles it later on the renderer thread: resolved with
        /// the built value, or rejected with the exception text. For example, if func throws
        /// InvalidOperationException, RejectPromise receives that exception's ToString().
        /// </summary>
        public CefV8Value ExecutePromise(Func<CancellationToken, Task<Func<CefV8Value>>> func)
        {
            var promise = CreatePromiseInContext();
            // Once the bridge is disposed, the promise comes back unsettled and func never runs.
            if (IsDisposed)
                return promise;
            _ = Task.Run(async () =>
            {
                Exception funcException = null;
                Func<CefV8Value> valueBuilder = null;
                using var localCts = CancellationTokenSource.CreateLinkedTokenSource(CancellationToken);
                try
                {
                    valueBuilder = await func(localCts.Token);
                }
                catch (Exception ex)
                {
                    funcException = ex;
                }
                // After disposal the promise stays pending. The using statement still disposes
                // localCts.
                if (IsDisposed)
                    return;
                try
                {
                    await PostRenderTask(ctx =>
                    {
                        try
                        {
                            if (funcException is not null)
                            {
                                promise.RejectPromise(funcException.ToString());
                            }
                            else
                            {
                                try
                                {
                                    var value = valueBuilder?.Invoke() ?? CefV8Value.CreateNull();
                                    promise.ResolvePromise(value);
                                }
                                catch (Exception ex)
                                {
                                    promise.RejectPromise(ex.ToString());
                                }
                            }
                        }
                        finally
                        {
                            localCts.Cancel();
                        }
                    });
                }
                catch (Exception tcsEx)
                {
                    // If the posted action itself threw, a second post tries to reject with the
                    // failure text, and any error from that is swallowed.
                    try { await PostRenderTask(ctx => promise.RejectPromise($"PostRenderTask failed: {tcsEx}")); } catch { }
                }
                // Also reached when PostRenderTask completes false without running the action, so
                // the token is cancelled on every path past the disposal check.
                localCts.Cancel();
            });
            return promise;
        }
        /// <summary>
        /// Adapter for work without a result: the null builder resolves the promise with JavaScript
        /// null.
        /// </summary>
        public CefV8Value ExecutePromise(Func<CancellationToken, Task> func)
        {
            return ExecutePromise(async ct =>
            {
                await func(ct);
                return null;
            });
        }
        /// <summary>
        /// Synchronous adapter; func still runs on the thread pool through ExecutePromise.
        /// </summary>
        public CefV8Value ExecutePromise(Action<CancellationToken> func)
        {
            return ExecutePromise(ct =>
            {
                func(ct);
                return Task.FromResult<Func<CefV8Value>>(null);
            });
        }
        public CefV8Value ExecutePromise(Func<CancellationToken, Func<CefV8Value>> func)
        {
            return ExecutePromise(ct => Task.FromResult(func(ct)));
        }

        /// <summary>
        /// Builds the message on the renderer thread and passes it to messageCallback when one is
        /// given. The token handed to messageCreator is cancelled in the finally block, so anything
        /// registered on it runs after JavaScript has received the message, or after messageCreator
        /// throws.
        /// </summary>
        protected void PostCallback(Func<CancellationToken, CefV8Value> messageCreator, CefV8Value messageCallback = null)
        {
            var localCts = new CancellationTokenSource();
            if (IsDisposed)
                return;
            _ = PostRenderTask(messageContext =>
            {
                try
                {
                    var msg = messageCreator(localCts.Token);
                    if (messageContext is not null && messageCallback is not null)
                    {
                        messageCallback.ExecuteFunction(null, [msg]);
                    }
                }
                finally
                {
                    localCts.Cancel();
                }
            });
        }
        /// <summary>
        /// postJsCall is registered on that token, so it receives the message only after
        /// messageCallback has returned.
        /// </summary>
        protected void PostCallback(Func<CefV8Value> messageCreator, CefV8Value messageCallback = null, Action<CefV8Value> postJsCall = null)
        {
            PostCallback(token =>
            {
                var msg = messageCreator();
                if (postJsCall != null)
                    token.Register(() => postJsCall(msg));
                return msg;
            }, messageCallback);
        }

        /// <summary>
        /// Builds one message and passes the same value to each callback in turn, then to
        /// postJsCall. A callback that throws stops the remaining ones and skips postJsCall; the
        /// failure surfaces only in the discarded task.
        /// </summary>
        protected void PostCallbacks(Func<CefV8Value> messageCreator, IEnumerable<CefV8Value> messageCallbacks, Action<CefV8Value> postJsCall = null)
        {
            if (IsDisposed)
                return;
            _ = PostRenderTask(messageContext =>
            {
                var msg = messageCreator();
                foreach (var messageCallback in messageCallbacks)
                {
                    messageCallback.ExecuteFunction(null, [msg]);
                }
                postJsCall?.Invoke(msg);
            });
        }

        /// <summary>
        /// Runs action on the renderer thread after delay milliseconds. The task completes true
        /// when the action ran. It completes false when the bridge was disposed (checked both
        /// before posting and when the task runs) or when the frame is no longer valid. It faults
        /// with any exception the action throws.
        /// </summary>
        protected Task PostRenderTask(Action<CefV8Context> action, long delay = 0)
        {
            var tcs = new TaskCompletionSource<bool>();

            if (IsDisposed)
            {
                tcs.TrySetResult(false);
                return tcs.Task;
            }

            ActionTask.PostTask(CefThreadId.Renderer, () =>
            {
                if (IsDisposed)
                {
                    tcs.TrySetResult(false);
                    return;
                }

                try
                {
                    if (!Frame.IsValid)
                    {
                        tcs.TrySetResult(false);
                        return;
                    }

                    var ctx = Frame.V8Context;
                    ctx.Enter();
                    try
                    {
                        action(ctx);
                        tcs.TrySetResult(true);
                    }
                    finally
                    {
                        // Exiting in finally keeps an exception from action from leaving the
                        // context entered.
                        ctx.Exit();
                    }
                }
                catch (Exception ex)
                {
                    tcs.TrySetException(ex);
                }
            }, delay);

            return tcs.Task;
        }
        /// <summary>
        /// Safe to call more than once. Only the managed path cancels and disposes the source,
        /// while the flag is set on either path.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!IsDisposed)
            {
                if (disposing)
                {
                    // Cancelling before disposing lets every linked per-call token run its
                    // callbacks first.
                    cts.Cancel();
                    cts.Dispose();
                }
                IsDisposed = true;
            }
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
