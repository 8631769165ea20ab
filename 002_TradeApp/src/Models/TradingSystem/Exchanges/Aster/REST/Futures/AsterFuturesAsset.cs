using System.Runtime.Serialization;
using System.Runtime.CompilerServices;
using Braroro.JSON;
using SpanJson;

namespace TradeApp.Models.TradingSystem.Exchanges.Aster.REST.Futures;

/// <summary>
/// Asset
/// <see href="https://developer.aster.com/docs/rest-api/account/#futures-account-balance-v2-user_data"/>
/// </summary>
internal sealed record AsterFuturesAsset
{

    /// <summary>
    /// Asset
    /// </summary>
    [DataMember(Name = "asset")]
    [JsonCustomSerializer(typeof(SpanStringPoolConverter))]
    public string Asset { get; set; } = string.Empty;

    /// <summary>
    /// Unrealized PnL
    /// </summary>
    [DataMember(Name = "unrealizedProfit")]
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal UnrealizedPnl { get; set; }

    /// <summary>
    /// Wallet Balance
    /// </summary>
    [DataMember(Name = "walletBalance")]
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal WalletBalance { get; set; }

    /// <summary>
    /// Available Balance
    /// </summary>
    [DataMember(Name = "availableBalance")]
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal AvailableBalance { get; set; }

}
