/*
 * Keeps a Hyperliquid account's spot balances and open orders in step with the exchange by posting
 * "/info" queries for the spot clearinghouse state and all mid prices. Initialization clears the
 * spot part of the shared account and the mid-price map, then loads balances, open orders and mids
 * in turn before applying them. A pass can be abandoned and rerun whenever NeedRestartInitialize
 * is set. UpdateAssetsAsync later refreshes only balances, pricing them from the mids cached
 * during initialization, and broadcasts the account on the message bus.
 */
using System.Globalization;
using System.Net.Http;
using TradeApp.Core;
using TradeApp.Core.Utils;
using TradeApp.Models.Exceptions;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.Hyperliquid.Mappers;
using TradeApp.Models.TradingSystem.Exchanges.Hyperliquid.REST;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Exchanges.Hyperliquid.Trading;

internal sealed class HyperliquidSpotUserConnection : HyperliquidBaseUserConnection
{
    /// <summary>
    /// Fixed request bodies, shared by every instance; only the "type" entry selects which info
    /// query the endpoint answers.
    /// </summary>
    private static readonly Dictionary<string, object> SpotClearinghouseStateBody = new(StringComparer.OrdinalIgnoreCase) { { "type", "spotClearinghouseState" } };
    private static readonly Dictionary<string, object> AllMidsBody = new(StringComparer.OrdinalIgnoreCase) { { "type", "allMids" } };

    public HyperliquidSpotUserConnection(IExchangeUserConnection owner, HttpMessageHandler? handler = null)
        : base(owner, handler)
    {
    }

    public override SymbolType SymbolType => SymbolType.Spot;

    /// <summary>
    /// Leverage is ignored: the spot limit is the total balance of the symbol's quote asset, or
    /// null when the account holds no such spot asset.
    /// </summary>
    public override decimal? GetMaxPurchasingPower(Symbol symbol, decimal? leverage)
    {
        return Owner.Account.GetAsset(symbol.QuoteAsset, AssetType.Spot)?.TotalBalance;
    }

    public override async Task<bool> UpdateAssetsAsync()
    {
        // A null result means no request was sent or it failed and was already reported, so the
        // account stays untouched and false is returned.
        var balances = await LoadBalancesAsync().ConfigureAwait(false);
        if (balances == null)
            return false;

        var assets = new List<Asset>(balances.Balances.Length);
        foreach (var balanceItem in balances.Balances)
        {
            var asset = HyperliquidAccountMapper.ToAsset(balanceItem);
            // Mids are not reloaded here, so USD values come from the prices cached at the last
            // initialization; assets with no mid keep whatever the mapper set.
            if (AssetsMidsPrices.TryGetValue(asset.Name, out var price))
                asset.ValueInUsd = price;

            assets.Add(asset);
        }

        Owner.Account.Append(assets);
        // Each call sends the whole account on the bus with a fresh id.
        ProgramCore.BusService.SendMessage(this, TradingCore.TradingSystem, Owner.Account, GuidUtility.GenerateNotCryptoQualityGuid());
        return true;
    }

    protected override async Task<bool> InitializeExchangeDataAsync(CancellationTokenSource? cancellationTokenSource = null)
    {
        IsInitializing = true;

        try
        {
            // Repeats full passes until one finishes with NeedRestartInitialize still false.
            while (true)
            {
                // The flag is cleared before the pass, so only a request raised during this pass
                // triggers another one.
                NeedRestartInitialize = false;

                // Spot account data and cached mids are wiped first so a rerun pass does not
                // append onto the previous pass's results.
                Owner.Account.ClearAccount(SymbolType);
                AssetsMidsPrices.Clear();

                try
                {
                    // The three loads run one after another, not in parallel, each sharing the
                    // caller's cancellation source.
                    var balances = await LoadSafeAsync(LoadBalancesAsync, cancellationTokenSource).ConfigureAwait(false);
                    var openOrders = await LoadSafeAsync(LoadOpenOrdersAsync, cancellationTokenSource).ConfigureAwait(false);
                    var midsMap = await LoadSafeAsync(LoadMidsMapAsync, cancellationTokenSource).ConfigureAwait(false);

                    await OnInitializeLoadSuccessAsync(balances, openOrders, midsMap, cancellationTokenSource).ConfigureAwait(false);
                }
                catch (RestartInitializeException)
                { }

                if (NeedRestartInitialize)
                    continue;

                break;
            }

            return true;
        }
        catch (InitializeException)
        {
            return false;
        }
        finally
        {
            IsInitializing = false;
        }
    }

