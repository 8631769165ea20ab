/*
 * Measures latency and reports it over the message bus. Order pings take two steps.
 * PrepareOrderPing records a start time per message chain ID, and a later SendOrderPing with the
 * same chain ID sends a PingMessage. That message goes either to the recorded listener or, when
 * there is none, through the overload that takes no target, and the record is then normally
 * dropped. Market pings keep a median of recent samples for each symbol and send it, tagged with
 * the symbol's hash, to DomViewModel receivers. Static helpers classify and format ping values.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using Braroro.Enums;
using TradeApp.Core.Bus;
using TradeApp.Core.Enums;
using TradeApp.Core.Interfaces;
using TradeApp.Models.TradingSystem;
using TradeApp.TradingSystem;
using TradeApp.TradingSystem.Trading;
using TradeApp.ViewModels.Docking.Documents;

namespace TradeApp.Core.Utils;

internal sealed class PingHandler : IBusSender
{
    internal const int MarketPingUpdteIntervalMs = 300;
    internal const int MarketPingWarmUpIntervalMs = 5000;

    /// <summary>
    /// Holds an order's start time, the listener to reply to, and the symbol hash carried into the
    /// PingMessage.
    /// </summary>
    private readonly struct PingRecord
    {
        public PingRecord(DateTime orderTime, IBusListener? source, int symbolHash = 0)
        {
            OrderTime = orderTime;
            Source = source;
            SymbolHash = symbolHash;
        }
        
        public DateTime OrderTime { get; }
        public IBusListener? Source { get; }
        public int SymbolHash { get; }
    }
    
    /// <summary>
    /// Keyed by bus chain ID. An entry lives from PrepareOrderPing until a full SendOrderPing
    /// removes it.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, PingRecord> _orderPings = new();
    
    internal static PingStatus GetPingStatus(uint ping)
    {
        // 0 means no measurement. 1–399 ms is Good, 400–999 ms is Average, and 1000 ms and above
        // is Bad.
        return ping switch
        {
            0 => PingStatus.Unknown,
            < 400 => PingStatus.Good,
            < 1000 => PingStatus.Average,
            _ => PingStatus.Bad
        };
    }

    internal static string FormatPing(uint ping)
    {
        if (ping < 1000) return $"{ping}ms";
        
        var seconds = ping / 1000.0;
        // Invariant culture keeps a dot as the decimal mark, so 1500 gives 1.5s. From 10 s up,
        // whole seconds are shown with banker's rounding, so 12500 gives 12s and 13500 gives 14s.
        return seconds < 10
            ? string.Create(CultureInfo.InvariantCulture, $"{seconds:F1}s")
            : string.Create(CultureInfo.InvariantCulture, $"{Math.Round(seconds, MidpointRounding.ToEven)}s");
    }
    
    internal static void AddMarketSample(Symbol symbol, long latencyMs)
        => symbol.SmoothedLatencyPing = symbol.PingWindow.Add(latencyMs);

    internal void PrepareOrderPing(BusMessage message, int symbolHash = 0, bool useSource = true)
    {
        // Only the first preparation for a chain ID is kept, so repeats do not reset its start
        // time. If useSource is false, or the sender is not an IBusListener, the reply is sent
        // without a target listener.
        if (!_orderPings.ContainsKey(message.ChainID))
            _orderPings.TryAdd(message.ChainID,
                new PingRecord(DateTime.UtcNow, useSource ? message.Sender as IBusListener : null, symbolHash));
    }

    internal void SendOrderPing(BusMessage message)
    {
        // A chain ID that was never prepared, or was already answered, sends nothing.
        if (_orderPings.TryGetValue(message.ChainID, out var record))
        {
            if (record.Source is null)
                ProgramCore.BusService.SendMessage(this,
                    new PingMessage(PingMessage.PingType.Order, (DateTime.UtcNow - record.OrderTime).TotalMilliseconds, record.SymbolHash),
                    0, message.ChainID);
            else
                ProgramCore.BusService.SendMessage(this, record.Source,
                    new PingMessage(PingMessage.PingType.Order, (DateTime.UtcNow - record.OrderTime).TotalMilliseconds, record.SymbolHash),
                    message.ChainID);
            _orderPings.TryRemove(message.ChainID, out _);
        }
    }
    
    internal void SendOrderPing(BusMessage message, uint ping, bool isPartial = false)
    {
        if (_orderPings.TryGetValue(message.ChainID, out var record))
        {
            if (record.Source is null)
                ProgramCore.BusService.SendMessage(this,
                    new PingMessage(PingMessage.PingType.Order, ping, record.SymbolHash), 0, message.ChainID);
            else
                ProgramCore.BusService.SendMessage(this, record.Source,
                    new PingMessage(PingMessage.PingType.Order, ping, record.SymbolHash), message.ChainID);
            
            // A partial reply keeps the record, so later replies for the same chain are still
            // sent.
            if (!isPartial) _orderPings.TryRemove(message.ChainID, out _);
        }
    }

    internal void SendMarketPing(Symbol symbol)
    {
        // The hash goes into the message and is also passed as the final send argument.
        var symbolHash = symbol.GetHashCode();
        ProgramCore.BusService.SendMessage(this, typeof(DomViewModel), 
            new PingMessage(PingMessage.PingType.MarketData, symbol.SmoothedLatencyPing, symbolHash), symbolHash);
    }

    /// <summary>
    /// A provider's periodic test connect: the market ping of each active symbol it serves (of the
    /// given exchange and symbol type) that has latency samples is sent again.
    /// </summary>
    internal void SendTestConnect(ExchangeType exchange, MarketDataProviderType providerType, SymbolType symbolType)
    {
        foreach (var storage in TradingCore.ExchangeStorage.GetAll())
            if (storage.Type == exchange)
                foreach (var symbol in storage.SymbolStorage.GetSymbols(symbolType))
                    if (symbol.Owner.Type == providerType && symbol.SmoothedLatencyPing > 0)
                        SendMarketPing(symbol);
    }
}
