using System;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Channels;
using System.Timers;
using System.Xml.Linq;
using Avalonia;
using Avalonia.Threading;
using TradeApp.Controls;
using TradeApp.Controls.Docking.Tabs;
using TradeApp.Controls.Render;
using TradeApp.Core;
using TradeApp.Core.Configuration;
using TradeApp.Core.Docking;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Utils;
using TradeApp.Models.Configuration.App;
using TradeApp.Models.Configuration.App.Enums;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.PriceLevels;
using TradeApp.TradingSystem;
using TradeApp.TradingSystem.Trading;
using TradeApp.Windows.Chart.Drawings;
using TradeApp.Windows.ChartNew;
using TradeApp.Windows.ChartNew.Elements;
using TradeApp.Windows.ChartNew.Settings;
using System.Runtime.InteropServices.JavaScript;
using System.Security.Cryptography.X509Certificates;
using Window = Avalonia.Controls.Window;
using Xilium.CefGlue.Common.Events;
using Braroro.Enums;
using Avalonia.Input;
using Braroro.Utils;
using static System.Net.Mime.MediaTypeNames;
using Image = Avalonia.Controls.Image;
using Application = Avalonia.Application;

namespace TradeApp.ViewModels.Docking.Documents;

internal sealed partial class ChartViewModelNew : WindowDocument, 
    TradeApp.Controls.Render.IRenderObjectModel, IWindowViewModel, IDisposable, TradeApp.Core.Interfaces.ISymbolsSelector, IHasConnection, IBusSender, IBusListener, ILinkListener, IDockTabProvider, TradeApp.TradingSystem.Interfaces.ITickListener, TradeApp.Core.Interfaces.IBannedStatusListener, TradeApp.TradingSystem.Interfaces.ITradeListener, TradeApp.TradingSystem.Interfaces.IBatchTickersListener, IChartViewModel, TradeApp.TradingSystem.Interfaces.IOrderListener, TradeApp.Core.Interfaces.IOpenInterestListener
{ 
    
	/// <summary>
/// Метод проверяет на необходимость добавления подписки на отображаемый тикер при разгруппировке и. обновляет KeyFrame при изменении типа и интервала
/// </summary>
public void UpdateAdditionalSubscribes()
{
	// Prop mode never takes extra subscriptions, so the stored map and the kline channel stay as
	// they were.
	if (IsPropMode) return;
	var oldAdditionalSubscribers = _additionalSubscribers;
	var newAdditionalSubscribers = EnsureRequiredSubscribes(oldAdditionalSubscribers);
	foreach (var item in newAdditionalSubscribers)
	{
		// Only symbols missing from the previous map get a Trades subscription, and only while
		// their exchange's market-data socket is connected. Symbols kept from the last call are
		// not subscribed a second time.
		if (!oldAdditionalSubscribers.ContainsKey(item.Key) && TradingCore.ExchangeStorage[item.Key.Exchange].MarketDataProvider.Status == ConnectionStatus.Connected)
		{
			item.Key.CombinedSubscribeAsync(new SubscriptionParams(SubscriptionType.Trades), OwnerWindow == null);
			// The status handler is attached once per newly added symbol, on the same condition as
			// the subscribe call above.
			item.Key.Owner.OnSocketStatusChanged += OnSocketStatusChanged;
		}
	}
    
	// A different count already means the key frame has to be rebuilt, so the per-key interval
	// comparison is skipped.
	var needUpdatekeyFrame = oldAdditionalSubscribers.Count != newAdditionalSubscribers.Count;
	// Проверяем интервалы
	if (!needUpdatekeyFrame)
	{
		foreach (var item in newAdditionalSubscribers)
		{
			// Если старый интервал тот же, пропускаем итерацию
			if (oldAdditionalSubscribers.TryGetValue(item.Key, out var a) && TimeFrameCountsEqual(a, item.Value)) continue;
			// Если нет - выставляем флаг и выходим из цикла 
			needUpdatekeyFrame = true;
			break;
		}
	}
	var needUpdateSubscription = needUpdatekeyFrame || _forceSubscriptionUpdate;
	if (needUpdateSubscription)
	{
		// Bumping the generation before the channel is drained and the klines are cleared marks
		// any update still in flight from the previous subscription set as belonging to an older
		// generation.
		Interlocked.Increment(ref _subscriptionGeneration);
		// This drops queued kline updates so nothing from the old set reaches the cleared
		// dictionary.
		while (_viewportCachePrefetchChannel.Reader.TryRead(out _)) { }
		lock (_subscribedKlinesLock) _subscribedKlines.Clear();
		// The forced update applies once. Resetting the flag here keeps the next call from
		// resubscribing again when nothing has changed.
		_forceSubscriptionUpdate = false;
	}
	
	// The map has to be replaced before QueueViewportCachePrefetchRequests runs, because that method
	// works on _additionalSubscribers.
	_additionalSubscribers = newAdditionalSubscribers;
	
	if (needUpdateSubscription)
		QueueViewportCachePrefetchRequests();
    
	// Проверяем главный тикер на изменение условий обновления свечей
	foreach (var symbol in _additionalSubscribers)
	{
		// Every symbol whose hash differs from ConditionHash overwrites AdditionalConditionHash,
		// so when there are several, the last one in enumeration order wins.
		if (symbol.Key.GetHashCode() != ConditionHash)
			AdditionalConditionHash = symbol.Key.GetHashCode();
	}
	
	if (OwnerWindow is { } w) w.NeedUpdateLabels = true;
}

/// <summary>
/// Метод форсирует обновление свечей и истории
/// </summary>
public void SetUpdate()
{
	// This marks the history as loaded and forces a data refresh. When a window is attached, the
	// next GetRenderOptions call also produces a key frame.
	Klines.HistotyLoaded = true;
	NeedUpdateData = true;
	if (OwnerWindow is { } w)
	{
		// _forceKeyFrame is read and reset inside GetRenderOptions, so the request is used up by
		// the next frame.
		_forceKeyFrame = true;
		w.NeedKeyFrame = true;
	}
}
    
/// <summary>
/// Starts drawing on the control that now owns the chart: the data is taken again and a key frame
/// is asked for.
/// </summary>
internal void Start()
{
	NeedUpdateData = true;
	if (OwnerWindow is { } w)
		w.NeedKeyFrame = true;
}

/// <summary>
/// Метод отвечает за обновление темы по умолчанию
/// </summary>
/// <param name="theme"></param>
internal static void UpdateDefaultTheme(VChartThemeType theme)
{
	switch (theme)
	{
		// The custom theme goes through InitUserTheme. Theme types not listed in this switch are
		// ignored.
		case VChartThemeType.Custom:
			InitUserTheme(ThemeSettings.Instance);
			break;
		case VChartThemeType.Light:
		case VChartThemeType.Asphalt:
		case VChartThemeType.Obsidian:
		case VChartThemeType.Graphite:
			var av = ConfigManager.GetAvaloniaTheme(theme);
			// The TryGetValue result is not checked, so ApplyThemeSettings can receive a null dictionary
			// when the theme key is missing.
			Application.Current!.Resources.ThemeDictionaries.TryGetValue(av, out var avi);
			ApplyThemeSettings(theme, av, avi);
			break;
	}
}

internal static void InitUserTheme(ThemeSettings theme) { }

/// <summary>
/// Метод отвечает за активацию графика (произвольное изменение состояния графика)
/// </summary>
internal void Activate()
{
	_isAlerted = false;
	var signalLevels = Symbol?.PriceLevels;
	// Only an animated level set is reset. The alert-reset event is raised once, on the
	// transition.
	if (signalLevels is { IsAnimated: true })
	{
		signalLevels.IsAnimated = false;
		TradingCore.ExchangeStorage.RaiseSymbolAlertsReset(Symbol);
	}

	_tab?.ResetAlertedState();
	// The alert state is also cleared on the tab document that owns this chart, if there is one.
	DockFactory.FindOwner<TabDocumentViewModel>(this)?.ResetAlertedState();
}

/// <summary>
/// Метод отвечает за копирование настроек из другого объекта
/// </summary>
/// <param name="source"></param>
internal void CopyFrom(ChartViewModelNew source)
{
	// Symbol identity is copied as a hash, an exchange and a connection id rather than as a
	// reference. An empty string stands for "no connection".
	if (source.Symbol is { } symbol)
	{
		_symbolHash = symbol.GetHashCode();
		_symbolExchange = symbol.Exchange;
		_connectionId = source.ActiveConnection?.ID.ToString() ?? string.Empty;
	}

	Title = source.Title;
	TimeFrame = source.TimeFrame;
	SpacingIndex = source.SpacingIndex;
	CurrentIndexWidth = source.CurrentIndexWidth;
	LastVisibleTime = source.LastVisibleTime;
    
	// Round-tripping through serialization gives this chart its own layout instead of sharing the
	// source's. If deserialization fails, the default layout is used.
	Layout = ChartLayout.Deserialize(source.Layout.Serialize()) ?? ChartLayout.GetDefaultChartLayout();
	OwnerWindow?.RootArea.UpdatePlots();
}

/// <summary>
/// Метод отвечает за обновление тикера
/// </summary>
/// <param name="e"></param>
internal void UpdateSymbol(SelectedSymbolArgs e)
{
	Symbol = e.Symbol;
	// With no symbol, the tab titles are reset and the active connection is left as it was.
	if (Symbol == null)
	{
		TabBaseAssetTitle = ProgramCore.Localizer["ChartButtonTitle"];
		TabQuoteAssetTitle = string.Empty;
		SymbolTypeTitle = string.Empty;
		return;
	}
		
	// An explicit connection wins. Otherwise the current one is kept while it matches the symbol's
	// exchange, and the exchange's default user connection is used when it does not.
	ActiveConnection = e.Connection ?? (Symbol.Exchange != ActiveConnection?.Type ? TradingCore.ExchangeStorage[Symbol.Exchange].DefaultExchangeUserConnection : ActiveConnection);
}

    
/// <summary>
/// Метод обновляет подписку на вотчлист, если в настройках включено отображение процентных изменений
/// </summary>
internal void UpdatePercentSubscription()
{
	// With tab price changes turned off, nothing is subscribed or unsubscribed here, including any
	// subscription left from before.
	if (!ProgramCore.ConfigManager.Chart.ShowPriceChangesInTab) return;

	var newSymbol = _percentSymbol;
	// _percentSymbol is the symbol that was last subscribed. It is dropped only when the chart has
	// no symbol and a subscription is currently active.
	if (Symbol == null && newSymbol != null && _isPercentSubscribed)
	{
		newSymbol.Owner?.UnsubscribeWatchlist([newSymbol]);
		_isPercentSubscribed = false;
		_percentSymbol = null;
		this.RaisePropertyChanged(nameof(ShowPriceChangesInTab));
	}
	else if (!Equals(Symbol, newSymbol) || !_isPercentSubscribed)
	{
		// The previous watchlist subscription is released before the current symbol is subscribed.
		if (newSymbol != null && _isPercentSubscribed)
			newSymbol.Owner?.UnsubscribeWatchlist([newSymbol]);
		Symbol?.Owner?.SubscribeWatchlist([Symbol]);
		_isPercentSubscribed = true;
		_percentSymbol = Symbol;
		this.RaisePropertyChanged(nameof(ShowPriceChangesInTab));
	}
}

/// <summary>
/// Метод увеличивает значение таймфрейма
/// </summary>
internal void IncreaseTimeFrame()
{
	if (SupportedIntervalTypes.Count == 0) return;
	var intervalIndex = TimeFrame;
	// This steps upward until it reaches a supported interval or hits the last supported one. The
	// last element acts as the stop, so the list is assumed to be sorted in ascending order.
	while (SupportedIntervalTypes[^1] != intervalIndex &&
	       !SupportedIntervalTypes.Contains(intervalIndex = intervalIndex.GetNext()));

	TimeFrame = intervalIndex;
}

/// <summary>
/// Метод уменьшает значение таймфрейма
/// </summary>
internal void DecreaseTimeFrame()
{
	if (SupportedIntervalTypes.Count == 0) return;
	var intervalIndex = TimeFrame;
	// This is the mirror of IncreaseTimeFrame: it stops at the first supported interval or at the
	// lowest one in the list.
	while (SupportedIntervalTypes[0] != intervalIndex &&
	       !SupportedIntervalTypes.Contains(intervalIndex = intervalIndex.GetPrevious()));
	TimeFrame = intervalIndex;
}

/// <summary>
/// Метод открывает окно поиска тикера
/// </summary>
internal void OpenInstrumentSelector()
{
	if (FullScreenWindowOwner != null) FullScreenWindowOwner.OpenSymbolsSelector();
	else _tab?.OpenSymbolsSelector();
}

/// <summary>
/// Метод отвечает за очистку определенного типа уровней на графике
/// </summary>
internal void ClearSignalLevels() 
	=> Symbol?.PriceLevels.Clear(PriceLevelType.Signal);

/// <summary>
/// Метод отвечает за очистку всех объектов рисования
/// </summary>
internal void ClearAllDrawings()
{
	var symbol = Symbol;
	symbol?.VDrawings.Clear();
	symbol?.PriceLevels.Clear(PriceLevelType.Simple);
}

/// <summary>
/// Метод отвечает за запуск режима рисования объекта рисования
/// </summary>
/// <param name="type"></param>
/// <param name="toggle"></param>
internal void AddDrawingObject(VDrawingObjectType type, bool toggle = false)
{
	OwnerWindow?.StartDraw(type, toggle);
}

/// <summary>
/// Метод запускает режим установки уровня
/// </summary>
/// <param name="toggle"></param>
internal void AddLevel(bool toggle = false)
{
	OwnerWindow?.StartDrawLevel(toggle);
}
    
internal void SetDrawingHotkeyState(VDrawingObjectType? type, bool pressed)
{
	if (OwnerWindow is { } w)
	{
		// Pressing a hotkey is ignored while the chart's window is not active. Releases always go
		// through, so a held state cannot get stuck.
		if (pressed && Avalonia.Controls.TopLevel.GetTopLevel(w) is Window ww && !ww.IsActive) return;
		// Only the first main plot receives the hotkey state.
		foreach (var plot in w.RootArea.ChartArea.Plots)
		{
			if (plot.PlotSettings.IsMain)
			{
				plot.SetDrawingHotkeyState(type, pressed);
				break;
			}
		}
	}
}

/// <summary>
/// Метод получает время последней видимой свечи
/// </summary>
/// <returns></returns>
internal long GetLastVisibleTime()
{
	// A value above 345600000 ms (4 × 86400000, which is four days) is treated as an absolute
	// timestamp. Smaller values are an offset back from the last kline. Monthly frames are floored
	// to the start of the interval.
	if (LastVisibleTime > 345600000L) // Set normal time if it bigger 4 days
		return TimeFrame != KlineIntervalType.OneMonth
			? LastVisibleTime
			: KlineIntervalTypeUtility.FloorTime(TimeFrame, LastVisibleTime);

	var lastKline = Klines.GetLast();
	// With no klines the result is -1. The window's time bar is preferred for shifting, and the
	// interval utility is the fallback when no window is attached.
	return lastKline == null ? -1 : OwnerWindow?.RootArea.ChartArea.TimeBar.ShiftTime(lastKline.StartTime, -LastVisibleTime) ??
			KlineIntervalTypeUtility.ShiftTime(TimeFrame, lastKline.StartTime, -LastVisibleTime);
}

/// <summary>
/// Метод обновляет границы осей и их значения
/// </summary>
/// <param name="visibleCount"></param>
internal void CalcAxisBounds(int visibleCount)
{
	// A negative count is clamped to 0.
	if (visibleCount < 0) visibleCount = 0;
	if (VisibleCount != visibleCount)
		VisibleCount = visibleCount;
	OwnerWindow?.UpdateBackground();
}

/// <summary>
/// Метод отвечает за переключения отображения линий цены (кстати за свечей-баров)
/// </summary>
internal void TogglePriceView()
{
	ProgramCore.ConfigManager.Chart.RenderPrice = ProgramCore.ConfigManager.Chart.RenderPrice is RenderType.Bar ? RenderType.Candle : RenderType.Bar;
}

/// <summary>
/// Метод отвечает за форматирование значения цены в удобочитаемый формат
/// </summary>
/// <param name="value"></param>
/// <returns></returns>
internal string PriceTextFormat(decimal value)
{
	Symbol symbol = Symbol;
	if (symbol == null) return string.Empty;
	var rounded = symbol.GetLongPrice(value);
	return TextUtility.ValueToText(rounded, symbol.TickSizeCount, false, symbol.TickSizeCount, true, ProgramCore.ConfigManager.DOM.MinimalShortSymbolsCount);
}

/// <summary>
/// Метод отвечает за форматирование значения объема в удобочитаемый формат
/// </summary>
/// <param name="value"></param>
/// <returns></returns>
internal string VolumeTextFormat(decimal value)
{
	Symbol symbol = Symbol;
	const bool decorate = true;
	const bool money = false;

	if (symbol == null) return string.Empty;
	// The value is rounded to the nearest multiple of StepSize. For example, with StepSize 0.01,
	// 1.237 becomes 1.24.
	var rounded = Symbol.GetInt128(Math.Round(value / symbol.StepSize) * symbol.StepSize, symbol.StepSizeCount);
	var count = money ? Symbol.MoneySizeCount : Symbol.StepSizeCount;
	const byte pCount = 0;
	const byte mCount = 0;
	return TextUtility.ValueToText(rounded, count, decorate, pCount, false, mCount);
}

/// <summary>
/// Метод отвечает за получение опций отрисовки для окна
/// </summary>
/// <param name="force"></param>
internal ChartRenderOptions? GetRenderOptions(bool force = false)
{
	(var dataChanged, Kline[] klines, var lastKline) = CalculateVisibleDataStats();
	// Each cached "_last" field is compared first and then overwritten below. Any difference turns
	// this frame into a key frame.
	var needUpdateData = klines.Length != _lastKlinesLength || ActualLastVisibleTime != _lastActualVisibleTime
	                     || OwnerWindow is { NeedUpdateSize: true } || dataChanged;
	var timeScaleRevision = OwnerWindow?.RootArea.ChartArea.TimeBar.TimeScaleRevision ?? 0;
	needUpdateData |= _lastTimeScaleRevision != timeScaleRevision;
	_lastTimeScaleRevision = timeScaleRevision;
	var lastKlineTime = lastKline?.StartTime ?? -1;
	var showButtons = ProgramCore.ConfigManager.Chart.ShowButtons;
	needUpdateData |= _lastTimeBarWidth != TimeBarWidth || _lastKlineTime != lastKlineTime || SpacingIndex != _lastSpacingIndex;
	needUpdateData |= _lastShowButtons != showButtons || _forceKeyFrame || force;
	// The one-shot request from SetUpdate is used up here.
	_forceKeyFrame = false;
	_lastShowButtons = showButtons;
	_lastSpacingIndex = SpacingIndex;
	_lastTimeBarWidth = TimeBarWidth;
	_lastKlineTime = lastKlineTime;
	_lastActualVisibleTime = ActualLastVisibleTime;
	_lastKlinesLength = klines.Length;

	// Axes are recalculated only once a real last kline exists and the full bounds have changed,
	// or when the caller forces it.
	if (OwnerWindow != null && lastKlineTime > 0)
	{
		if (force || OwnerWindow.RootArea.GetFullBounds() != _lastFullBounds)
		{
			OwnerWindow.RootArea.ReCalculateValueAAxis();
			_lastFullBounds = OwnerWindow.RootArea.GetFullBounds(); 
			needUpdateData = true;
		}
	}

	var opts = OwnerWindow?.Options;
	var drawGrid = ProgramCore.ConfigManager.Chart.Grid;
	var drawWatermark = ProgramCore.ConfigManager.Chart.ShowWatermark;
	var showLastPrice = ProgramCore.ConfigManager.Chart.ShowCurrentPrice;
	var showLastVisiblePrice = ProgramCore.ConfigManager.Chart.ShowCurrentPrice;
	var showTimeToNext = ProgramCore.ConfigManager.Chart.ShowTimeToNext;
	var renderPrice = ProgramCore.ConfigManager.Chart.RenderPrice;
	var showLabels = ProgramCore.ConfigManager.Chart.ShowDayExtremes;
	Dictionary<string, Kline[]> subscribedKlines;

	// The individual display settings are compared only when nothing else has already required a
	// key frame.
	if (opts is not null && !needUpdateData)
	{
		needUpdateData |= opts.DrawGrid != drawGrid;
		needUpdateData |= opts.ShowLastPrice != showLastPrice;
		needUpdateData |= opts.DrawWaterMark != drawWatermark;
		needUpdateData |= opts.ShowLastVisiblePrice != showLastVisiblePrice;
		needUpdateData |= opts.ShowTimeToNext != showTimeToNext;
		needUpdateData |= opts.RenderPrice != renderPrice;
		needUpdateData |= opts.ShowLabels != showLabels;
	}

	try
	{
		// The snapshot is taken under the same lock that UpdateAdditionalSubscribes uses to clear
		// the dictionary. If it fails, an empty ordinal map is used and the frame still renders.
		lock (_subscribedKlinesLock)
			subscribedKlines = _subscribedKlinesSnapshot.GetSnapshot(_subscribedKlines);
	}
	catch
	{
		subscribedKlines = new Dictionary<string, Kline[]>(StringComparer.Ordinal);
	}

	Position? position = ProgramCore.ConfigManager.Chart.ShowPosition ? ActiveConnection?.Account?.GetPosition(Symbol) : null; 
	var newOrders = ProgramCore.ConfigManager.Chart.ShowOrders ? TradingCore.TradingSystem.GetOrders(ActiveConnection, Symbol) : [];
	// The levels are refreshed when a position opens or closes, or when its size, average price,
	// PnL or side changes.
	var toUpdateLevels = position == null && _hadPosition || position != null && !_hadPosition;
	_hadPosition = position != null;

	// The size is absolute, so long and short positions of equal quantity compare as equal. The
	// side is tracked separately in positionLong.
	var positionQuantity = position is not null ? Math.Abs(position.Symbol.GetRealQuantity(position.Quantity)) : 0m;
	toUpdateLevels |= positionQuantity != _lastPositionQuantity;
	_lastPositionQuantity = positionQuantity;
	
	var positionAveragePrice = position is not null ? position.Symbol.GetRealPrice(position.GetAveragePrice(ProgramCore.ConfigManager.Trade.CalculateAveragePrice)) : 0m;
	toUpdateLevels |= positionAveragePrice != _lastPositionAveragePrice;
	_lastPositionAveragePrice = positionAveragePrice;
	
	var averagePriceType = ProgramCore.ConfigManager.Trade.CalculateAveragePrice;
	var profitDisplay = ProgramCore.ConfigManager.DOM.ProfitDisplay;
	var currentPnL = position is not null ? position.GetUnrealizedProfit(averagePriceType, profitDisplay) : 0m;
	toUpdateLevels |= currentPnL != _lastPositionPnl;
	_lastPositionPnl = currentPnL;

	var positionLong = position is { Quantity: > 0 };
	toUpdateLevels |= positionLong != _lastPositionLong;
	_lastPositionLong = positionLong;
	
	// _lastOrders is updated only inside this branch. When nothing changed, the comparison keeps
	// using the older list.
	if ((needUpdateData || ContentEqual(newOrders, _lastOrders)) || toUpdateLevels)
	{
		OwnerWindow?.Apply(static w => w.NeedUpdateLevels = true);
		_lastOrders = newOrders;
	}

	// A visible kline with StartTime -1 means the data is not ready yet. Returning null skips the
	// frame entirely, even though the cached fields were already updated.
	if (klines.Length > 0 && klines.Any(k => k?.StartTime == -1))
	{
		return null;
	}
	return new ChartRenderOptions(Symbol, newOrders, subscribedKlines)
	{
		IsKeyFrame = needUpdateData,
		IsSubscribed = _isSubscribed,
		Klines = klines ?? [],
		DrawGrid = drawGrid,
		DrawWaterMark = drawWatermark,
		ShowLastPrice = showLastPrice,
		ShowLastVisiblePrice = showLastVisiblePrice,
		ShowTimeToNext = showTimeToNext,
		LastVisibleKline = klines.LastOrDefault(),
		LastKline = lastKline,
		RenderPrice = renderPrice,
		ShowLabels = showLabels,
		
		HasPosition = _hadPosition,
		PositionLong = positionLong,
		PositionEntryPrice = positionAveragePrice,
		PositionVolume = positionQuantity,
		PositionPnl = currentPnL
	};
}
        
/// <summary>
/// Метод отвечает за добавление документа на вкладку
/// </summary>
/// <param name="tab"></param>
internal void SetupTab(ChartTabNew tab)
{
	_tab = tab;
	// An alert raised before the tab was attached is replayed onto it.
	if (_isAlerted)
		_tab?.RestoreAlertedState();
}
    
/// <summary>
/// Метод отправляет ссобщение о синхронизации курсора всем графикам в группе
/// </summary>
internal void SendSyncCross()
{
	if (Symbol != null)
	{
		ProgramCore.BusService.SendMessage(this, typeof(ChartViewModelNew),
			new CrossSettings
			{
				Active = true,
				Symbol = this.Symbol
			});
	}
}

/// <summary>
/// Метод отправляет ссобщение о прекращении синхронизации всем графикам в группе
/// </summary>
internal void SendDisableSyncCross()
{
	if (Symbol != null)
	{
		ProgramCore.BusService.SendMessage(this, typeof(ChartViewModelNew),
			new CrossSettings
			{
				Active = false,
				Symbol = this.Symbol
			});
	}
}

/// <summary>
/// Метод отвечает за обработку вызова контекстного меню
/// </summary>
/// <param name="contextMenu"></param>
/// <param name="point"></param>
internal void ShowContextMenu(ContextMenuWindow contextMenu, Point point)
{
	if (OwnerWindow is not {} w) return;
	ProgramCore.ContextMenuManager.ShowContextMenu(contextMenu, w, point);
	w.IsConextMenuOpened = true;
}

/// <summary>
/// Метод отвечает за очистку всех индикаторов на графике
/// </summary>
internal void ClearIndicators()
{
	// The loop runs in reverse so that RemoveAt does not shift indices still to be visited. Main
	// plots are kept but lose their custom indicators.
	for (var i = Layout.Plots.Count - 1; i >= 0; i--)
	{
		if (!Layout.Plots[i].IsMain)
		{
			Layout.Plots.RemoveAt(i);
		}
		else
		{
			Layout.Plots[i].CustomIndicators.Clear();
		}
	}

	// The cleared layout is broadcast before the local plots are rebuilt.
	ProgramCore.BusService.SendMessage(this, typeof(ChartViewModelNew), this.Layout);
	OwnerWindow?.RootArea.UpdatePlots();
	OwnerWindow?.Apply(static w => w.NeedUpdateSize = true);
}

/// <summary>
/// Метод переключает тип инструмента (Спот/Фьюч)
/// </summary>
internal void SwitchInstrumentType()
{
	var relatedSymbol = Symbol?.RelatedSymbol;
	if (relatedSymbol == null) return;
	// A switch to a related symbol is refused when its exchange has no connection for that symbol
	// type.
	if (!TradingCore.ExchangeStorage[relatedSymbol.Exchange].IsConnectFutures && relatedSymbol.Type == SymbolType.Future ||
		!TradingCore.ExchangeStorage[relatedSymbol.Exchange].IsConnectSpot && relatedSymbol.Type == SymbolType.Spot)
		return;

	UpdateSymbol(new SelectedSymbolArgs(ActiveConnection, relatedSymbol));
}

/// <summary>
/// Метод переключает режим измерения
/// </summary>
internal void ToggleRuler(bool pressed)
{
	if (OwnerWindow is { } w)
	{
		w.RulerState = pressed;
		w.ToggleRuler();
	}
}

/// <summary>
/// Обработка центра управления объектами
/// </summary>
/// <param name="current">Выбранный объект</param>
internal void UpdateDrawingPanelSettings(ISelectedObject? current)
{
	if (current is null)
	{
		// Clearing the selection hides the panel and leaves the other panel fields as they were.
		EditPanelSettings.Visible = false;
		EditPanelSettings.Selected = null;
		return;
	}
		    
	EditPanelSettings.Selected = current;
	// The panel stays hidden while the object is being dragged or edited.
	EditPanelSettings.Visible = !current.InInteraction;
	EditPanelSettings.Price = current.SelectedPrice;

	EditPanelSettings.Color = current.SelectedColor;
	EditPanelSettings.Thick = new ThickViewModel(current.SelectedDashThick);
	EditPanelSettings.Style = current.SelectedDashStyle;

	EditPanelSettings.VisibleStyle = current.UseStyle;
	EditPanelSettings.VisiblePrice = current.UsePrice;
}

/// <summary>
/// Метод отменяет режим рисования или редактирования объекта
/// </summary>
internal void CancelDraw()
{
	if (OwnerWindow is not { } w) return;
	foreach (var plot in w.RootArea.ChartArea.Plots)
		plot.DisableDrawMode();
}

/// <summary>
/// Метод удаляет выбранный объект рисования
/// </summary>
internal void DeleteSelectedObject()
{
	if (OwnerWindow is not { } w) return;
	if (Symbol is not { } symbol) return;

	// Levels are removed through the price-level collection and other drawings through VDrawings.
	// Any other selection is ignored.
	if (w.SelectedDrawing is LevelElement levelElement)
	{
		symbol.PriceLevels.Remove(new[] { levelElement.Source });
	}
	else
		if (w.SelectedDrawing is ChartDrawingObject chartDrawingObject)
		{
			symbol.VDrawings.Remove(chartDrawingObject.Source);
		}
}

/// <summary>
/// Метод удаляет объект рисрвания, над которым навелся курсор
/// </summary>
internal void DeleteHoveredObject()
{
	if (OwnerWindow is not { } w) return;
	if (Symbol is not { } symbol) return;

	if (w.LastHovered is LevelElement levelElement)
	{
		symbol.PriceLevels.Remove(new[] { levelElement.Source });
		// The hover reference is cleared so the removed object is not targeted again.
		w.LastHovered = null;
	}
	else
		if (w.LastHovered is ChartDrawingObject chartDrawingObject)
		{
			symbol.VDrawings.Remove(chartDrawingObject.Source);
			w.LastHovered = null;
		}
}

/// <summary>
/// Метод переключает статус отображения панели типа объекта рисования
/// </summary>
/// <param name="isVisible"></param>
/// <param name="point"></param>
/// <returns></returns>
internal bool ChangeDrawingButtonsPopupVisibility(bool isVisible, Point point)
{

	if (OwnerWindow is not { } w)
	{
		// Without a window, hotkeys that were suspended earlier are turned back on so they do not
		// stay disabled.
		if (_hotKeysSuspended)
		{
			_hotKeysSuspended = false;
			ProgramCore.HotKeysManager.SetState(true, "VChart.DrawingButtons.Deactivation");
		}

		return false;
	}

	if (isVisible)
	{
		// A null result from ShowContextMenu means no menu was shown, and false is reported.
		if (ProgramCore.ContextMenuManager.ShowContextMenu(CreateDrawingsMenu, w, point,
			    GetVChartDrawingButtonsId()) is null)
			return false;
	}
	else
	{
		ProgramCore.ContextMenuManager.CloseContextMenu(GetVChartDrawingButtonsId());
		// Closing always reports false, meaning the popup is not visible.
		return false;
	}

	return true;
}

/// <summary>
/// Метод переключает статус отображения панели выбора типа индикаторов
/// </summary>
/// <param name="isVisible"></param>
/// <param name="point"></param>
/// <returns></returns>
internal bool ChangeIndicatorsButtonsPopupVisibility(bool isVisible, Point point)
{
	if (OwnerWindow is not { } w)
	{
		if (_hotKeysSuspended)
		{
			_hotKeysSuspended = false;
			ProgramCore.HotKeysManager.SetState(true, "VChart.IndicatorButtons.Deactivation");
		}

		return false;
	}

	if (isVisible)
	{
		if (ProgramCore.ContextMenuManager.ShowContextMenu(CreateIndicatorsMenu, w, point,
			    GetVChartIndicatorsButtonsId()) is null)
			return false;
	}
	else
	{
		ProgramCore.ContextMenuManager.CloseContextMenu(GetVChartIndicatorsButtonsId());
		return false;
	}

	return true;
}

/// <summary>
/// Метод выбирает тип объекта рисования и запускает режим рисования
/// </summary>
/// <param name="drawingType"></param>
internal void ChangeDrawingType(VDrawingObjectType drawingType)
{
	if (OwnerWindow is not { } w) return;
	
	w.DrawObject = drawingType;
	w.StartDraw(drawingType);
	
	ProgramCore.ContextMenuManager.CloseContextMenu(GetVChartDrawingButtonsId());
}
/// <summary>
/// Метод добавляет индикатор выбранного типа
/// </summary>
/// <param name="indicatorType"></param>
internal void ChangeIndicators(IndicatorType indicatorType)
{
	// The LazyScalpBoard indicator is unavailable in prop mode. In that case the menu stays open
	// because the method returns early.
	if (IsPropMode && indicatorType == IndicatorType.LazyScalpBoard) return;
	switch (indicatorType)
	{
		case IndicatorType.Volume:
			ToggleVolumeOnCurrent();
			break;
		case IndicatorType.LazyScalpBoard:
			ToggleLazyScalpBoardOnCurrent();
			break;
		case IndicatorType.OpenInterest:
			AddOpenInterestPlot();
			break;
	}
	
	ProgramCore.ContextMenuManager.CloseContextMenu(GetVChartIndicatorsButtonsId());
}

/// <summary>
/// Метод отвечает за очистку выбранного тикера
/// </summary>
internal void ClearInstrument()
{
	// Group charts keep their instrument. For all others, the symbol is reset through UpdateSymbol
	// with no connection.
	if (!IsGroup) UpdateSymbol(new SelectedSymbolArgs(null, null));
}
}

/// <summary>
/// Runs an action on the chart window, for the null-conditional calls on an owner window.
/// </summary>
internal static class ChartWindowNewExtensions
{
	internal static void Apply(this ChartWindowNew window, Action<ChartWindowNew> action) => action(window);
}
