/*
 * Collects ticker updates from a bus channel and forwards them in batches to IBatchTickersListener
 * subscribers, at most about once every 500 ms. The constructor registers with the bus and starts
 * a background loop. The loop keeps only the newest ticker per symbol, then hands the whole
 * dictionary off and starts a fresh one once enough time has passed. Dispose cancels that loop and
 * unsubscribes from the bus.
 */
using System.Diagnostics.CodeAnalysis;
using System.Threading.Channels;
using TradeApp.Core;
using TradeApp.Core.Bus;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Utils;
using TradeApp.Models.TradingSystem;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Trading;


namespace TradeApp.TradingSystem.Exchanges;

internal sealed class TickersProcessor : IBusListener, IBusSender, IDisposable
{
    private readonly int _sendDelayMs;
    private CancellationTokenSource _cancelToken;
    private Dictionary<Symbol, Ticker> _pairsDict;

    /// <summary>
    /// Time of the last batch send; because it starts at zero, the first ticker is sent at once.
    /// </summary>
    private long _sendDelayTimestamp;

    private Task _backgroundTask;
    private int _disposed;

    public TickersProcessor()
    {
        _sendDelayMs = 500;
        _cancelToken = new CancellationTokenSource();
        _pairsDict = new Dictionary<Symbol, Ticker>();
        AdditionalConditionHash = long.MaxValue;
        ((IBusListener)this).InitListener();
        ProgramCore.BusService.Subscribe(this);

        _backgroundTask = Task.Run(BackgroundTask, _cancelToken.Token);
    }

    public Channel<BusMessage> Messages { get; set; }

    public Channel<Ticker> TickerMessages { get; set; }
    public Channel<Tick> TickMessages { get; set; }
    public long ConditionHash { get; set; }
    public long AdditionalConditionHash { get; set; }

    public void Dispose()
    {
        // The interlocked exchange makes a second Dispose call return without repeating the
        // teardown.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        _cancelToken.Cancel();
        try { _backgroundTask.Wait(TimeSpan.FromSeconds(5)); }
        catch (AggregateException) { }
        _backgroundTask.Dispose();
        _cancelToken.Dispose();
        ProgramCore.BusService.UnSubscribe(this);
    }

    public bool IsSenderReceiving(IBusSender sender)
    {
        return true;
    }

    [MemberNotNull(nameof(_backgroundTask))]
    private void ReinitBackgroundTask()
    {
        ((IBusListener)this).InitListener();
        ProgramCore.BusService.Subscribe(this);
        _cancelToken = new CancellationTokenSource();
        _backgroundTask = Task.Run(BackgroundTask, _cancelToken.Token);
    }

    private async Task BackgroundTask()
    {
        // The source is captured once, so a later replacement of _cancelToken neither stops nor
        // restarts this loop.
        var token = _cancelToken;
        using var wakeReg = ChannelUtility.WakeReaderOnCancel(TickerMessages.Writer, token.Token);
        try
        {
            while (!token.IsCancellationRequested &&
                   await TickerMessages.Reader.WaitToReadAsync().ConfigureAwait(false))
            {
                while (!token.IsCancellationRequested &&
                       TickerMessages.Reader.TryRead(out var ticker))
                {
                    _pairsDict[ticker.Symbol] = ticker;

                    var timestamp = TradingCore.GetFastUnixTimeMs();
                    // A ticker arriving within 500 ms of the last send is only stored. With a send
                    // at t=0, tickers at 200 and 400 wait, and the one at 600 sends all three; if
                    // no further ticker arrives, stored ones stay unsent.
                    if (timestamp - _sendDelayTimestamp < _sendDelayMs) continue;

                    _sendDelayTimestamp = timestamp;

                    // The dictionary is swapped rather than cleared, because the sent message
                    // keeps the old instance.
                    var temp = _pairsDict;
                    _pairsDict = new Dictionary<Symbol, Ticker>(temp.Count);

                    ProgramCore.BusService.SendMessage(this, typeof(IBatchTickersListener),
                        new BatchTickersMessage(temp));
                }
            }
        }
        catch (OperationCanceledException) { /* Don't write log about cancel job */}
    }
}
