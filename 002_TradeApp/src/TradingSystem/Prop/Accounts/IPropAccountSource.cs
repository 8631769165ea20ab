/*
 * Exposes prop account portfolios and signals when that list changes.
 */
using System.Collections.Generic;

namespace TradeApp.TradingSystem.Prop.Accounts;

interface IPropAccountSource
{
    event System.EventHandler AccountsChanged;

    IReadOnlyList<PropAccountPortfolio> Accounts { get; }
}
