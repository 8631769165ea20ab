using TradeApp.Models.TradingSystem.Exchanges.Bybit.Enums;
using Braroro.JSON;
using SpanJson;
using System.Runtime.Serialization;
using TradeApp.Models.TradingSystem.Exchanges.Bybit.REST;

namespace TradeApp.Models.TradingSystem.Exchanges.Bybit.Socket;

/// <summary>
/// Wallet balance update from the socket stream, with account-wide totals and per-coin entries.
/// </summary>
internal sealed record BybitBalanceMessage
{
    /// <summary>
    /// Account type
    /// </summary>
    [DataMember(Name = "accountType")]
    [JsonCustomSerializer(typeof(SpanEnumFromStringConverter<BybitAccountType>))]
    public BybitAccountType AccountType { get; set; }

    /// <summary>
    /// Used margin equity using USD value. Used for calculating What-If margin for portfolio margin. Consists of available balance of each base coin at its rates after discount.
    /// </summary>
    [DataMember(Name = "totalAvailableBalance")]
    [JsonCustomSerializer(typeof(SpanNullableDecimalConverter))]
    public decimal? TotalAvaiableUsdBalance { get; set; }

    /// <summary>
    /// Account wallet balance using USD value. -Unified account: wallet balance using USD value as margin after discount<br/>
    /// -Normal account: wallet balance using USD value
    /// </summary>
    [DataMember(Name = "totalWalletBalance")]
    [JsonCustomSerializer(typeof(SpanNullableDecimalConverter))]
    public decimal? TotalWalletBalance { get; set; }

    /// <summary>
    /// Coin information array
    /// </summary>
    [DataMember(Name = "coin")]
    public BybitAssetBalance[] Assets { get; set; }

    /// <summary>
    /// Starts with an empty array so Assets is never null when the message has no coin list.
    /// </summary>
    public BybitBalanceMessage()
    {
        Assets = [];
    }
}
