namespace TradeApp.Controls.Render;

/// <summary>
/// Bounds the compositor's retry of a frame whose copies stay rejected. A copy failure asks for
/// the frame again; past <see cref="MaxCopyRetries"/> rejections of the same frame the retry gives
/// up, asking for a republication exactly once.
/// </summary>
internal sealed class CopyRetryPolicy
{
    internal const int MaxCopyRetries = 3;

    /// <summary>
    /// Counts failures for the frame in Frame only; a new frame number resets it.
    /// </summary>
    private int Failures;
    private long Frame;

    internal CopyRetryAction Complete(long frame, bool copied)
    {
        if (Frame != frame)
        {
            Frame = frame;
            Failures = 0;
        }

        if (copied)
        {
            return CopyRetryAction.None;
        }

        Failures++;

        // With 3 retries, failures 1-3 retry, the 4th republishes, and later ones do nothing.
        if (Failures <= MaxCopyRetries)
        {
            return CopyRetryAction.Retry;
        }

        return Failures == MaxCopyRetries + 1
            ? CopyRetryAction.Republish
            : CopyRetryAction.None;
    }

    internal enum CopyRetryAction
    {
        None,
        Retry,
        Republish
    }
}
