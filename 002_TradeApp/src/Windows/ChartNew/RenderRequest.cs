namespace TradeApp.Windows.ChartNew;

/// <summary>
/// A redraw request of one chart layer, shared by the UI and render threads: raised when the layer
/// must be rebuilt, taken once by the render thread, and complete when the rebuilt commands were
/// handed over; pending from the raise until then.
/// </summary>
internal sealed class RenderRequest
{
    private const int Idle = 0, Raised = 1, Taken = 2;
    private int state;

    internal bool IsRaised => Volatile.Read(ref state) == Raised;
    internal bool IsPending => Volatile.Read(ref state) != Idle;

    internal void Raise() => Volatile.Write(ref state, Raised);
    internal void Clear() => Interlocked.CompareExchange(ref state, Idle, Raised);

    /// <summary>True once for a raised request, which stays pending until Complete.</summary>
    internal bool Take() => Interlocked.CompareExchange(ref state, Taken, Raised) == Raised;

    /// <summary>Ends a taken request; a request raised again in the meantime stays raised.</summary>
    internal void Complete() => Interlocked.CompareExchange(ref state, Idle, Taken);
}
