using System;
using TradeApp.Core.Interfaces;
using Braroro.Enums;

namespace TradeApp.Models.TradingSystem;

/// <summary>
/// Класс, описывающий реальный доступный баланс актива
/// </summary>
internal sealed class Asset(string name, AssetType type, decimal totalBalance, decimal availableBalance, decimal valueInUsd = 0) : IMappable<Asset>
{
    public string Name { get; } = name;
    public Guid ConnectionId { get; set; }
    public AssetType Type { get; } = type;
    /// <summary>
    /// Полный баланс монеты, что на счету
    /// </summary>
    public decimal TotalBalance {get; set;} = totalBalance;
    /// <summary>
    /// Follows TotalBalance and ValueInUsd live; for 2 units at 30000 it is 60000.
    /// </summary>
    public decimal TotalBalanceUsd => TotalBalance * ValueInUsd;
    /// <summary>
    /// Доступный баланс на данный момент, т.е. за вычетом ордеров и тд, что заблокирован
    /// </summary>
    public decimal AvailableBalance { get; set; } = availableBalance;
    /// <summary>
    /// Сколько заблокировано
    /// </summary>
    public decimal LockedBalance => TotalBalance - AvailableBalance;
    public decimal UnrealizedPnl { get; set; }
    public decimal ValueInUsd { get; set; } = valueInUsd;

    /// <summary>
    /// Copies only the balance fields; Name, Type and ConnectionId of the destination stay as they
    /// are.
    /// </summary>
    public void Map(Asset destination)
    {
        destination.TotalBalance = TotalBalance;
        destination.AvailableBalance = AvailableBalance;
        destination.UnrealizedPnl = UnrealizedPnl;
        destination.ValueInUsd = ValueInUsd;
    }
}
