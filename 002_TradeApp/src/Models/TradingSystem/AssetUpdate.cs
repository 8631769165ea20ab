/*
 * Carries an asset's new total balance and its change for one connection. It is a plain data
 * holder with no logic of its own.
 */
using System;
using Braroro.Enums;

namespace TradeApp.Models.TradingSystem;

internal sealed class AssetUpdate(string name, AssetType type, decimal newTotalBalance)
{
    public string Name { get; } = name;
    public Guid ConnectionId { get; set; }
    public AssetType Type { get; } = type;
    public decimal NewTotalBalance { get; set; } = newTotalBalance;
    public decimal BalanceChange { get; set; }
}
