/*
 * REST endpoint state: a synced clock, the base URL, staleness and ban markers, and a ping that
 * returns an optional long.
 */
using TradeApp.Models.TradingSystem;

namespace TradeApp.TradingSystem.Interfaces;

internal interface IRestProvider{
    SyncDateTime SyncDateTime{ get; }
    bool IsRotten{ get; set; }
    string BaseURL{ get; }
    DateTime? BannedUntil{ get; set; }
    Task<long?> PingAsync(bool isLoggable);
}
