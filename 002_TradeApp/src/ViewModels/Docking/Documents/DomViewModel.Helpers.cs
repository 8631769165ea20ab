/*
 * Supports the view model's price-ladder rendering with conversions, render-option preparation,
 * teardown and small nested value types. Zoom, spread-percent and stop-loss/take-profit
 * calculations combine the owner window height, the quote row height, the symbol scale step and
 * the best ask and bid, and fall back to fixed defaults when any of these is missing. Funding and
 * mark-price helpers only fill fields on the DomRenderOptions they receive, for the renderer to
 * draw. The hide routine waits one second before disposing the window, the selector and every
 * cached paint.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Mixins;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.HighPerformance.Enumerables;
using Newtonsoft.Json.Linq;
using ReactiveUI;
using SharpHook;
using SkiaSharp;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.RateLimiting;
using System.Threading.Tasks;
using System.Timers;
using TradeApp.Controls.DOM;
using TradeApp.Controls.DOM.Settings;
using TradeApp.Controls.Render;
using TradeApp.Controls.SymbolsSelector;
using TradeApp.Core;
using TradeApp.Core.Enums;
using TradeApp.Core.Extensions;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Render;
using TradeApp.Core.SoundNotifications;
using TradeApp.Models.Configuration.DOM;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.BraroroLK.Teams;
using TradeApp.TradingSystem;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.Windows.DOM;
using TradeApp.Windows.DOM.Elements;
using TradeApp.Windows.DOM.Elements.Deals;
using TradeApp.Windows.DOM.Elements.Quotes;
using Symbol = TradeApp.Models.TradingSystem.Symbol;
using Braroro;
using Braroro.Enums;

namespace TradeApp.ViewModels.Docking.Documents;

internal sealed partial class DomViewModel : RenderContextBase, IAssetListener, IWindowViewModel, IBusSender,
  IRenderObjectModel, IHasConnection, IBusListener, IDockTabProvider, ILinkListener, ILinkSender,
  ISymbolsSelector,
  ITickListener,
  IOrderBookListener,
  IOrderListener,
  IPositionListener,
  IBannedStatusListener,
  IBatchTickersListener,
  IFundingInfoListener,
  IMarkPriceListener,
  IAuctionInfoListener,
  IPropBraroroPortfolioListener
{
  /// <summary>
  /// Maps a positive zoom delta to a scale clamped to 0.01..100. It uses the view's own BestAsk +
  /// BestBid, a sum roughly twice the mid price, and falls back to the symbol's order book until
  /// the local book has started and received an update. Example: delta 1, SymbolScalePrice 10,
  /// height 1000, price sum 200000, row height 20 gives 1*10*1000*100 / (200000*20) = 0.25.
  /// </summary>
  private decimal ApplyZoom(int delta)
  {
    Symbol symbol = Symbol;
    Rect? bounds = OwnerWindow?.Bounds;

    // Валидация
    if (symbol == null || !bounds.HasValue || bounds.Value.Height == 0 || symbol.TickSize <= 0 || delta <= 0)
      return 0.01m;

    // Получаем лучшую цену
    long marketPrice = BestAsk + BestBid;
    if (!IsOrderbookStarted || _lastUpdateId == 0 || marketPrice <= 0)
      marketPrice = symbol.OrderBook.BestAsk + symbol.OrderBook.BestBid;

    if (marketPrice <= 0)
      return 0.01m;

    // A zero QuoteElementHeight or a decimal overflow throws here, and the catch turns it into the
    // minimum scale 0.01.
    try
    {
      decimal scaleFactor = (decimal)((long)delta * SymbolScalePrice) * (decimal)bounds.Value.Height * 100 /
        (marketPrice * QuoteElementHeight);

      return Math.Min(100, Math.Max(0.01m, scaleFactor));
    }
    catch
    {
      return 0.01m;
    }
  }

  /// <summary>
  /// Преобразует SpreadPercent в Scale для текущего экрана
  /// </summary>
  /// <param name="spreadPercent">Процент (например 0.1 для 0.1%)</param>
  /// <returns>Scale для UserSettings</returns>
  private int SpreadPercentToScale(decimal spreadPercent)
  {
    Symbol symbol = Symbol;
    Rect? bounds = OwnerWindow?.Bounds;

    // Валидация
    if (symbol == null || !bounds.HasValue || bounds.Value.Height == 0 || symbol.TickSize <= 0 || spreadPercent <= 0)
      return UserSettings.ScalePrice;

    // Example: ask+bid 200000, spreadPercent 0.1, row height 20, window height 1000 gives
    // 200000*0.1/100 = 200, then *20/1000 = 4 price units. Divided by SymbolScalePrice 10 this is
    // 0.4 ticks, which rounds up to a scale of 1. Any failure returns the current
    // UserSettings.ScalePrice unchanged.
    try
    {
      // Получаем цену
      long currentPrice = symbol.OrderBook.BestAsk + symbol.OrderBook.BestBid;
      if (currentPrice <= 0 || SymbolScalePrice <= 0)
        return UserSettings.ScalePrice;

      // Процент экрана в ценовом эквиваленте
      // (currentPrice * spreadPercent / 100) × (pixels / totalHeight)
      decimal priceRangeForPercent = (decimal)currentPrice * spreadPercent / 100 *
        QuoteElementHeight / (decimal)bounds.Value.Height;

      // Количество ценовых уровней
      // Округляем ВВЕРХ чтобы гарантировать покрытие всего процента
      decimal ticksNeeded = priceRangeForPercent / (decimal)SymbolScalePrice;

      // Минимум 1, округляем ВВЕРХ
      return Math.Max(1, (int)Math.Ceiling(ticksNeeded));
    }
    catch
    {
      return UserSettings.ScalePrice;
    }
  }

  /// <summary>
  /// Рассчитывает процент StopLoss/TakeProfit для текущего состояния DOM
  /// </summary>
  /// <param name="slTpLevels">Количество уровней SL/TP (целое число)</param>
  /// <returns>Процент SL/TP, или null если недостаточно данных</returns>
  private decimal? CalculateSlTpPercent(int slTpLevels)
  {
    // Валидация входных
    Symbol symbol = Symbol;
    // The result is the percent distance from the ask, rounded up to the SL/TP step, to the
    // highest price level that would be visible on screen. It is 0 when that level is not above
    // the ask.
    Rect? bounds = OwnerWindow?.Bounds;

    if (symbol == null || !bounds.HasValue || bounds.Value.Height == 0 || slTpLevels <= 0 ||
        QuoteElementHeight <= 0 || SymbolScalePrice <= 0)
      return null;

    // Получаем стакан
    long bestAsk = symbol.OrderBook.BestAsk;
    long bestBid = symbol.OrderBook.BestBid;

    // Вычисляем цену SL/TP
    long slTpPriceDelta = (long)slTpLevels * SymbolScalePrice;

    // Защита от нулевого шага
    if (slTpPriceDelta <= 0)
      return null;

    // Округляем до самых ближних цен для SL/TP
    long maxAsk, minBid;
    // Example: ask 1005, bid 995, step 10 gives minBid 990 and maxAsk 1000, plus one step because
    // 1005 is not on the grid, so maxAsk is 1010.
    if (bestAsk > 0 && bestBid > 0)
    {
      // Ближнее округление: bestAsk/bestBid - стакан не пустой
      minBid = bestBid / slTpPriceDelta * slTpPriceDelta;
      maxAsk = bestAsk / slTpPriceDelta * slTpPriceDelta;
      if (bestAsk % slTpPriceDelta != 0)
        maxAsk = maxAsk + slTpPriceDelta; // +1 шаг для ask
    }
    else
    {
      // Стакан пустой - используем ближние bestAsk/bestBid
      maxAsk = BestAsk;
      minBid = BestBid;

      // Rejects non-positive proxy prices and the long extremes before they reach the centre and
      // percent arithmetic.
      if (maxAsk <= 0 || minBid <= 0 || maxAsk == long.MaxValue || minBid == long.MinValue)
        return null;
    }

    // Центр уровней SL/TP
    long centerPrice;
    if (bestAsk > 0 && bestBid > 0)
      centerPrice = (bestAsk + bestBid) / 2 / slTpPriceDelta * slTpPriceDelta; // Округляем вниз к цене на шаге
    else
      // Стакан пустой - центр между лучшими ценами прокси
      centerPrice = (maxAsk + minBid) / 2 / slTpPriceDelta * slTpPriceDelta; // Округляем вниз к цене на шаге

    // For height 1000 and row height 20, totalLevels is 50 + 2 = 52, so the loop visits offsets
    // -26..25 around the centre.
    int halfHeight = (int)Math.Ceiling(bounds.Value.Height / 2.0d);
    int totalLevels = (int)Math.Ceiling(bounds.Value.Height / (double)QuoteElementHeight) + 2;
    int loopStart = -totalLevels / 2;
    int loopEnd = totalLevels / 2;
    // Despite its name, this keeps the highest visible price, because the test below is price >
    // minVisible.
    long minVisible = long.MinValue;

    for (int i = loopStart; i < loopEnd; i++)
    {
      long price = centerPrice + i * slTpPriceDelta;
      if (price <= 0) continue; // Защита от нулевых цен

      int screenY = PriceToY(centerPrice, slTpPriceDelta, price, halfHeight) - QuoteElementHalfHeight;

      // Условия видимости
      bool isVisible = screenY + QuoteElementHeight > 0 && screenY < bounds.Value.Height;

      // Ищем минимальный ВИДИМЫЙ уровень
      if (isVisible && price > minVisible) minVisible = price;
    }

    // Проверки
    if (minVisible <= maxAsk)
      return 0m;

    // Example: highest visible level 1100 and maxAsk 1010 give (1100-1010)*100/1010, about 8.91
    // percent.
    return (decimal)(minVisible - maxAsk) * 100 / maxAsk;
  }

  private void DrawFundingLevelAndCountdown(DomRenderOptions options, Symbol symbol)
  {
    // Валидация
    if (symbol == null)
      return;

    // Извлекаем данные
    decimal? fundingRate = symbol.FundingRate;
    long? nextFundingTimeMs = symbol.NextFundingTime;
    // Even if the configured threshold is null or lower, at least 0.1 percent is used.
    decimal minFundingPercent =
      Math.Max(ProgramCore.ConfigManager.DOM.FundingPercent ?? 0.1m, 0.1m); // минимальный |FundingRate| в процентах

    if (fundingRate == null || nextFundingTimeMs == null)
      return;

    long currentTimeMs = TradingCore.GetFastUnixTimeMs();
    // Nothing is drawn once the funding time has passed.
    if (currentTimeMs > nextFundingTimeMs)
      return;

    // funding rate в процентах
    decimal fundingPercent = fundingRate.Value * 100;

    // Отображаем только если |FundingRate| больше порогового значения
    if (Math.Abs(fundingPercent) < minFundingPercent)
      return;

    // Вычисляем оставшееся время
    long remainingMs = nextFundingTimeMs.Value - currentTimeMs;

    // Проверяем временное окно отображения ("time to funding")
    switch (ProgramCore.ConfigManager.DOM.TimeToFunding)
    {
      // Mode values that this switch does not match leave the display window unrestricted.
      case TimeToFundingMode.Before15Minutes:
        if (remainingMs > 900000) // 15 минут = 900 000 мс
          return;
        break;
      case TimeToFundingMode.Before5Minutes:
        if (remainingMs > 300000) // 5 минут = 300 000 мс
          return;
        break;
      case TimeToFundingMode.NotSet:
        return;
    }

    options.ShouldRenderFundingLevel = true;
    // currentMidPrice + (funding rate * currentMidPrice)
    long fundingIndicatedPrice = (long)((decimal)((BestAsk + BestBid) / 2) * (1 + fundingRate.Value));
    options.FundingLevelY = PriceToY(options.MiddlePrice, options.ScalePrice, fundingIndicatedPrice,
      options.MiddleY);
    // Example: a rate of 0.001234 is 0.1234 percent and renders as "0.12%".
    options.FundingPercentText = Math.Round(fundingPercent, 2, MidpointRounding.ToEven)
      .ToString("0.##'%'", CultureInfo.InvariantCulture);
    // Only the minutes and seconds are shown, so 125000 ms renders as "02:05". Within the 15- or
    // 5-minute windows no hour part is lost.
    options.FundingRemainingTimeText = TimeSpan.FromMilliseconds(remainingMs)
      .ToString(@"mm\:ss", CultureInfo.InvariantCulture);
  }

  /// <summary>
  /// Shows how far the mark price is above or below the last trade, in percent. Example: mark 1010
  /// and last trade 1000 give "+1.00%".
  /// </summary>
  private void DrawMarkPriceDelta(DomRenderOptions options, Symbol symbol)
  {
    // Валидация: только для фьючерсов
    if (symbol?.Type != SymbolType.Future)
      return;

    // Не расчитывать, если выключено в настройках
    if (!UserSettings.GeneralConfig.ShowMarkPriceDelta)
      return;

    // Извлекаем данные
    long? markPrice = symbol.MarkPrice;
    long? lastTradePrice = symbol.LastTick?.Price;

    if (markPrice == null || markPrice.Value <= 0 ||
        lastTradePrice == null || lastTradePrice <= 0)
      return;

    // Расчет: (markPrice - lastTradePrice) * 100 / lastTradePrice
    decimal markPriceDelta = (decimal)(markPrice.Value - lastTradePrice.Value) * 100 / lastTradePrice.Value;

    // Рендеринг
    options.ShouldRenderMarkPriceDelta = true;
    options.MarkPriceDeltaText = Math.Round(markPriceDelta, 2, MidpointRounding.ToEven)
      .ToString("+0.00;-0.00;0.00", CultureInfo.InvariantCulture) + "%";
  }

  /// <summary>
  /// Timer-style handler that re-centres the window only while the last rendered frame included the
  /// funding level.
  /// </summary>
  private void UpdateMiddleIfFunding(object sender, long time)
  {
    if (LastRenderOptions == null || !LastRenderOptions.ShouldRenderFundingLevel)
      return;

    OwnerWindow?.UpdateMiddle();
  }

  /// <summary>
  /// Spot symbols store the value as a percent of purchasing power. Example: 250 of 1000 is stored
  /// as 25. Other types store a multiple of purchasing power, 0.25 here, and only when a Leverage
  /// array exists. A zero purchasing power stores 0.
  /// </summary>
  private void SaveVolumeValue(VolumesConfig volumes, int header, decimal currentPurchasingPower,
    decimal value)
  {
    Symbol symbol = Symbol;
    if (symbol == null)
      return;

    if (symbol.Type == SymbolType.Spot)
      volumes.Volumes[LocalVolumeModeType.PercentFromPurchasingPower][header] = currentPurchasingPower == 0
        ? 0
        : Math.Round(value / currentPurchasingPower * 100, 2, MidpointRounding.ToEven);
    else if (volumes.Volumes.TryGetValue(LocalVolumeModeType.Leverage, out decimal[] arr))
      arr[header] = currentPurchasingPower == 0
        ? 0
        : Math.Round(value / currentPurchasingPower, 2, MidpointRounding.ToEven);
  }

  /// <summary>
  /// Uses the same scaling as SaveVolumeValue so a value read back matches what was stored, with
  /// purchasing power from GetPurchasingPower(false).
  /// </summary>
  private decimal CalculateVolumePercent(decimal value)
  {
    decimal purchasingPower = GetPurchasingPower(false);
    Symbol symbol = Symbol;
    if (purchasingPower == 0 || symbol == null)
      return 0;

    return symbol.Type == SymbolType.Spot
      ? Math.Round(value / purchasingPower * 100, 2, MidpointRounding.ToEven)
      : Math.Round(value / purchasingPower, 2, MidpointRounding.ToEven);
  }

  /// <summary>
  /// A price at or below best bid is Bid, a price strictly between bid and ask is Spread, and
  /// anything else is Ask. With an empty book where both are 0, every positive price classifies as
  /// Ask.
  /// </summary>
  private QuoteType GetQuoteType(Symbol symbol, long adjustedPrice)
  {
    long bestBid = symbol.OrderBook.BestBid;
    long bestAsk = symbol.OrderBook.BestAsk;

    if (adjustedPrice <= bestBid)
      return QuoteType.Bid;

    if (adjustedPrice < bestAsk)
      return QuoteType.Spread;

    return QuoteType.Ask;
  }

  /// <summary>
  /// Reference equality drops deals that arrive for a symbol this view has since switched away
  /// from, or after disposal.
  /// </summary>
  private void TriggerNotificationIfSymbolMatches(DealElement x, Symbol symbol)
  {
    if (!_isDisposed && ReferenceEquals(Symbol, symbol))
      ProgramCore.NotificationProvider.TriggerLargePrintNotification(x, symbol, this);
  }

  private bool CheckHasOrderBookUpdates()
  {
    // TryPeek checks the channel without consuming a message, so the reader still sees it.
    return (TickMessages?.Reader.TryPeek(out _) ?? false) || _hasPendingOrderBookUpdates;
  }

  /// <summary>
  /// Runs as async void, so every exception is caught and logged rather than escaping.
  /// ConfigureAwait(true) resumes on the captured context, so the window calls after the delay run
  /// there.
  /// </summary>
  private async void ProcessHideWindow()
  {
    try
    {
      await Task.Delay(1000).ConfigureAwait(true);
      IndicatorWindow.Hide();
      IndicatorWindow.UpdateOwner(null);
      OwnerWindow?.Dispose();
      SymbolsSelectorViewModel?.Dispose();
      // TryRemove ensures each paint is disposed at most once, even if another thread removes the
      // same key concurrently.
      foreach (var key in DrawPaints.Keys)
        if (DrawPaints.TryRemove(key, out var paint))
          paint.Dispose();

      foreach (var key in TextPaints.Keys)
        if (TextPaints.TryRemove(key, out var paint))
          paint.Dispose();

      foreach (var key in FillPaints.Keys)
        if (FillPaints.TryRemove(key, out var paint))
          paint.Dispose();

      foreach (long key in BlendPaints.Keys)
        if (BlendPaints.TryRemove(key, out var paint))
          paint.Dispose();
    }
    catch (Exception ex)
    {
      ProgramCore.LogManager.Logging(AppNotification.AvaloniaException, ex);
    }
  }

  private void EditClick()
  {
    if (Symbol == null)
      return;

    // The resubscribe task is not awaited, so the scale sync message is sent without waiting for
    // the new order book.
    Symbol.Owner.ResubscribeOrderBookAsync(Symbol);
    SendScaleSyncMessage();
  }

  private void CloseAllSelectorsAndPopups()
  {
    ChangeTimeFramePopupVisibility(false);
    ChangeScalePopupVisibility(false);
    ChangeLeveragesPopupVisibility(false);
  }

  /// <summary>
  /// Сбрасывает счётчик и загружает данные кластеров.
  /// </summary>
  private void ClusteringLoad()
  {
    // Resetting the posted flag atomically lets the next price-level flush be scheduled after the
    // rebuild.
    Interlocked.Exchange(ref _priceLevelFlushPosted, 0);
    NeedRebuildClustes = true;
  }

  private bool SupportsSymbolType(IExchangeUserConnection item)
  {
    // Requires Symbol to be non-null, since its Type is read without a check.
    return item.GetUserConnection(Symbol.Type) != null;
  }

  private bool IsSelectedConnection(IExchangeUserConnection item)
  {
    return item.ID == _savedConnectionId;
  }

  /// <summary>
  /// Disposable value used in a using block that clears the audit action name and id on exit, only
  /// when created with resetOnDispose true. A default instance does nothing on Dispose.
  /// </summary>
  private readonly struct PendingResetScope : IDisposable
  {
    private readonly DomViewModel _owner;
    private readonly bool _resetOnDispose;

    public PendingResetScope(DomViewModel owner, bool resetOnDispose)
    {
      _owner = owner;
      _resetOnDispose = resetOnDispose;
    }

    public void Dispose()
    {
      if (_resetOnDispose)
      {
        _owner._auditActionName = null;
        _owner._auditActionId = Guid.Empty;
      }
    }
  }

  /// <summary>
  /// Immutable price, time and text triple.
  /// </summary>
  private readonly struct RangeListItem
  {
    public RangeListItem(long price, DateTimeOffset time, string text)
    {
      Price = price;
      Time = time;
      Text = text;
    }

    public long Price { get; }
    public DateTimeOffset Time { get; }
    public string Text { get; }
  }

  /// <summary>
  /// Holds the set of price levels currently present per side: asks ascending, bids descending.
  /// Only the parameterless constructor allocates the sets, so a default instance has null sets and
  /// any member would throw.
  /// </summary>
  private readonly struct OrderBookPriceSet
  {
    private readonly SortedSet<long> _askPrices;
    private readonly SortedSet<long> _bidPrices;

    public OrderBookPriceSet()
    {
      _askPrices = new SortedSet<long>();
      _bidPrices = new SortedSet<long>(new DescendingComparer());
    }

    /// <summary>
    /// Last element of the descending bid set is the smallest bid. Returns 0 when the set is empty.
    /// </summary>
    public long LowestBid
    {
      get
      {
        if (_bidPrices.Count != 0)
          return Enumerable.Last<long>(_bidPrices);

        return 0L;
      }
    }

    /// <summary>
    /// Last element of the ascending ask set is the largest ask. Returns 0 when the set is empty.
    /// </summary>
    public long HighestAsk
    {
      get
      {
        if (_askPrices.Count != 0)
          return Enumerable.Last<long>(_askPrices);

        return 0L;
      }
    }

    public void Apply(OrderBookUpdate update)
    {
      if (update.IsSnapshot)
      {
        // A snapshot replaces both sides entirely, while a delta only edits the listed levels.
        ApplySnapshot(update);
        return;
      }

      ApplyDelta(update);
    }

    public void Clear()
    {
      _askPrices.Clear();
      _bidPrices.Clear();
    }

    private void ApplySnapshot(OrderBookUpdate update)
    {
      Clear();
      UpdateLevels(_askPrices, update.Asks);
      UpdateLevels(_bidPrices, update.Bids);
    }

    private void ApplyDelta(OrderBookUpdate update)
    {
      UpdateLevels(_askPrices, update.Asks);
      UpdateLevels(_bidPrices, update.Bids);
    }

    private void UpdateLevels(SortedSet<long> prices, OrderBookEntry[] entries)
    {
      // A zero quantity removes the level and any other quantity keeps it. Adding a price already
      // present leaves the set unchanged.
      foreach (OrderBookEntry orderBookEntry in entries)
        if (orderBookEntry.Quantity != 0L)
          prices.Add(orderBookEntry.Price);
        else
          prices.Remove(orderBookEntry.Price);
    }

    private sealed class DescendingComparer : IComparer<long>
    {
      public int Compare(long x, long y)
      {
        // Negating long.CompareTo, which returns -1, 0 or 1, reverses the order for the bid side.
        return x.CompareTo(y) * -1;
      }
    }
  }
}
