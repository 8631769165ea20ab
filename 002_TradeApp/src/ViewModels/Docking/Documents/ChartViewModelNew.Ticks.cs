/*
 * Folds live trade ticks from the TickMessages channel into the chart's klines and requests kline
 * history for gaps. ProcessTicksAsync is a long-running reader. For each tick it first updates any
 * extra kline pages subscribed for that symbol. Only ticks for the shown symbol then go on to edit
 * the Klines series: the code finds the bar start, closes or trims bars and applies the tick. The
 * gap requests from both the tick loop and LoadKlinesHistoryForFirstPageAsync go through
 * LoadMissingKlines, which drops any request that is not for the shown symbol and time frame.
 */
using CommunityToolkit.HighPerformance;
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using TradeApp.Controls.Render;
using TradeApp.Core;
using TradeApp.Core.Interfaces;
using static TradeApp.Core.ProgramCore;
using TradeApp.Core.Utils;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.TradingSystem;
using TradeApp.TradingSystem.Exchanges;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.ViewModels.Controls;
using TradeApp.Windows.ChartNew;
using TradeApp.Windows.ChartNew.Elements;
using Braroro.Enums;
using Braroro.Utils;
using KlineIntervalTypeUtility = TradeApp.Core.Utils.KlineIntervalTypeUtility;

namespace TradeApp.ViewModels.Docking.Documents;

