/*
 * Streams open-interest readings for one symbol from the exchange's public WebSocket feed and
 * hands each reading to a callback. RunAsync connects, subscribes using an instrument ID built
 * from the symbol name, joins fragmented frames into whole text messages and passes each one to
 * ParseMessage. A close frame makes it reconnect at once, other errors make it wait five seconds
 * first, and cancellation or disposal ends the loop. The live socket is kept in _ws so Dispose can
 * reach it while RunAsync runs.
 */
using System.Globalization;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using TradeApp.Core.Interfaces;
using TradeApp.Models.TradingSystem;

namespace TradeApp.TradingSystem.Braroro.OpenInterest;

internal sealed class OkxOiWorker : IOiWorker
{
	private readonly Action<OpenInterestData> _onData;

	private ClientWebSocket? _ws;

	public Symbol Symbol { get; }

	public OkxOiWorker(Symbol symbol, Action<OpenInterestData> onData)
	{
		Symbol = symbol;
		_onData = onData;
	}

	public async Task RunAsync(CancellationToken ct)
	{
		var buf = new byte[8192];
		while (!ct.IsCancellationRequested)
		{
			try
			{
				ClientWebSocket clientWebSocket = _ws = new ClientWebSocket();
				using (clientWebSocket)
				{
					clientWebSocket.Options.KeepAliveInterval = TimeSpan.FromSeconds(15.0);
					await clientWebSocket.ConnectAsync(new Uri("wss://ws.okx.com:8443/ws/v5/public"), ct).ConfigureAwait(continueOnCapturedContext: false);
					string text = "{\"op\":\"subscribe\",\"args\":[{\"channel\":\"open-interest\",\"instId\":\"" + GetOkxInstrumentId() + "\"}]}";
					byte[] bytes = Encoding.UTF8.GetBytes(text);
					await clientWebSocket.SendAsync(bytes, WebSocketMessageType.Text, endOfMessage: true, ct).ConfigureAwait(continueOnCapturedContext: false);
					MemoryStream memoryStream = new MemoryStream();
					while (!ct.IsCancellationRequested)
					{
						// The stream is reused for every message, so it is emptied before the next
						// one is assembled.
						memoryStream.SetLength(0L);
						WebSocketReceiveResult webSocketReceiveResult;
						do
						{
							webSocketReceiveResult = await clientWebSocket.ReceiveAsync(buf, ct).ConfigureAwait(continueOnCapturedContext: false);
							// A close frame leaves the fragment loop; the check after it then
							// leaves the receive loop, and the outer loop reconnects.
							if (webSocketReceiveResult.MessageType == WebSocketMessageType.Close)
							{
								break;
							}
							memoryStream.Write(buf, 0, webSocketReceiveResult.Count);
						}
						while (!webSocketReceiveResult.EndOfMessage);
						if (webSocketReceiveResult.MessageType != WebSocketMessageType.Close)
						{
							string json = Encoding.UTF8.GetString(memoryStream.ToArray());
							ParseMessage(json, Symbol, _onData);
							continue;
						}
						break;
					}
				}
			}
			catch (Exception e) when (e is OperationCanceledException || e is ObjectDisposedException)
			{
				// Cancellation or a disposed socket stops the worker instead of reconnecting.
				break;
			}
			catch (Exception)
			{
				if (!ct.IsCancellationRequested)
				{
					// Any other failure, such as a refused connect or malformed JSON, pauses
					// before a new socket is opened.
					await Task.Delay(5000, ct).ConfigureAwait(continueOnCapturedContext: false);
				}
			}
			finally
			{
				_ws?.Dispose();
				_ws = null;
			}
		}
	}

	public void Dispose()
	{
		_ws?.Dispose();
	}

	internal static void ParseMessage(string json, Symbol symbol, Action<OpenInterestData> onData)
	{
		using JsonDocument doc = JsonDocument.Parse(json);
		if (doc.RootElement.TryGetProperty("data", out var value) && value.ValueKind == JsonValueKind.Array)
		{
			foreach (JsonElement item in value.EnumerateArray())
			{
				// An entry is used only when oiCcy parses as a decimal and ts is a plain digit
				// string; other entries are skipped.
				if (item.TryGetProperty("oiCcy", out var value2) && decimal.TryParse(value2.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var result) && item.TryGetProperty("ts", out var value3) && long.TryParse(value3.GetString(), NumberStyles.None, CultureInfo.InvariantCulture, out var result2))
				{
					if (!item.TryGetProperty("oiUsd", out var value4) || !decimal.TryParse(value4.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var result3))
					{
						// Without a usable oiUsd, the USDT value is derived from the symbol's
						// price.
						result3 = OpenInterestData.GetUsdtByPrice(symbol, result);
					}
					// ts counts Unix milliseconds, so "1500" becomes 1.5 seconds after the epoch
					// in UTC.
					DateTime timestamp = DateTimeOffset.FromUnixTimeMilliseconds(result2).UtcDateTime;
					onData(new OpenInterestData(symbol, result, result3, timestamp));
				}
			}
		}
	}

	private string GetOkxInstrumentId()
	{
		string name = Symbol.Name;
		if (name.EndsWith("USDT", StringComparison.Ordinal))
		{
			// "BTCUSDT" becomes "BTC-USDT-SWAP"; names without the USDT suffix are sent unchanged.
			return name.Substring(0, name.Length - 4) + "-USDT-SWAP";
		}
		return name;
	}
}
