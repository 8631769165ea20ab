/*
 * Loads Hyperliquid spot symbols as a market-data provider fixed to the spot symbol type. The
 * indexer passes every symbol-type lookup back to the exchange's own provider table.
 * GetSymbolsInfoAsync posts the spot-symbols query to /info with a 120-second cap, maps the reply
 * to symbols and binds each one to this provider. Any failure is logged and turns into an empty
 * list.
 */
using TradeApp.Core;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.Hyperliquid.Mappers;
using TradeApp.Models.TradingSystem.Exchanges.Hyperliquid.REST.Spot;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Exchanges.Hyperliquid.MarketData;

internal sealed class HyperliquidSpotMarketDataProvider : HyperliquidBaseMarketDataByTypeProvider
{
    public HyperliquidSpotMarketDataProvider(
        MarketDataProviderType type,
        IExchange exchange,
        HttpMessageHandler? handler = null)
        : base(type, exchange, handler)
    {
        SymbolType = SymbolType.Spot;
    }

    /// <inheritdoc />
    public override IMarketDataProvider this[SymbolType type] => Exchange.MarketDataProvider[type];

    /// <inheritdoc />
    public override async Task<List<Symbol>> GetSymbolsInfoAsync(CancellationTokenSource? cancellationTokenSource = null)
    {
        var restService = RestService;

        // This is true both when restService is null (null != false) and when it is disposed;
        // either way an empty list is returned and no request is sent.
        if (restService?.IsDisposed != false)
        {
            return [];
        }

        try
        {
            // A linked source lets the caller's cancellation abort the request, while CancelAfter
            // below cancels only this copy and never the caller's source.
            using var combinedCts = cancellationTokenSource == null
                ? new CancellationTokenSource()
                : CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token);

            // This caps the whole request at 120 seconds, even when no caller source is passed.
            combinedCts.CancelAfter(TimeSpan.FromSeconds(120));

            var response = await restService
                .SendPublicAsync<HyperliquidSpotSymbolsInfo>(
                    "/info",
                    HttpMethod.Post,
                    combinedCts.Token,
                    null,
                    HyperliquidConsts.GetSpotSymbolsQuery)
                .ConfigureAwait(false);

            var symbols = HyperliquidSymbolMapper.ToSymbols(response, Exchange);
            // Each symbol is bound to this provider before the list is returned, so callers
            // receive symbols that are already initialized.
            symbols.ForEach(a => a.Initialize(this));

            return symbols;
        }
        catch (DefaultRestException restException)
        {
            // C# requires this more specific catch to come before catch (Exception); both branches
            // log the same notification.
            ProgramCore.LogManager.Logging(
                AppNotification.ExchangeGetSymbolsFailed,
                [Type, SymbolType, "MarketData"],
                restException);
        }
        catch (Exception exception)
        {
            ProgramCore.LogManager.Logging(
                AppNotification.ExchangeGetSymbolsFailed,
                [Type, SymbolType, "MarketData"],
                exception);
        }

        // Reached only after one of the catches has logged a failure.
        return [];
    }
}
