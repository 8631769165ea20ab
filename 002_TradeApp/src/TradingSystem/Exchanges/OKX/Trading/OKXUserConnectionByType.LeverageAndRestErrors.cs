/*
 * Handles replies for the OKX user connection. A leverage reply is matched to a futures symbol and
 * compared with the account's stored leverage. If they differ, the value is stored, capped at the
 * account's upper bound, and announced to the DOM view keyed by the symbol's hash. The order-size
 * estimate combines the last price, the taker fee rate for the instrument type, the leverage and
 * the free balance. REST failures disconnect the owner on one API code before the exception is
 * processed as usual.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using Newtonsoft.Json;
using TradeApp.Core;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Net;
using TradeApp.Models.Exceptions;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.Models.TradingSystem.Exchanges.OKX;
using TradeApp.Models.TradingSystem.Exchanges.OKX.Enums;
using TradeApp.Models.TradingSystem.Exchanges.OKX.Mappers;
using TradeApp.Models.TradingSystem.Exchanges.OKX.REST;
using TradeApp.Models.TradingSystem.Leverages;
using TradeApp.Models.TradingSystem.Messages;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Messages;
using TradeApp.ViewModels.Docking.Documents;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Exchanges.OKX.Trading;

internal partial class OKXUserConnectionByType : IExchangeUserConnectionByType
{
    static OKXUserConnectionByType()
    {
        // Keys match case-insensitively, and the single entry sets the order type to conditional.
        algoPendingParameters = new(StringComparer.OrdinalIgnoreCase)
        {
            { "ordType", "conditional" }
        };
    }

    #region Private Methods


    private void OnLeverageResponse(OKXLeverageResponse response)
    {
        if (response is null || !response.Leverage.HasValue)
            return;

        Symbol? symbol = Exchange.SymbolStorage[response.Symbol, SymbolType.Future];

        if (symbol is null)

            return;

        decimal? changedLeverage = Owner.Account.GetCurrentLeverage(symbol);

        // A null stored leverage also counts as a change, so the first reply for a symbol is
        // always recorded.
        if (changedLeverage != response.Leverage)
        {
            var bounds = Owner.Account.GetLeverageBounds(symbol);

            // The stored value is capped by the bound, while the message below carries the value
            // reported in the response.
            Owner.Account.AddOrUpdateLeverage(symbol, null, null, Math.Min(bounds.MaxLeverage, response.Leverage!.Value), false, LeverageSetupType.User);

            ProgramCore.BusService.SendMessage(this, typeof(DomViewModel),
                new LeverageChangedMessage(symbol, Owner, response.Leverage!.Value),
                    symbol.GetHashCode());
        }
    }

    private decimal? GetMaxOrderSize(
        Symbol symbol,
        decimal leverage,
        decimal availableUsdt,
        bool isBase)
    {
        // 1. текущая цена
        var lastPrice = symbol.LastTick?.Price ?? symbol.LastTicker?.LastPrice;
        if (lastPrice is null)
            return null;

        if (!instrumentFeeRates.TryGetValue(
                OKXEnumConverters.ConvertSymbolType(symbol.Type, symbol.ContractType == ContractType.Timed),
                out var feeRate))
        {
            return null;
        }

        // A negative balance is clamped to zero, which makes the computed size zero.
        availableUsdt = availableUsdt < 0 ? 0 : availableUsdt;


        var instPrice = symbol.GetRealPrice(lastPrice.Value); // ctVal, lotSz в номинале

        if (instPrice == 0)
            return null;

        // This divisor sets aside fees. With a taker rate of 0.0005 and leverage 10, it is 0.01 +
        // 0.9995 = 1.0095.
        var cost = 2 * feeRate.TakerFeeRate * leverage + (1 - feeRate.TakerFeeRate);
        cost = cost == 0 ? 1 : cost;

        // 3. цена в «монетах» и отступ
        var size = Math.Floor((availableUsdt * leverage / cost) / instPrice / symbol.StepSize) * symbol.StepSize * instPrice;

        return isBase
            ? size
            : size / instPrice;

    }

    private void OnRestException(DefaultRestException exception, string apiPath, Symbol symbol, Order? order, object? parameters)
    {
        if (exception.ApiException?.Code == 11001)
        {
            Owner.DisconnectAsync();
        }

        exception.ProcessException(ExchangeType, SymbolType, this, apiPath, symbol, order, parameters);
    }

    #endregion Private Methods
}
