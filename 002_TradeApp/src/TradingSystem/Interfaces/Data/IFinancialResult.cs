/*
 * Declares a dated, per-symbol fee and financial result record bound to a connection through
 * ConnectionId.
 */
using System;

namespace TradeApp.TradingSystem.Interfaces.Data
{
    interface IFinancialResult
    {
        Guid ConnectionId { get; set; }

        ISymbol Symbol { get; }

        DateTime Date { get; }

        decimal Fee { get; }
        decimal FinRes { get; }
    }
}
