/*
 * Tracks one WebSocket connection's login and channel-confirmation progress: confirmed channel
 * names collect in a set and validity compares them with the required list. ResetSocketState
 * clears progress for a new attempt, and Dispose stops the confirmation timer.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;

namespace TradeApp.Core.Net;

internal sealed class WebSocketState : IDisposable
{
    internal const int MaxReconnectionAmount = 3;

    public WebSocketState(IList<string> requiredChannels)
    {
        NeedAuthentication = true;
        // Ordinal matching is case-sensitive, and a repeated confirmation of one name counts once.
        ConfirmedChannels = new HashSet<string>(StringComparer.Ordinal);
        RequiredChannels = new ReadOnlyCollection<string>(requiredChannels);
    }

    public bool IsAuthenticated { get; set; }
    public bool NeedAuthentication { get; set; }
    public HashSet<string> ConfirmedChannels { get; }
    public ReadOnlyCollection<string> RequiredChannels { get; }
    public Timer? ConfirmationTimer { get; set; }
    public int ReconnectionCount { get; set; }
    public bool IsDisposed { get; private set; }

    /// <summary>
    /// Dispose cancels channel confirmation timer and prevents timer callback outside 
    /// try/catch that can error
    /// </summary>
    public void Dispose()
    {
        IsDisposed = true;
        ConfirmationTimer?.Dispose();
    }

    internal bool IsSocketStateValid()
    {
        // Only counts are compared, so with two required channels any two distinct confirmed names
        // pass, and with none required and no login needed the state is valid at once.
        if (NeedAuthentication)
            return IsAuthenticated && ConfirmedChannels.Count == RequiredChannels.Count;

        return ConfirmedChannels.Count == RequiredChannels.Count;
    }

    internal void ResetSocketState()
    {
        // ReconnectionCount and NeedAuthentication are kept across a reset.
        IsAuthenticated = false;
        // -1 disables the timer so its callback is not invoked
        ConfirmationTimer?.Change(-1, -1);
        ConfirmedChannels.Clear();
    }
}
