using TradeApp.Models.TradingSystem;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Braroro.OpenInterest;

/// <summary>
/// Fired after OI history loads or live OI render completes for a (symbol, tf).
/// Drives delivery of candles to subscribers once DataReady flag is also set.
/// </summary>
internal sealed record OiDataReadyNotification(Symbol Symbol, KlineIntervalType TimeFrame, bool IsHistory = false);
