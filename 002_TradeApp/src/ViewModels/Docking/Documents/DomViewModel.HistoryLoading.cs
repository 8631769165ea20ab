/*
 * Loads history for the DOM view: five-second cluster history from one of two sources chosen by
 * IsPropMode, a density lifetime snapshot, and a background string pasted from the clipboard. Each
 * cluster load takes a generation number under _clustersLoadLock. Its callbacks, its error logging
 * and the closing EndInit compare that number with the current _clustersLoadGeneration, so a load
 * overtaken by a newer one adds no ticks. Both cluster loaders flatten clusters into (time, price,
 * volume, side) tuples in the symbol's long units and pass each batch to
 * ClustersElements.AddHistoryTicks in one call.
 */
using System;
using System.Resources;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Media;
using Avalonia.Threading;
using ReactiveUI;
using TradeApp.Controls.Render;
using static TradeApp.Core.ProgramCore;
using TradeApp.Core.Render;
using TradeApp.Core.Utils;
using TradeApp.Core.Enums;
using TradeApp.Core.Interfaces;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.History;
using TradeApp.Models.TradingSystem.VolumeDensity;
using TradeApp.TradingSystem.Exchanges;
using TradeApp.TradingSystem.Interfaces;
using static TradeApp.TradingSystem.TradingCore;
using Braroro.Enums;
using Braroro.HistoryService.Protos;
using Braroro.Utils;
using TradeApp.TradingSystem.Exchanges.PropBraroro.MarketData.History;
using System.Collections.Generic;

namespace TradeApp.ViewModels.Docking.Documents;

