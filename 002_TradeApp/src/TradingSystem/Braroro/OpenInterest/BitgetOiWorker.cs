/*
 * Polls an exchange's public REST endpoints for one symbol every ten seconds and reports each
 * result through the callback given at construction. Each cycle first reads the last traded price
 * from the ticker and only then requests open interest, because the USDT figure is the contract
 * count multiplied by that price. RunAsync drives the loop, and PollAsync makes the two requests
 * in order. The two static parsers turn each JSON body into values and return false when a field
 * is missing, unparsable or not positive. A cycle that fails at any step makes no callback.
 */
using System.Net.Http;
using System.Text.Json;
using TradeApp.Core.Interfaces;
using TradeApp.Models.TradingSystem;

namespace TradeApp.TradingSystem.Braroro.OpenInterest;

// OI-данные с Bitget: polling GET /api/v2/mix/market/open-interest каждые 10с.
// lastPr — из ответа /api/v2/mix/market/ticker, запрашиваемого перед каждым опросом OI.
// Публичный API, авторизация не требуется.
//
// OI возвращается в контрактах. Для USDT-M линейных контрактов
// 1 контракт = 1 базовой монете, так что openInterestUsdt = openInterestContracts × lastPr.
internal sealed class BitgetOiWorker : IOiWorker
{
    /// <summary>
    /// Invoked at most once per cycle, only when both a price and an open interest were parsed; it
    /// runs on the polling task.
    /// </summary>
    readonly Action<OpenInterestData> _onData;
    readonly HttpClient               _http;
    readonly Symbol                   _symbol;

    public BitgetOiWorker(Symbol symbol, Action<OpenInterestData> onData)
    {
        _symbol = symbol;
        _onData = onData;
        // One client per worker, reused for both requests in every cycle.
        _http   = new HttpClient();
    }

    public Symbol Symbol => _symbol;

    public async Task RunAsync(CancellationToken ct)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(10));
        // One-second pause before the first poll; cancelling during it ends RunAsync with an
        // OperationCanceledException.
        await Task.Delay(1000, ct).ConfigureAwait(false);
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await PollAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { break; }
            catch (Exception)
            {
                // After a failed poll, such as a network error or malformed JSON, wait five
                // seconds before waiting for the next timer tick.
                await Task.Delay(5000, ct).ConfigureAwait(false);
            }
            await timer.WaitForNextTickAsync(ct).ConfigureAwait(false);
        }
    }

    async Task PollAsync(CancellationToken ct)
    {
        // A non-success status here skips the whole cycle without calling back.
        using var tickerResp = await _http.GetAsync(
            $"https://api.bitget.com/api/v2/mix/market/ticker?symbol={Symbol.Name}&productType=USDT-FUTURES",
            ct).ConfigureAwait(false);
        if (tickerResp.IsSuccessStatusCode)
        {
            var ticker = await tickerResp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (TryParseLastPrice(ticker, out var lastPr))
            {
                using var oiResp = await _http.GetAsync(
                    $"https://api.bitget.com/api/v2/mix/market/open-interest?symbol={Symbol.Name}&productType=USDT-FUTURES",
                    ct).ConfigureAwait(false);
                if (oiResp.IsSuccessStatusCode)
                {
                    var oi = await oiResp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                    if (TryParseOpenInterest(oi, out var openInterest, out var timestamp))
                    {
                        // Example: a size of 1500 contracts and a lastPr of 2.5 give 3750 USDT.
                        _onData(new OpenInterestData(
                            Symbol,
                            openInterest,
                            openInterest * lastPr,
                            timestamp));
                    }
                }
            }
        }
    }

    /// <summary>
    /// Reads data[0].lastPr as a string using the invariant culture, so "64000.5" parses the same
    /// on any locale. The method returns true only for a positive price. Malformed JSON throws from
    /// Parse and is handled by RunAsync's catch.
    /// </summary>
    internal static bool TryParseLastPrice(string json, out decimal price)
    {
        price = 0m;
        using var doc = JsonDocument.Parse(json);
        if (doc.RootElement.TryGetProperty("data", out var data)
            && data.ValueKind == JsonValueKind.Array && data.GetArrayLength() > 0
            && data[0].TryGetProperty("lastPr", out var lp)
            && decimal.TryParse(lp.GetString(), System.Globalization.NumberStyles.Float,
                                System.Globalization.CultureInfo.InvariantCulture, out price))
            return price > 0m;
        return false;
    }

    internal static bool TryParseOpenInterest(string json, out decimal openInterest, out DateTime timestamp)
    {
        openInterest = 0m;
        // If the response has no usable ts, the current UTC time is used as the fallback.
        timestamp    = DateTime.UtcNow;
        using var doc = JsonDocument.Parse(json);
        // Succeeds only if data is an object with a non-empty openInterestList whose first entry's
        // size parses as a positive decimal.
        if (!doc.RootElement.TryGetProperty("data", out var data)
            || data.ValueKind != JsonValueKind.Object
            || !data.TryGetProperty("openInterestList", out var list)
            || list.ValueKind != JsonValueKind.Array
            || list.GetArrayLength() == 0
            || !list[0].TryGetProperty("size", out var sz)
            || !decimal.TryParse(sz.GetString(), System.Globalization.NumberStyles.Float,
                                 System.Globalization.CultureInfo.InvariantCulture, out openInterest)
            || openInterest <= 0m)
            return false;
        // ts is read as a string of Unix milliseconds. NumberStyles.None rejects signs, spaces and
        // decimal points, so such values keep the fallback time.
        if (data.TryGetProperty("ts", out var ts)
            && long.TryParse(ts.GetString(), System.Globalization.NumberStyles.None,
                             System.Globalization.CultureInfo.InvariantCulture, out var ms))
            timestamp = DateTimeOffset.FromUnixTimeMilliseconds(ms).UtcDateTime;
        return true;
    }
}
