/*
 * Declares private state flags, a lock and two small helpers for the OKX user connection. The lock
 * guards the moment the socket checker's token source and task are read and set to null. The REST
 * error overload passes a bare exception on to the full handler with no API path, symbol or order.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.OKX.Enums;
using TradeApp.Models.TradingSystem.Exchanges.OKX.REST;
using TradeApp.Core.Net;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Exchanges.OKX.Trading;

// The few flags and helpers that only the pieces use.
internal partial class OKXUserConnectionByType
{
    private bool isDisposed;
    private bool isInitialized;
    private bool _isAccountDataInitializing;
    private bool _isAccountDataReinitializeRequested;
    private bool _isAccountCantTradeErrorRaised;
    private readonly Lock socketCheckLock = new();
    private CancellationTokenSource? cachedDataUpdaterCancellationTokenSource;

    // REST failures without a request context go to OnRestException (LeverageAndRestErrors).
    private void OnRestException(DefaultRestException exception) => OnRestException(exception, null!, null!, null, null);
    /// <summary>
    /// Returns the symbol name as is, with no trimming or mapping.
    /// </summary>
    private static string GetClearSymbol(Symbol symbol) => symbol.Name;
}