internal sealed partial class DomViewModel : RenderContextBase, IAssetListener, IWindowViewModel, IBusSender, IRenderObjectModel, IHasConnection, IBusListener, IDockTabProvider, ILinkListener, ILinkSender, ISymbolsSelector, ITickListener, IOrderBookListener, IOrderListener, IPositionListener, IBannedStatusListener, IBatchTickersListener, IFundingInfoListener, IMarkPriceListener, IAuctionInfoListener, IPropBraroroPortfolioListener
{
    private async Task LoadClustersHistoryAsync(TradeApp.Models.TradingSystem.Symbol symbol)
    {
        // The generation is captured per call and compared after every await or callback to tell
        // whether this load is still the latest.
        long loadGeneration;
        lock (_clustersLoadLock)
        {
            // Incrementing and calling BeginInit under one lock keeps the generation order and the
            // BeginInit order the same across concurrent calls.
            loadGeneration = ++_clustersLoadGeneration;
            ClustersElements.BeginInit();
        }
        // With no cancellation source the token is None, so the filter below never matches and a
        // cancellation exception falls through to the general catch.
        var token = _clustersLoadCancellation?.Token ?? CancellationToken.None;
        try
        {
            if (IsPropMode)
            {
                await LoadPropBraroroClustersHistoryAsync(symbol, loadGeneration, token).ConfigureAwait(false);
                return;
            }
            await LoadBraroroClustersHistoryAsync(symbol, loadGeneration, token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception e)
        {
            // Only failures of the current load are logged; a superseded load fails silently.
            if (loadGeneration == Volatile.Read(ref _clustersLoadGeneration)) LogManager.Logging(AppNotification.UnhandledException, e);
        }
        finally
        {
            // Only the load that is still current calls EndInit; a superseded load leaves it to
            // the newer one.
            if (loadGeneration == Volatile.Read(ref _clustersLoadGeneration)) ClustersElements.EndInit();
        }
    }

    private async Task LoadBraroroClustersHistoryAsync(TradeApp.Models.TradingSystem.Symbol symbol, long loadGeneration, CancellationToken token)
    {
        await TradeApp.TradingSystem.TradingCore.HistoryClient.GetClustersRequest(symbol, TradeApp.Core.Enums.TimeFrame.FiveSeconds, clusters =>
        {
            // Batches arriving for a superseded load are dropped before any conversion work.
            if (loadGeneration != Volatile.Read(ref _clustersLoadGeneration)) return;
            List<(DateTime Time, long Price, long Volume, OrderSide Side)> list = [];
            foreach (var c in clusters)
            {
                // Cancellation is checked once per cluster so a large batch stops early.
                token.ThrowIfCancellationRequested();
                var time = Braroro.Utils.DateTimeUtility.ConvertFromMilliseconds(c.TimeMs);
                foreach (var l in c.Levels)
                {
                    var price = symbol.GetLongPrice(Convert.ToDecimal(l.PriceLevel));
                    var buy = symbol.GetLongQuantity(Convert.ToDecimal(l.BuyVolume));
                    var sell = symbol.GetLongQuantity(Convert.ToDecimal(l.SellVolume));
                    // Only non-zero sides are added: a level with buy 3 and sell 0 yields one Buy
                    // entry.
                    if (buy > 0)
                        list.Add((time, price, buy, OrderSide.Buy));
                    if (sell > 0)
                        list.Add((time, price, sell, OrderSide.Sell));
                }
            }
            token.ThrowIfCancellationRequested();
            // Checked again because a newer load may have started while the list was being built.
            if (loadGeneration == Volatile.Read(ref _clustersLoadGeneration)) ClustersElements.AddHistoryTicks(list);
        }, token).ConfigureAwait(false);
    }

    private async Task LoadPropBraroroClustersHistoryAsync(TradeApp.Models.TradingSystem.Symbol symbol, long loadGeneration, CancellationToken token)
    {
        var now = DateTime.UtcNow;
        // The requested range runs from HistoryWindow before now up to now, and both ends are sent
        // as UTC Unix milliseconds.
        var start = now - TradeApp.Windows.DOM.Elements.Clusters.AllClusters.HistoryWindow;

        await ((TradeApp.TradingSystem.Exchanges.PropBraroro.MarketData.PropBraroroMarketDataByTypeProvider)TradeApp.TradingSystem.TradingCore.ExchangeStorage[symbol.Exchange].MarketDataProvider[Braroro.Enums.SymbolType.Unified])
            .RequestClustersAsync(
                symbol,
                TradeApp.Core.Enums.TimeFrame.FiveSeconds,
                new DateTimeOffset(start, TimeSpan.Zero).ToUnixTimeMilliseconds(),
                new DateTimeOffset(now, TimeSpan.Zero).ToUnixTimeMilliseconds(),
                clusters =>
                {
                    if (loadGeneration != Volatile.Read(ref _clustersLoadGeneration)) return;
                    List<(DateTime Time, long Price, long Volume, OrderSide Side)> list = [];
                    int size = clusters.Count;
                    for (int i = 0; i < size; i++)
                    {
                        var c = clusters[i];
                        // Prices arrive as integer steps of the cluster's step, times already in UTC
                        // (the cluster reader converts them); the volume traded at the ask was bought,
                        // at the bid sold.
                        var time = c.Time;
                        // Step is parsed with the invariant culture; for example, level price
                        // 12345 with step 0.01 gives 123.45 before it becomes a long price.
                        var priceStep = Convert.ToDecimal(c.Step, System.Globalization.CultureInfo.InvariantCulture);
                        foreach (var level in c.Items.Values)
                        {
                            var price = symbol.GetLongPrice(level.Price * priceStep);
                            // Unlike the other source, both sides are always added, including zero
                            // volumes, so each level yields exactly two entries.
                            list.Add((time, price, symbol.GetLongQuantity(level.Ask), OrderSide.Buy));
                            list.Add((time, price, symbol.GetLongQuantity(level.Bid), OrderSide.Sell));
                        }
                    }
                    token.ThrowIfCancellationRequested();
                    if (loadGeneration == Volatile.Read(ref _clustersLoadGeneration)) ClustersElements.AddHistoryTicks(list);
                },
                token
            ).ConfigureAwait(false);
    }

    /// <summary>
    /// Fetches the density lifetime snapshot for the current symbol, filters and converts its
    /// levels, and then refreshes the rendered background.
    /// </summary>
    private async Task LoadDensityLifetimeAsync(CancellationToken cancellationToken)
    {
        var symbol = Symbol;
        if (symbol == null) return;
        // A null threshold disables the full-price filter below.
        var priceAbove = GetDensityLifetimeMinFullPriceInUsdFromSymbolType(symbol);
        DensityLifetimeFetchResult result;
        try
        {
            result = await TradeApp.TradingSystem.TradingCore.DensityLifetimeClient
                .GetSnapshotAsync(symbol, priceAbove, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (ObjectDisposedException)
        {
            // A disposed client ends the load quietly, with nothing logged or updated.
            return;
        }
        // Symbol is read again here so that a snapshot fetched for a symbol the user has since
        // left is discarded.
        if (cancellationToken.IsCancellationRequested ||
            !Equals(Symbol, symbol) ||
            result.Status != DensityLifetimeFetchStatus.Success ||
            result.Snapshot == null)
            return;

        var items = new List<DensityLifetimeItem>();
        foreach (var level in result.Snapshot.Levels)
        {
            if (priceAbove.HasValue &&
                level.FullPrice < priceAbove.Value) continue;
            var longPrice = symbol.GetLongPrice(level.Price);
            // Levels whose long price is zero or negative are skipped.
            if (longPrice <= 0) continue;
            // The age comes from the server clock, not the local one: ServerTime 10000 and
            // CreatedTime 4000 give 6000 ms for the formatter.
            var ageMs = result.Snapshot.ServerTime - level.CreatedTime;
            items.Add(new DensityLifetimeItem(longPrice, level.CreatedTime, FormatDensityLifetimeTimeLeft(ageMs), level.FullPrice));
        }
        UpdateDensityLifetimeItems(items);
        // The render version is bumped after the items are replaced, and the redraw is then posted
        // to the UI thread.
        IncrementDensityLifetimeRenderVersion();
        Dispatcher.UIThread.Post(UpdateBackground);
    }

    /// <summary>
    /// An async void method, so every exception after the first await is caught here; it does
    /// nothing unless a paste target is set.
    /// </summary>
    private async void UpdateBackgroundFromClipboard()
    {
        if (_pasteTarget == null)
            return;
        var clipboard = Avalonia.Controls.TopLevel.GetTopLevel(OwnerWindow)?.Clipboard;
        if (clipboard == null)
            return;
        try
        {
            // ConfigureAwait(false) can resume off the UI thread, which is why the property update
            // below is marshalled back with InvokeAsync.
            var text = await clipboard.TryGetTextAsync().ConfigureAwait(false);
            text = TradeApp.Core.Utils.StringUtility.TrimInvisible(text);
            // Text that is empty or only whitespace after trimming is ignored, and the current
            // background stays as it is.
            if (string.IsNullOrWhiteSpace(text))
                return;
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                BackgroundString = text;
                UpdateBackground();
            });
        }
        catch (Exception e)
        {
            LogManager.Logging(AppNotification.AvaloniaException, e);
        }
    }
}
