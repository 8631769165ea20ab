/*
 * Drains the tick channel on a background loop and hands each tick for the current symbol to
 * Process_tick. On the first tick it reads, it also starts the auto-populate volume recalculation.
 * The outer loop parks on WaitToReadAsync until data arrives or the writer completes; the inner
 * loop then reads until the channel is momentarily empty and goes back to waiting.
 * _tickProcessingCts controls the loop's lifetime: it is checked before each wait and each read,
 * and is signalled as stopped, disposed and nulled only once the loop has fully exited.
 */
namespace TradeApp.ViewModels.Docking.Documents;

using DynamicData;
using ReactiveUI;
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Channels;
using TradeApp.Core.Enums;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Utils;
using TradeApp.Controls.Render;
using TradeApp.Core.Render;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.TradingSystem;
using TradeApp.TradingSystem.AutoPopulate;
using TradeApp.TradingSystem.Interfaces;
using ReactiveCommand = ReactiveUI.ReactiveCommand;
using Braroro.Enums;
using static TradeApp.Core.ProgramCore;

internal sealed partial class DomViewModel :
    RenderContextBase,
    IAssetListener,
    IWindowViewModel,
    IBusSender,
    IRenderObjectModel,
    IHasConnection,
    IBusListener,
    IDockTabProvider,
    ILinkListener,
    ILinkSender,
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
    /// The caller cannot await this, so the end of processing is reported by cancelling
    /// _tickProcessingStoppedCts in the finally block.
    /// </summary>
    private async void ProcessLastData()
    {
        try
        {
            // WaitToReadAsync безопасно ждет либо прилета данных, либо сигнала отмены из WakeReaderOnCancel()
            using (ChannelUtility.WakeReaderOnCancel(TickMessages.Writer, _tickProcessingCts?.Token ?? CancellationToken.None))
            {
                // The property pattern is also false when the token source is null, so clearing
                // the field ends the loop; WaitToReadAsync returns false once the writer is
                // completed.
                while (_tickProcessingCts is { IsCancellationRequested: false }
                       && await TickMessages.Reader.WaitToReadAsync().ConfigureAwait(false))
                {
                    // Reads every buffered tick without awaiting between them, and leaves on an
                    // empty channel or on cancellation.
                    while (true)
                    {
                        // Declared outside the try so the exception filter can look at the symbol
                        // of the tick being processed when it failed.
                        Tick tick = default;
                        _isProcessingTick = true;
                        try
                        {
                            if (!TickMessages.Reader.TryRead(out tick) ||
                                _tickProcessingCts == null || _tickProcessingCts.IsCancellationRequested)
                                break;

                            // Runs once per loop lifetime; the task is not awaited, so its
                            // 3-second delays do not hold up tick processing.
                            if (!_firstTickProcessed)
                            {
                                _firstTickProcessed = true;
                                RecalculateAutoPopulateVolumesAsync();
                            }

                            // Ticks for another symbol, or ticks read while suspended, are
                            // consumed and dropped, not put back.
                            if (!_ticksSuspended && Equals(tick.Symbol, Symbol))
                            {
                                Process_tick(tick);
                            }
                        }
                        catch (Exception exception) when (tick.Symbol?.Exchange == ExchangeType.Prop)
                        {
                            // Failures on prop-exchange symbols are logged and swallowed here;
                            // any other exception is handled by the next clause.
                            LogManager.Logging(AppNotification.PropTickDomProcessingError, exception);
                        }
                        catch (Exception exception)
                        {
                            // Other failures are logged and swallowed so the loop keeps running.
                            LogManager.Logging(AppNotification.UnhandledException, exception);
                        }
                        finally
                        {
                            // Cleared in finally so the flag drops on the break path and after a
                            // caught exception as well.
                            _isProcessingTick = false;
                        }
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Нормальное завершение при отмене
        }
        finally
        {
            // Чистим ресурсы только когда цикл окончательно утих
            _tickProcessingStoppedCts.Cancel();
            _tickProcessingCts?.Dispose();
            _tickProcessingCts = null;
        }
    }

    /// <summary>
    /// Recalculates immediately and, unless skipped, twice more at about 3 s and 6 s later. The
    /// _autoPopulateRecalculated flag means that after the first successful call, later calls do
    /// nothing until something resets it. A null Symbol returns early without setting the flag, so
    /// a later call can still run.
    /// </summary>
    private async Task RecalculateAutoPopulateVolumesAsync(bool skipRecalculationsWithTimeout = false)
    {
        if (Symbol is null || _autoPopulateRecalculated)
            return;

        _autoPopulateRecalculated = true;
        AutoPopulateSettingsHelper.RecalculateAutoPopulateVolumes(this);

        if (skipRecalculationsWithTimeout)
            return;

        // ConfigureAwait(false) means the delayed recalculations resume on a thread-pool thread,
        // not on the caller's context.
        await Task.Delay(TimeSpan.FromSeconds(3)).ConfigureAwait(false);
        AutoPopulateSettingsHelper.RecalculateAutoPopulateVolumes(this);

        // Дополнительный таймер: Принудительный пересчет через еще 3 сек
        await Task.Delay(TimeSpan.FromSeconds(3)).ConfigureAwait(false);
        AutoPopulateSettingsHelper.RecalculateAutoPopulateVolumes(this);
    }
}
