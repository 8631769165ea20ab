/*
 * Handles futures REST errors by narrowing the account's trading permissions, and marks the user
 * connection as connected once every tracked websocket has confirmed its required channels and the
 * account is initialized. It also sizes the largest order that a USD margin amount allows at a
 * given leverage, using cached risk tiers, fee rates and the symbol's funding rate, and maps the
 * futures account to an asset.
 */
using System.Net.WebSockets;
using TradeApp.Core;
using TradeApp.Core.Net;
using TradeApp.Models.Exceptions;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.GateIo;
using TradeApp.Models.TradingSystem.Exchanges.GateIo.Enums;
using TradeApp.Models.TradingSystem.Exchanges.GateIo.Mappers;
using TradeApp.Models.TradingSystem.Exchanges.GateIo.REST.Futures;
using TradeApp.Models.TradingSystem.Exchanges.GateIo.Socket.Futures;
using TradeApp.TradingSystem.Extensions;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;
using Braroro.Utils;
using WebSocketState = TradeApp.Core.Net.WebSocketState;

namespace TradeApp.TradingSystem.Exchanges.GateIo.Trading;

#pragma warning disable CA1848
internal sealed partial class GateIoFuturesUserConnection : IExchangeUserConnectionByType
{
    private void HandleRestException(DefaultRestException exception, string? method = null, Symbol? symbol = null, Order? order = null, object? data = null)
    {
        // A missing futures permission is not passed to the general handler; it only strips
        // futures from the account, keeping Spot when Spot or All was granted and otherwise
        // disabling trading.
        if (exception.Message.Contains("does not have futures permission", StringComparison.Ordinal))
        {
            switch (Owner.Account.Permissions)
            {
                case TradingPermissionType.Spot:
                case TradingPermissionType.All:
                    Owner.Account.Permissions = TradingPermissionType.Spot;
                    break;
                case TradingPermissionType.Unknown:
                case TradingPermissionType.Disabled:
                case TradingPermissionType.Futures:
                    Owner.Account.Permissions = TradingPermissionType.Disabled;
                    break;
            }

            return;
        }

        exception.ProcessException(ExchangeType, SymbolType, this, method, symbol, order, data);
    }

    private void SetSubscribedIfAllRequiredChannelsConfirmed()
    {
        // Only the number of confirmed channels is compared with the number of required ones, per
        // socket.
        if (_webSocketStates.Values.Any(state => state.ConfirmedChannels.Count != state.RequiredChannels.Count))
        {
            return;
        }

        foreach (var state in _webSocketStates.Values)
        {
            // Stops each socket's confirmation timer and resets its reconnection counter once
            // every socket is confirmed.
            state?.ConfirmationTimer?.Change(Timeout.Infinite, Timeout.Infinite);
            state?.ReconnectionCount = 0;
        }

        _openOrderSubscriptionStatus = PrivateSocketStatus.Connected;

        // Only a connection that is still connecting or reconnecting is switched over and logged,
        // so later confirmations do not log it again.
        if (Status is ConnectionStatus.Connecting or ConnectionStatus.Reconnecting)
        {
            UpdateAccountCanTradeAndConnectionStatus();

            ProgramCore.LogManager.Logging(AppNotification.UserConnectionByTypeConnected,
                new object[] { SymbolType.GetDescription(), Owner.Settings.Title, Owner.Type });
        }
    }

    private void UpdateAccountCanTradeAndConnectionStatus()
    {
        // Both the order subscription and account initialization are needed before the status
        // changes.
        if (_openOrderSubscriptionStatus is not PrivateSocketStatus.Connected || !_isAccountInitialized)
        {
            return;
        }

        // Both branches end Connected; only AccountCanTrade reflects whether the account's
        // permissions cover this symbol type.
        if (Owner.Account.Permissions.HasPermission(SymbolType))
        {
            AccountCanTrade = true;
            Status = ConnectionStatus.Connected;
        }
        else
        {
            AccountCanTrade = false;
            Status = ConnectionStatus.Connected;
        }
    }

    private decimal? CalculateMaxLeverage(Symbol symbol, decimal leverage, decimal usdMarginAmount, bool settleInQuote)
    {
        // Null is returned whenever risk tiers, a price, a fee rate or a funding rate is missing.
        if (_riskTiers?.TryGetValue(symbol, out var contractRiskTiers) != true)
        {
            return null;
        }

        var maxQuoteMarginAmount = 0m;

        var price = symbol.LastTick?.Price ?? symbol.LastTicker?.LastPrice;
        if (price is null || _feeRates?.TryGetValue(symbol, out var feeRate) != true)
        {
            return null;
        }

        var realPrice = symbol.GetRealPrice(price.Value);

        var fundingRate = symbol.FundingRate;
        if (fundingRate is null)
        {
            return null;
        }

        // Example: leverage 10, taker fee 0.0005 (added twice) and funding 0.0001 give 0.1011; 100
        // USD at real price 50000 with step 0.001 floors to 0.019 base, or 950 quote.
        var rateWithLeverage = (decimal.One / leverage) + feeRate!.TakerFeeRate + feeRate.TakerFeeRate + fundingRate.Value;
        var baseMarginAmount = Math.Floor(usdMarginAmount / rateWithLeverage / realPrice / symbol.StepSize) * symbol.StepSize;
        maxQuoteMarginAmount = baseMarginAmount * realPrice;

        if (contractRiskTiers.Values.Count > 0)
        {
            // Uses the first tier whose max leverage reaches the requested leverage, or the last
            // tier if none does, and caps the quote amount at its risk limit.
            var contractData = contractRiskTiers.Values.FirstOrDefault(x => x.MaxLeverage >= leverage) ?? contractRiskTiers.Values.Last();
            var maxUsdtMarginAmount = Math.Min(maxQuoteMarginAmount, contractData.RiskLimit);

            // Without quote settlement, the capped quote amount is converted back to base units.
            return settleInQuote ? maxUsdtMarginAmount : maxUsdtMarginAmount / realPrice;
        }

        return settleInQuote ? maxQuoteMarginAmount : baseMarginAmount;
    }

    private Asset MapAccountToAsset(GateIoFuturesAccount account)
    {
        return GateAccountMapper.ToAsset(account, Exchange, AssetType.Future);
    }
}
