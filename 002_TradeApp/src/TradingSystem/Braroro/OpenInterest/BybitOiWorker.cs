/*
 * Streams ticker updates for one symbol over a public WebSocket and reports each message that
 * carries open interest through the callback. RunAsync connects and subscribes to the symbol's
 * ticker topic. It then joins fragmented frames into whole messages and passes each one to
 * ParseMessage. When the socket closes or a receive or parse throws, it waits five seconds and
 * reconnects on a new socket. ParseMessage keeps no state, and it ignores messages without a
 * tickers topic or without a string openInterest. The current socket is kept in a field so that
 * Dispose can release it.
 */
using System.IO;
using System.Net.WebSockets;
using System.Text.Json;
using TradeApp.Core.Interfaces;
using TradeApp.Models.TradingSystem;

namespace TradeApp.TradingSystem.Braroro.OpenInterest;

// OI-данные с Bybit V5: подписка на тикер через WebSocket-подключение.
//
// OI возвращается в контрактах, конвертация usdt = contracts × price.
// Формат сообщений https://bybit-exchange.github.io/docs/v5/websocket/public/ticker
internal sealed class BybitOiWorker : IOiWorker
{
    readonly Action<OpenInterestData> _onData;
    readonly Symbol                   _symbol;

    public BybitOiWorker(Symbol symbol, Action<OpenInterestData> onData)
    {
        _symbol = symbol;
        _onData = onData;
    }

    public Symbol Symbol => _symbol;

    /// <summary>
    /// The live connection; it is replaced on every reconnect attempt and released by Dispose.
    /// </summary>
    ClientWebSocket? _ws;

    public async Task RunAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Полная инициализация каждой попытки переподключения.
                _ws?.Dispose();
                // A ClientWebSocket cannot be connected again once it has been used, so each
                // attempt needs a new instance.
                _ws = new ClientWebSocket();
                await _ws.ConnectAsync(new("wss://stream.bybit.com/v5/public/linear"), ct).ConfigureAwait(false);
                // Example: a symbol named BTCUSDT sends
                // {"op":"subscribe","args":["tickers.BTCUSDT"]}.
                var args = $"[\"tickers.{_symbol.Name}\"]";
                await _ws.SendAsync(System.Text.Encoding.UTF8.GetBytes($"{{\"op\":\"subscribe\",\"args\":{args}}}"), WebSocketMessageType.Text, true, ct).ConfigureAwait(false);

                // Messages larger than 8192 bytes take several receives; the loop below appends
                // each chunk to the stream until EndOfMessage.
                var buf = new byte[8192];
                while (_ws.State == WebSocketState.Open && !ct.IsCancellationRequested)
                {
                    // A fresh stream per message keeps bytes from one message out of the next.
                    using var ms = new MemoryStream();
                    WebSocketReceiveResult result;
                    do
                    {
                        result = await _ws.ReceiveAsync(new ArraySegment<byte>(buf), ct).ConfigureAwait(false);
                        ms.Write(buf, 0, result.Count);
                    }
                    while (!result.EndOfMessage);

                    var json = System.Text.Encoding.UTF8.GetString(ms.ToArray());
                    // If this throws, for example on malformed JSON, control leaves the receive
                    // loop and takes the reconnect path.
                    ParseMessage(json, _symbol, _onData);
                }
            }
            catch (OperationCanceledException) { break; }
            catch (Exception) { }

            // This pause follows both failures and normal closes; cancellation during it ends
            // RunAsync without throwing.
            try { await Task.Delay(5000, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    internal static void ParseMessage(string json, Symbol symbol, Action<OpenInterestData> onData)
    {
        using var doc = JsonDocument.Parse(json);
        if (!doc.RootElement.TryGetProperty("topic", out var topicElem)) return;
        var topic = topicElem.GetString();
        // Any topic starting with "tickers." is accepted, and its symbol is not compared with the
        // subscribed one.
        if (topic?.StartsWith("tickers.", StringComparison.Ordinal) != true) return;

        // OI обрабатывается только из WebSocket тикеров
        if (doc.RootElement.TryGetProperty("data", out var data)
            && data.TryGetProperty("openInterest", out var oiElem)
            && oiElem.ValueKind == JsonValueKind.String
            && decimal.TryParse(oiElem.GetString(),
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var oiVal))
        {
            long ts = 0;
            // Верхний уровень ts (мс) имеет приоритет
            if (doc.RootElement.TryGetProperty("ts", out var tsElem)
                && tsElem.ValueKind == JsonValueKind.Number)
            {
                ts = tsElem.GetInt64();
            }
            else if (data.TryGetProperty("timestamp", out var tsInner)
                && tsInner.ValueKind == JsonValueKind.String)
            {
                // If the string does not parse, ts stays 0 and the message is dropped below.
                long.TryParse(tsInner.GetString(),
                    System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out ts);
            }

            // A message with no positive timestamp is dropped even when open interest was parsed.
            if (ts > 0)
            {
                // Приоритет: openInterestValue (USDT напрямую); иначе oiVal × цена из справочника
                decimal oiUsdt;
                if (data.TryGetProperty("openInterestValue", out var vElem)
                    && decimal.TryParse(vElem.GetString(),
                        System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out var provided))
                {
                    oiUsdt = provided;
                }
                else
                {
                    // The contract count goes to OpenInterestData.GetUsdtByPrice only when no
                    // openInterestValue could be parsed.
                    oiUsdt = OpenInterestData.GetUsdtByPrice(symbol, oiVal);
                }
                var timestamp = DateTimeOffset.FromUnixTimeMilliseconds(ts).UtcDateTime;
                // Example: openInterest "1200" with openInterestValue "3000" reports 1200
                // contracts and 3000 USDT.
                onData(new OpenInterestData(symbol, oiVal, oiUsdt, timestamp));
            }
        }
    }

    public void Dispose() => _ws?.Dispose();
}