internal sealed partial class ChartViewModelNew : WindowDocument, IRenderObjectModel, IWindowViewModel, IDisposable, ISymbolsSelector, IHasConnection, IBusSender, IBusListener, ILinkListener, IDockTabProvider, ITickListener, IBannedStatusListener, ITradeListener, IBatchTickersListener, IChartViewModel, IOrderListener, IOpenInterestListener
{
	private async void ProcessTicksAsync()
	{
		try
		{
			using var ctr = TickMessages.Writer.WakeReaderOnCancel(ticksProcessTokenSource?.Token ?? CancellationToken.None);
			// The loop ends when the token source is null or cancelled, or when the channel
			// reports that no more data will arrive.
			while ((!ticksProcessTokenSource?.IsCancellationRequested ?? false) && await TickMessages.Reader.WaitToReadAsync().ConfigureAwait(false))
			{
				try
				{
					// Drains every buffered tick before awaiting again, and rechecks cancellation
					// between ticks.
					while (TickMessages.Reader.TryRead(out var tick) && ticksProcessTokenSource != null && !ticksProcessTokenSource.IsCancellationRequested)
					{
						if ((Symbol != null) && chartTokenSource?.IsCancellationRequested == false)
						{
							var tickLocal = tick;
							var symbolLocal = tick.Symbol;
							if (tickLocal.Price > 0)
							{
								// Extra subscriber pages are updated for any symbol with a
								// positive price, not only the shown one, under the lock that
								// guards _subscribedKlines.
								if (_additionalSubscribers.TryGetValue(symbolLocal, out var alertIntervals))
								{
									using (_subscribedKlinesLock.EnterScope())
									{
										if (_subscribedKlines.TryGetValue(symbolLocal, out var allPagesByInterval))
											foreach (var (interval, _) in alertIntervals)
												if (allPagesByInterval.TryGetValue(interval, out var pages) && pages.Count > 0)
													UpdateKlinesFromTick(pages, tickLocal, interval, symbolLocal);
									}
								}

								if (symbolLocal.Equals(Symbol))
								{
									// (int)TimeFrame is used as a length in seconds, so this is
									// one bar's length in milliseconds.
									var ticksGroupMs = (int)TimeFrame * TimeFrameUtility.OneSecondInMs;
									// A month bar is keyed by the first day of the trade's month.
									// This value is in seconds until it is multiplied by 1000
									// below.
									var tickTimeMs = DateTimeUtility.ConvertToSeconds(
										TimeFrame == KlineIntervalType.OneMonth
											? new DateTime(tickLocal.TradeTime.Year, tickLocal.TradeTime.Month, 1)
											: tickLocal.TradeTime)!.Value;
									var tickKlineStartTimeMs = tickTimeMs;
									if (TimeFrame == KlineIntervalType.OneWeek)
										tickKlineStartTimeMs = DateTimeUtility.GetStartOfWeekSeconds(tickKlineStartTimeMs, Symbol.Owner.StartWeekTimeframe(Symbol));
									else if (TimeFrame == KlineIntervalType.OneDay)
										tickKlineStartTimeMs = DateTimeUtility.GetStartOfDaySeconds(tickKlineStartTimeMs, Symbol.Owner.StartDayTimeframe(Symbol));
									else if (TimeFrame != KlineIntervalType.OneMonth)
									{
										tickKlineStartTimeMs /= (int)TimeFrame;
										tickKlineStartTimeMs *= (int)TimeFrame;
									}
									tickKlineStartTimeMs *= 1_000;

									// This is a one-shot check after a socket state change. If the
									// bar after the last kline starts before the tick's bar, the
									// gap is requested, and clearing the flag stops this from
									// repeating on every tick.
									if (SocketStateChanged && Klines.HistotyLoaded && TimeFrame >= KlineIntervalType.OneMinute)
									{
										SocketStateChanged = false;
										var lastKline = Klines.GetLast();
										if (lastKline != null)
										{
											var nextKlineStartTime = KlineIntervalTypeUtility.ShiftTime(TimeFrame, lastKline.StartTime, 1);
											if (nextKlineStartTime < tickKlineStartTimeMs)
											{
												this.LoadMissingKlines(this.TimeFrame, symbolLocal, nextKlineStartTime, tickKlineStartTimeMs);
											}
										}
									}

									if (Klines.HistotyLoaded)
									{
										var tickTime = DateTimeUtility.ConvertToSeconds(tickLocal.TradeTime)!.Value * 1_000;

										// In prop mode the time bar's own ShiftTime decides bar
										// boundaries. A tick inside the current bar is given that
										// bar's start, and when the last kline is closed the
										// current bar is the one after it.
										if (IsPropMode && TimeFrame != KlineIntervalType.OneMonth)
										{
											var timebarArea = OwnerWindow?.RootArea.ChartArea.TimeBar;
											if (timebarArea != null)
											{
												var lastKline = Klines.GetLast();
												if (lastKline != null)
												{
													var currentBarStartTime = lastKline.IsClosed ? timebarArea.ShiftTime(lastKline.StartTime, 1) : lastKline.StartTime;
													var nextBarStartTime = timebarArea.ShiftTime(currentBarStartTime, 1);
													if (tickTime >= currentBarStartTime && tickTime < nextBarStartTime)
														tickKlineStartTimeMs = currentBarStartTime;
												}
											}
										}

										var lastKlineX = Klines.GetLast();
										if (lastKlineX == null)
										{
											var openPriceT2 = symbolLocal.GetRealPrice(tickLocal.Price);
											lastKlineX = new Kline { OpenPrice = openPriceT2, LowPrice = openPriceT2, HighPrice = openPriceT2, ClosePrice = openPriceT2, StartTime = tickKlineStartTimeMs, IntervalType = TimeFrame, IsClosed = false };
											Klines.Add(lastKlineX);
										}
										// A tick older than the last kline trims the newer klines,
										// and RemoveAfter's result becomes the last kline. That
										// result can be null, so a fresh kline is created again
										// below.
										if (lastKlineX.StartTime > tickKlineStartTimeMs)
											lastKlineX = Klines.RemoveAfter(tickKlineStartTimeMs);

										if (lastKlineX == null)
										{
											var openPriceT2 = symbolLocal.GetRealPrice(tickLocal.Price);
											lastKlineX = new Kline { OpenPrice = openPriceT2, LowPrice = openPriceT2, HighPrice = openPriceT2, ClosePrice = openPriceT2, StartTime = tickKlineStartTimeMs, IntervalType = TimeFrame, IsClosed = false };
											Klines.Add(lastKlineX);
										}

										// A tick in a later bar closes the last kline. Without
										// time compression and outside month frames, the new bar
										// starts one length after the last one. If that start
										// falls short of the tick's bar, the new bar opens flat at
										// the previous close. For example, with a 60000 ms frame,
										// a last start of 60000 and a tick bar of 180000, the new
										// bar starts at 120000 at the old close.
										if (lastKlineX.StartTime != tickKlineStartTimeMs)
										{
											var nextKline = TimeFrame != KlineIntervalType.OneMonth && !(OwnerWindow?.RootArea.ChartArea.TimeBar.IsTimeCompressed ?? false)
												? (lastKlineX.StartTime + ticksGroupMs)
												: tickKlineStartTimeMs;
											var newKlineStartTime = nextKline;
											var openPriceT = symbolLocal.GetRealPrice(tickLocal.Price);
											lastKlineX.IsClosed = true;
											lastKlineX = new Kline { OpenPrice = newKlineStartTime == tickKlineStartTimeMs ? openPriceT : lastKlineX.ClosePrice, LowPrice = newKlineStartTime == tickKlineStartTimeMs ? openPriceT : lastKlineX.ClosePrice, HighPrice = newKlineStartTime == tickKlineStartTimeMs ? openPriceT : lastKlineX.ClosePrice, ClosePrice = newKlineStartTime == tickKlineStartTimeMs ? openPriceT : lastKlineX.ClosePrice, StartTime = newKlineStartTime, IntervalType = TimeFrame, IsClosed = false };
											Klines.Add(lastKlineX);
										}
										// The tick is applied even when the new kline is a filler
										// bar at an earlier start.
										lastKlineX?.UpdateFromTick(tickLocal);

										// These flags mark the data and labels for redraw.
										NeedUpdateData = true;
										var windowX = OwnerWindow;
										if ((object)windowX != null)
											windowX.NeedUpdateLabels = true;
									}
								}
							}
						}
					}
				}
				catch (OperationCanceledException)
				{
					// Cancellation ends the loop only when the processing token itself was
					// cancelled. Any other exception is logged and the outer loop goes on waiting.
					if (ticksProcessTokenSource.IsCancellationRequested)
						throw;
				}
				catch (Exception ex)
				{
					LogManager.Logging(AppNotification.ChartError, ex);
				}
			}
		}
		catch (OperationCanceledException)
		{
		}
		catch (Exception ex)
		{
			LogManager.Logging(AppNotification.ChartError, ex);
		}
		finally
		{
			// The token source is disposed and cleared on exit, so starting again needs a new
			// source.
			ticksProcessTokenSource?.Dispose();
			ticksProcessTokenSource = null;
		}
	}

