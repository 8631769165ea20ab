using System;
using System.Collections.Generic;
using TradeApp.Core.Enums.Net;

namespace TradeApp.TradingSystem.Exchanges;

/// <summary>
/// Connection settings of a <see cref="WebSocketStream"/>.
/// </summary>
internal sealed class WebSocketSettings
{
    public Uri Uri { get; set; } = null!;
    public ExchangeProxy? Proxy { get; set; }
    public ReconnectPolicy ReconnectPolicy { get; set; } = ReconnectPolicy.ExponentialBackoff;

    /// <summary>
    /// Delay before a reconnect; with exponential backoff, the longest delay.
    /// </summary>
    public TimeSpan ReconnectInterval { get; set; } = TimeSpan.FromSeconds(20);
    public TimeSpan KeepAliveInterval { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// A connection that receives nothing for this long is reconnected; null: never.
    /// </summary>
    public TimeSpan? Timeout { get; set; }

    /// <summary>
    /// A connection is renewed after it has been open this long.
    /// </summary>
    public TimeSpan? MaxAliveInterval { get; set; }
    public Dictionary<string, string> Headers { get; } = new(StringComparer.OrdinalIgnoreCase);
}
