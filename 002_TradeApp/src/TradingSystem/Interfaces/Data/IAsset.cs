/*
 * Declares one balance entry of an account, identified by Name and AssetType and bound to a
 * connection through ConnectionId.
 */
using System;
using TradeApp.Core.Interfaces;
using TradeApp.TradingSystem;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Interfaces.Data
{
    interface IAsset : IMappable<IAsset>
    {
        string Name { get; }

        Guid ConnectionId { get; set; }

        AssetType Type { get; }

        decimal TotalBalance { get; set; }

        decimal AvailableBalance { get; set; }

        /// <summary>
        /// LockedBalance has no setter, unlike TotalBalance and AvailableBalance.
        /// </summary>
        decimal LockedBalance { get; }

        decimal UnrealizedPnl { get; set; }
    }
}
