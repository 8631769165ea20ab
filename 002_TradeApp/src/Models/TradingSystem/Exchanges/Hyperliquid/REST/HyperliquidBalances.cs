/*
 * Wraps the array of balance items found under the JSON key "balances".
 */
using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.Exchanges.Hyperliquid.REST;

/// <summary>
///     Список балансов.
/// </summary>
internal sealed record HyperliquidBalances
{
    [DataMember(Name = "balances")]
    public HyperliquidBalanceItem[] Balances { get; set; }

    public HyperliquidBalances()
    {
        // Starts as an empty array so Balances is not null before assignment.
        Balances = [];
    }
}
