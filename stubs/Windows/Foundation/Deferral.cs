/*
 * Stand-in for Windows.Foundation.Deferral: a handler that takes one holds its event open until
 * it disposes it.
 */
namespace Windows.Foundation;

public sealed class Deferral : IDisposable
{
    private readonly Action complete;

    internal Deferral(Action complete) => this.complete = complete;

    public void Dispose() => complete();
}
