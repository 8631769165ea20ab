using System;

namespace TradeApp.Core.Net;

/// <summary>
/// Service call result is a result of a Bridge service call.
/// If return value is <see langword="true"/> or <see cref="CallResult.Success"/> property is true
/// then call has been executed without errors.
/// </summary>
internal sealed class CallResult
{
    /// <summary>
    /// Creates a service call result.
    /// </summary>
    /// <param name="error">Occurred error if any.</param>
    public CallResult(Exception? error)
    {
        Error = error;
    }

    /// <summary>
    /// <see langword="true"/> if service call has been executed without errors.
    /// </summary>
    public bool Success => Error is null;

    /// <summary>
    /// Occurred error if any.
    /// </summary>
    public Exception? Error { get; internal set; }

    /// <summary>
    /// <see langword="true"/> if service call has been executed without errors.
    /// </summary>
    /// <param name="obj">Service call result.</param>
    public static implicit operator bool(CallResult? obj)
    {
        // A null result converts to false, so "if (result)" is failure-safe with no null check.
        return obj?.Success ?? false;
    }
}
