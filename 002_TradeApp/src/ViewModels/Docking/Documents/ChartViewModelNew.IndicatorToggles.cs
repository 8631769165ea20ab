/*
 * Adds or removes the lazy scalp board and volume indicators on the chart layout, then publishes
 * the changed layout on the message bus. It also rebuilds the list of supported intervals from the
 * exchange for the current symbol and moves the time frame to a supported one. It delays, then
 * disposes the owner window, the symbol selector and the cached paints. It also declares the
 * request records used for history loads.
 */
using DynamicData;
using DynamicData.Binding;
using SkiaSharp;
using System.Collections.Concurrent;
using System.Reactive.Linq;
using System.Runtime.CompilerServices;
using TradeApp.Controls.Render;
using TradeApp.Controls.VChart;
using TradeApp.Core;
using TradeApp.Core.Converters;
using TradeApp.Core.Enums;
using TradeApp.Core.Extensions;
using TradeApp.Core.Interfaces;
using static TradeApp.Core.ProgramCore;
using TradeApp.Models.Configuration.App;
using TradeApp.Models.Configuration.VChart;
using TradeApp.Models.TradingSystem;
using TradeApp.TradingSystem;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.Windows.ChartNew;
using TradeApp.Windows.ChartNew.Elements;
using Braroro.Enums;

namespace TradeApp.ViewModels.Docking.Documents;

internal sealed partial class ChartViewModelNew : WindowDocument, IRenderObjectModel, IChartViewModel, ISymbolsSelector,
    IHasConnection
{
    /// <summary>
    /// Immutable request for a history range of one symbol and interval, tagged with a generation
    /// number; the getters just return the stored fields.
    /// </summary>
    private readonly record struct HistoryLoadRequest(
        Symbol Symbol,
        KlineIntervalType IntervalType,
        long Start,
        long End,
        long Generation)
    {
        internal KlineIntervalType GetInterval() => IntervalType;
        internal long GetStart() => Start;
        internal long GetEnd() => End;
    }

    /// <summary>
    /// Like HistoryLoadRequest, but also carries the list that receives the loaded klines and a
    /// cancellation token; GetStart and GetStartTime return the same value, as do GetEnd and
    /// GetEndTime.
    /// </summary>
    private readonly record struct AdditionalHistoryLoadRequest(
        Symbol Symbol,
        KlineIntervalType IntervalType,
        long Start,
        long End,
        List<Kline> Target,
        long Generation,
        CancellationToken Token)
    {
        internal KlineIntervalType GetInterval() => IntervalType;
        internal long GetStart() => Start;
        internal long GetEnd() => End;
        internal long GetStartTime() => Start;
        internal long GetEndTime() => End;
        internal List<Kline> GetTargetKlines() => Target;
        internal CancellationToken GetCancellationToken() => Token;
    }

    /// <summary>
    /// Acts as a toggle: the first pass removes the first board found in any plot and stops. Only
    /// when no plot has one is a new board inserted at index 0 of the first main plot. With no main
    /// plot, nothing changes and no message is sent.
    /// </summary>
    private void ToggleLazyScalpBoardOnCurrent()
    {
        if (OwnerWindow is null)
            return;

        foreach (var plot in Layout.Plots)
        {
            var lsb = plot.CustomIndicators.Find(x => x.Type == IndicatorType.LazyScalpBoard);
            if (lsb is not null)
            {
                plot.CustomIndicators.Remove(lsb);
                // Publishes the whole layout so that subscribers pick up the change.
                ProgramCore.BusService.SendMessage(this, typeof(ChartViewModelNew), Layout);
                return;
            }
        }

        foreach (var plot in Layout.Plots)
        {
            if (plot.IsMain)
            {
                plot.CustomIndicators.Insert(0,
                    new ChartIndicator
                    {
                        ScaleType = IndicatorScaleType.None,
                        Type = IndicatorType.LazyScalpBoard,
                        Settings = new LazyScalpSettings(true)
                    });

                ProgramCore.BusService.SendMessage(this, typeof(ChartViewModelNew), Layout);
                return;
            }
        }
    }

    /// <summary>
    /// Same toggle pattern as the lazy scalp board, except the new volume indicator is appended to
    /// the end of the main plot's list.
    /// </summary>
    private void ToggleVolumeOnCurrent()
    {
        if (OwnerWindow is null)
            return;

        foreach (var plot in Layout.Plots)
        {
            var volume = plot.CustomIndicators.Find(x => x.Type == IndicatorType.Volume);
            if (volume is not null)
            {
                plot.CustomIndicators.Remove(volume);
                ProgramCore.BusService.SendMessage(this, typeof(ChartViewModelNew), Layout);
                return;
            }
        }

        foreach (var plot in Layout.Plots)
        {
            if (plot.IsMain)
            {
                plot.CustomIndicators.Add(new ChartIndicator
                {
                    ScaleType = IndicatorScaleType.Volume,
                    Type = IndicatorType.Volume,
                    Settings = new VolumeIndicatorSettings()
                });

                ProgramCore.BusService.SendMessage(this, typeof(ChartViewModelNew), Layout);
                return;
            }
        }
    }

    #region Private methods.

    private void UpdateSupportedIntervalTypes()
    {
        // Cleared first, so a null symbol leaves the list empty.
        SupportedIntervalTypes.Clear();

        if (_symbol is not null)
            SupportedIntervalTypes.AddRange(
                TradingCore.ExchangeStorage[_symbol.Exchange].GetSupportedTimeframe(_symbol.Type)
            );
    }

    /// <summary>
    /// Picks the largest supported interval not above the current one, or the smallest supported
    /// interval if none is lower. This relies on the declaration order of KlineIntervalType.
    /// Example: supported {1m, 5m, 1h} with 15m gives 5m; supported {5m, 1h} with 1m gives 5m. An
    /// empty list leaves TimeFrame unchanged.
    /// </summary>
    private void AssureIntervalTypeConsistent()
    {
        if (SupportedIntervalTypes.Count <= 0 || SupportedIntervalTypes.Contains(TimeFrame))
            return;

        var newTf = TimeFrame;

        var filtered = SupportedIntervalTypes.Where(x => x <= newTf).ToList();
        TimeFrame = filtered.Count > 0 ? filtered.Max() : SupportedIntervalTypes.Min();
    }

    private async void DataLoader()
    {
        // Waits one second before releasing resources.
        await Task.Delay(1000);

        OwnerWindow?.Dispose();
        SymbolsSelectorViewModel?.Dispose();
        // A paint is disposed only when TryRemove actually took it out of the collection.
        foreach (var item in DrawPaints.Keys)
            if (DrawPaints.TryRemove(item, out var paint))
                paint.Dispose();
        foreach (var item in TextPaints.Keys)
            if (TextPaints.TryRemove(item, out var paint))
                paint.Dispose();
        foreach (var item in FillPaints.Keys)
            if (FillPaints.TryRemove(item, out var paint))
                paint.Dispose();
        foreach (var item in BlendPaints.Keys)
            if (BlendPaints.TryRemove(item, out var paint))
                paint.Dispose();
    }

    /// <summary>
    /// Null klines count as the same time frame and return false.
    /// </summary>
    private bool IsOtherTimeFrame(Kline kline)
    {
        return kline is not null && kline.IntervalType != TimeFrame;
    }

    #endregion
}