	private async Task LoadKlinesHistoryForFirstPageAsync(AdditionalHistoryLoadRequest request, long previousFirst, CancellationToken token)
	{
		// Runs only when the time bar collapses all gaps, the history is not fully loaded and
		// KlinesPages reports an empty history start.
		if (OwnerWindow?.RootArea.ChartArea.TimeBar is { CollapseAllGaps: true } timebar && !Klines.AllLoaded && KlinesPages.GetEmptyHistoryStart(request.GetEndTime(), request.GetStartTime(), previousFirst) is { } emptyHistoryStart)
		{
			if (request.GetInterval() < KlineIntervalType.OneHour)
			{
				// Looks back 24, 48, 96, 192, 384 and 768 hours before the end time, so there are
				// at most six hourly fetches, and the window start is clamped to 0.
				for (int hours = 24; hours <= 768; hours *= 2) // Нужно загрузить хотя бы пару часов свечей, чтобы определить реальное время начала истории
				{
					long nowClosedKlineStart = Math.Max(0, request.GetEndTime() - (hours * TimeFrameUtility.OneHourInMs));
					var hourKlines = await request.Symbol.Klines.GetKlines(KlineIntervalType.OneHour, nowClosedKlineStart, request.GetEndTime(), token).ConfigureAwait(false);
					// The request may have been superseded during the await, and a stale result is
					// then dropped.
					if (!IsRequestActive(request))
						return;
					// The first valid hour sets both requested-date markers to its second value
					// and loads only the span between its two values.
					if (KlinesPages.GetLastHour(hourKlines, request.GetEndTime()) is { } validHour)
					{
						Klines.FirstRequestedDate = validHour.Item2;
						LastRequestedHistoryDate = validHour.Item2;
						this.LoadMissingKlines(request.GetInterval(), request.Symbol, validHour.Item1, validHour.Item2);
						return;
					}
					if (nowClosedKlineStart == 0)
						break; // уже загрузили с самого начала, больше нет истории
				}
			}
			// Intervals of one hour or more, or searches that find no valid hour, load from the
			// empty history start to the end.
			this.LoadMissingKlines(request.GetInterval(), request.Symbol, emptyHistoryStart, request.GetEndTime());
		}
	}

	/// <summary>
	/// Requests the klines missing between two times; only the shown symbol and time frame are
	/// loaded, through the viewport range queue.
	/// </summary>
	private void LoadMissingKlines(KlineIntervalType interval, Symbol symbol, long from, long to)
	{
		// The symbol check compares references, so an equal but different Symbol instance is
		// ignored.
		if (!ReferenceEquals(symbol, Symbol) || interval != TimeFrame)
			return;
		RequestSocketDataRange(interval, symbol, from, to);
	}
}
