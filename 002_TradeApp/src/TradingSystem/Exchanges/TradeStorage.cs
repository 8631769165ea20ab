using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using TradeApp.Models.TradingSystem;
using TradeApp.TradingSystem.Interfaces;

namespace TradeApp.TradingSystem.Exchanges;

/// <summary>
/// Потокобезопасное хранилище сделок
/// </summary>
internal sealed class TradeStorage : ITradeStorage, IDisposable
{
    /// <summary>
    /// Tick is a value type, so each one is boxed in a StrongBox before it goes into the
    /// collection.
    /// </summary>
    private readonly BlockingCollection<StrongBox<Tick>> _ticks;
    private Tick? _last;
    private readonly object _lastLock = new();

    public TradeStorage() => _ticks = new();
    /// <summary>
    /// Добавляет в список новую сделку
    /// </summary>
    public void Add(Tick tick)
    {
        // Only a strictly later TradeTime replaces the latest trade. A tick with the same or an
        // earlier time is still stored but does not become the latest.
        lock (_lastLock)
        {
            if (!_last.HasValue || tick.TradeTime > _last.Value.TradeTime)
                _last = tick;
        }

        _ticks.Add(new StrongBox<Tick>(tick));
    }

    #region ITradeStorage
    /// <summary>
    /// Возвращает последнюю по времени сделку
    /// </summary>
    public Tick? GetLast() { lock (_lastLock) return _last; }
    /// <summary>
    /// Возвращает все сделки, доступные в данный момент
    /// </summary>
    public IEnumerable<Tick> GetTicks() => _ticks.Select(x => x.Value);
    /// <summary>
    /// Очищает список сделок
    /// </summary>
    public void Clear()
    {
        // Clearing drops the latest trade first, then drains the queue until it is empty.
        lock (_lastLock) _last = null;
        while (_ticks.TryTake(out _)) ;
    }
    #endregion
    #region IDisposable 
    /// <summary>
    /// After disposal, Add can no longer use the collection.
    /// </summary>
    public void Dispose() => _ticks.Dispose();
    #endregion
}