    private async Task<HyperliquidBalances?> LoadBalancesAsync(CancellationTokenSource? cancellationTokenSource = null)
    {
        // Sends nothing and returns null when the REST service is missing or disposed.
        if (RestService?.IsDisposed ?? true)
            return null;

        try
        {
            // Linking keeps caller cancellation in effect, while the 120-second CancelAfter caps
            // the request either way.
            using var linked = cancellationTokenSource == null ? new CancellationTokenSource() : CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token);
            linked.CancelAfter(TimeSpan.FromSeconds(120));

            return await RestService.SendAddressedAsync<HyperliquidBalances>(
                    "/info",
                    HttpMethod.Post,
                    SyncDateTime,
                    45000,
                    linked.Token,
                    SpotClearinghouseStateBody)
                .ConfigureAwait(false);
        }
        catch (DefaultRestException requestException)
        {
            requestException.ProcessException(ExchangeType, SymbolType, this);
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeLoadAccountFailed, [Owner.Type, SymbolType, Owner.Settings.Title], ex);
        }

        return null;
    }

    private Task OnInitializeLoadSuccessAsync(HyperliquidBalances balances,
        IEnumerable<HyperliquidOrder> openOrders,
        Dictionary<string, string> mids,
        CancellationTokenSource? cancellationTokenSource = null)
    {
        // Each mid string is parsed with NumberStyles.Any in the app's default culture, so
        // "64000.5" under key "BTC" caches 64000.5; values that do not parse are skipped.
        foreach (var mid in mids)
        {
            if (decimal.TryParse(mid.Value, NumberStyles.Any, CultureInfoUtility.DefaultCultureInfo, out var price))
                AssetsMidsPrices.TryAdd(mid.Key, price);
        }

        // Checkpoints between stages let a restart request abandon the pass before more data is
        // appended.
        ThrowIfNeedRestartInitialize();

        var assets = new List<Asset>();
        foreach (var balanceItem in balances.Balances)
        {
            var asset = HyperliquidAccountMapper.ToAsset(balanceItem);
            if (AssetsMidsPrices.TryGetValue(asset.Name, out var price))
                asset.ValueInUsd = price;

            assets.Add(asset);
        }

        Owner.Account.Append(assets);

        ThrowIfNeedRestartInitialize();

        foreach (var o in openOrders)
        {
            var order = HyperliquidOrderMapper.ToOrder(o, Exchange, SymbolType);
            // Orders the mapper cannot convert are dropped rather than failing the pass.
            if (order == null)
                continue;

            // Each order is tagged with the owning root connection's id before it joins the
            // account.
            order.ExchangeConnectionID = Owner.ID;
            Owner.Account.Append(order);
        }

        ThrowIfNeedRestartInitialize();

        // All work is synchronous, so an already completed task is returned.
        return Task.CompletedTask;
    }

    private async Task<Dictionary<string, string>?> LoadMidsMapAsync(CancellationTokenSource? cancellationTokenSource = null)
    {
        if (RestService?.IsDisposed ?? true)
            return null;

        try
        {
            using var linked = cancellationTokenSource == null ? new CancellationTokenSource() : CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token);
            linked.CancelAfter(TimeSpan.FromSeconds(120));

            return await RestService.SendAddressedAsync<Dictionary<string, string>>(
                    "/info",
                    HttpMethod.Post,
                    SyncDateTime,
                    45000,
                    linked.Token,
                    AllMidsBody)
                .ConfigureAwait(false);
        }
        catch (DefaultRestException requestException)
        {
            requestException.ProcessException(ExchangeType, SymbolType, this);
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeLoadAccountFailed, [Owner.Type, SymbolType, Owner.Settings.Title], ex);
        }

        return null;
    }
}
