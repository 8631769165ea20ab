/*
 * Holds the listenKey string from a REST response, which stays empty when the key is absent.
 */
using System.Runtime.Serialization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TradeApp.Models.TradingSystem.Exchanges.Binance.REST;

sealed record BinanceListenKey
{
    [DataMember(Name = "listenKey")] public string ListenKey { get; set; } = string.Empty;
}
