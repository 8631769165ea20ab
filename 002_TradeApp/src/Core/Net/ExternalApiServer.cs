/*
 * Runs a local HTTP listener that lets outside pages open a symbol in the terminal and complete a
 * wallet sign-in. StartAsync starts one accept loop, and that loop hands each request to
 * ProcessRequestAsync on the thread pool. ProcessRequestAsync sets CORS headers from three origin
 * sources and then routes by method and path. POST open requests go through TryOpenSymbol, which
 * resolves an exchange and a symbol, then either opens a tab on the UI thread or sends a bus
 * message. Wallet sign-in shares _publicAuthSessions: a caller registers a service and a
 * completion source under a random state key, and the obtain, approve and cancel routes look up,
 * complete or cancel that entry.
 */
using Avalonia.Threading;
using Nethereum.Util;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using TradeApp.Core.Bus;
using TradeApp.Core.Bus.GeneralMessages;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Product;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.TradingSystem;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;

namespace TradeApp.Core.Net
{
	/// <summary>
	/// Implements the link and bus sender roles so symbol-open requests can go out through the bus
	/// with this object as sender.
	/// </summary>
	sealed class ExternalApiServer : ILinkSender, IBusSender
	{
		/// <summary>
		/// Pending wallet sign-ins keyed by state token, compared ordinally. It is concurrent
		/// because entries are added by callers and removed by request handlers running on pool
		/// threads.
		/// </summary>
		private readonly ConcurrentDictionary<string, Tuple<IWalletAuthService, TaskCompletionSource<string>>> _publicAuthSessions = new ConcurrentDictionary<string, Tuple<IWalletAuthService, TaskCompletionSource<string>>>(StringComparer.Ordinal);
		/// <summary>
		/// Matches exactly four non-empty segments after /api/open with no trailing slash. Only the
		/// last segment, the symbol, is percent-unescaped afterwards.
		/// </summary>
		private static readonly Regex _publicOpenRegex = new Regex("^/api/open/([^/]+)/([^/]+)/([^/]+)/([^/]+)$", RegexOptions.Compiled);
		/// <summary>
		/// Exact origins, checked last and compared ordinally.
		/// </summary>
		private readonly string[] _originWhiteList = new string[] { "https://localhost:8000", "http://localhost:3000" };
		/// <summary>
		/// Accepts http or https origins on any subdomain under one host suffix, with an optional
		/// port and ignoring case.
		/// </summary>
		private static readonly Regex _internalOriginRegex = new Regex(@"^https?://.*\.internal\.example(:\d+)?$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
		/// <summary>
		/// Checked first, with case-sensitive List.Contains. It is mutable because
		/// AddInternalOrigins appends to it. The final entry is not a URL, so it matches only an
		/// Origin header with that exact text.
		/// </summary>
		private List<string> _internalTrustedOrigins = new List<string> { "https://liner.partner-a.example", "https://partner-b.example",
			"https://partner-c.example", "https://partner-d.example", "https://partner-e.example", "https://ru.partner-e.example", "http://partner-f.example", "http://partner-f-alt.example",
			"https://partner-f.example", "https://partner-f-alt.example", "https://partner-g.example", "https://partner-h-alt.example", "https://partner-i.example", "https://partner-i-alt.example",
			"https://partner-i-dev.example", "https://partner-j.example", "https://ru.partner-j.example",
			"https://partner-k.example", "https://partner-l.example", "https://partner-l-alt.example", "https://partner-m.example", "https://partner-m-pages.example", "https://partner-n.example",
			"https://partner-o.example", "https://app.partner-p.example", "https://partner-q.example", "https://partner-r.example", "https://partner-s.example",
			"https://screener.partner-t.example", "https://partner-u.example", "https://partner-h.example", "https://partner-v.example", "https://partner-w.example", "https://partner-x.example",
			"https://partner-y.example", "https://partner-y-alt.example", "https://partner-y-tech.example", "https://spread.partner-z.example", "https://beta.spread.partner-z.example", "https://partner-aa.example",
			"https://partner-ab.example", "https://partner-ac-dev.example", "https://partner-ac.example", "https://live.partner-ad.example", "https://partner-ad.example",
			"https://www.partner-ad.example", "https://partner-ae.example", "https://bots.partner-af.example", "https://partner-af-alt.example", "https://partner-ag.example",
			"Braroro.terminal" };

		public string SenderID => "ExternalAPIServer";
		public string SenderName => ProgramCore.Localizer["ScreenerLinkTitle"];
		public bool IsSingleItem => true;
		/// <summary>
		/// HttpListener requires each prefix to end with a slash.
		/// </summary>
		private static string Url => "http://localhost:" + Port + "/";
		/// <summary>
		/// Read on every access, so a changed port is used the next time the loop starts.
		/// </summary>
		internal static string Port => ProductContext.Current.ExternalApiPort.ToString(CultureInfo.InvariantCulture);
		private CancellationTokenSource _cts;
		private Task _serverTask;

		/// <summary>
		/// Does nothing while a loop already exists. It returns without waiting. Errors from the
		/// loop, such as a failing listener.Start, stay on _serverTask until StopAsync awaits it.
		/// </summary>
		public void StartAsync()
		{
			if (_serverTask != null)
			{
				return;
			}

			_cts = new CancellationTokenSource();
			_serverTask = Task.Run(() => RunServerLoopAsync(_cts.Token));
		}

		/// <summary>
		/// Cancelling the token stops the listener through the registration in RunServerLoopAsync,
		/// and then the loop is awaited. The finally clears both fields so StartAsync can run
		/// again. A loop failure other than cancellation still reaches the caller after that
		/// cleanup.
		/// </summary>
		public async Task StopAsync()
		{
			if (_cts != null)
			{
				await _cts.CancelAsync().ConfigureAwait(false);

				try
				{
					if (_serverTask != null)
					{
						await _serverTask.ConfigureAwait(false);
					}
				}
				catch (OperationCanceledException)
				{
					//NOTE: do nothing
				}
				finally
				{
					_cts.Dispose();
					_cts = null;
					_serverTask = null;
				}
			}
		}

		private async Task RunServerLoopAsync(CancellationToken token)
		{
			using var listener = new HttpListener();
			listener.Prefixes.Add(Url);

			listener.Start();

			ProgramCore.LogManager.Logging(AppNotification.ExternalAPIServerStarted);

			// GetContextAsync does not watch the token, so stopping the listener is what ends a
			// pending wait.
			using var registration = token.Register(() => listener.Stop());

			while (token.IsCancellationRequested is false)
			{
				HttpListenerContext context = null;

				// The filter catches an HttpListenerException only during cancellation; at any
				// other time it ends the loop as a fault.
				try
				{
					context = await listener.GetContextAsync().ConfigureAwait(false);
				}
				catch (HttpListenerException) when (token.IsCancellationRequested)
				{
					break;
				}

				if (context != null)
				{
					// Requests are not awaited, so a slow handler does not delay the next accept.
					// The token only stops tasks that have not started yet.
					_ = Task.Run(() => ProcessRequestAsync(context), token);
				}
			}

			listener.Stop();

			ProgramCore.LogManager.Logging(AppNotification.ExternalAPIServerStopped);
		}

		/// <summary>
		/// Each branch closes the response itself, and the catch closes it after trying to write an
		/// error body.
		/// </summary>
		private async Task ProcessRequestAsync(HttpListenerContext context)
		{
			HttpListenerRequest request = context.Request;
			HttpListenerResponse response = context.Response;

			try
			{
				var originHeader = request.Headers["Origin"];

				// Only a recognised origin is echoed back. Other origins get no Allow-Origin
				// header, yet the request below is still processed.
				if (string.IsNullOrWhiteSpace(originHeader) is false)
				{
					string allowedOrigin = string.Empty;

					if (_internalTrustedOrigins.Contains(originHeader))
					{
						allowedOrigin = originHeader;
					}
					else if (_internalOriginRegex.IsMatch(originHeader))
					{
						allowedOrigin = originHeader;
					}
					else if (_originWhiteList.Contains(originHeader, StringComparer.Ordinal))
					{
						allowedOrigin = originHeader;
					}

					if (string.IsNullOrEmpty(allowedOrigin) is false)
					{
						response.Headers.Add("Access-Control-Allow-Origin", allowedOrigin);
					}
				}

				// Added to every reply, not only preflight replies.
				response.Headers.Add("Access-Control-Allow-Methods", "POST, OPTIONS");
				response.Headers.Add("Access-Control-Allow-Headers", "*");

				// Preflight requests end here with 204 and no body, before any routing.
				if (string.Equals(request.HttpMethod, "OPTIONS", StringComparison.Ordinal))
				{
					response.StatusCode = 204;
					response.Close();
					return;
				}

				string path = request.Url?.AbsolutePath ?? string.Empty;

				if (string.Equals(request.HttpMethod, "POST", StringComparison.Ordinal))
				{
					// A POST to any other path falls through to the final 404.
					var match = _publicOpenRegex.Match(request.Url.AbsolutePath);

					if (match.Success)
					{
						var senderId = match.Groups[1].Value;
						var exchangeStr = match.Groups[2].Value;
						var symbolType = match.Groups[3].Value;
						var symbolName = Uri.UnescapeDataString(match.Groups[4].Value);

						// One fixed sender id makes TryOpenSymbol open a tab in the active window
						// instead of sending a link message.
						bool isVT = string.Equals(senderId, "braroro_tg", StringComparison.Ordinal);
						if (TryOpenSymbol(exchangeStr, symbolType, symbolName, senderId, isVT) is false)
						{
							ProgramCore.LogManager.Logging(AppNotification.ExternalAPIServerWrongRequestParams, request.Url.AbsolutePath);

							response.StatusCode = 404;
							response.Close();
							return;
						}

						// Serialized straight to UTF-8 bytes so their length can be set as
						// ContentLength64 before writing.
						var successResponse = SpanJson.JsonSerializer.Generic.Utf8.Serialize(new
						{
							status = "ok",
							message = "Braroro triggered successfully."
						});

						response.ContentType = "application/json";
						response.ContentLength64 = successResponse.Length;

						await response.OutputStream.WriteAsync(successResponse).ConfigureAwait(false);
						response.Close();
						return;
					}
				}
				else if (string.Equals(request.HttpMethod, "GET", StringComparison.Ordinal))
				{
					if (path.StartsWith("/api/wallet/obtain", StringComparison.OrdinalIgnoreCase))
					{
						// The addr value is converted to Nethereum's checksummed mixed-case
						// address form before it reaches the auth service.
						var walletAddress = AddressUtil.Current.ConvertToChecksumAddress(request.QueryString["addr"]);
						var state = request.QueryString["state"];

						await WalletObtainRequestAsync(response, walletAddress, state).ConfigureAwait(false);

						return;
					}
					else if (path.StartsWith("/api/wallet/approve", StringComparison.OrdinalIgnoreCase))
					{
						var signature = request.QueryString["sig"];
						var state = request.QueryString["state"];

						await WalletApproveRequestAsync(response, signature, state).ConfigureAwait(false);

						return;
					}
					else if (path.Contains("/api/wallet/cancel", StringComparison.Ordinal))
					{
						var state = request.QueryString["state"];
						AbortPublicWalletAuthSession(state);

						response.Close();
						return;
					}
				}

				response.StatusCode = 404;
				response.Close();
			}
			catch (Exception ex)
			{
				// Any failure lands here, including ArgumentNullException when a missing state
				// value reaches the concurrent dictionary. It is logged and answered with a 500
				// JSON body.
				ProgramCore.LogManager.Logging(AppNotification.ExternalAPIServerRequestHandlingException, ex);

				// Writing the body can fail if output has already started. That failure is ignored
				// and the finally still closes the response.
				try
				{
					response.StatusCode = 500;
					response.ContentType = "application/json";
					var errorBytes = SpanJson.JsonSerializer.Generic.Utf8.Serialize(new
					{
						status = "error",
						message = "Braroro processing error."
					});
					response.ContentLength64 = errorBytes.Length;
					await response.OutputStream.WriteAsync(errorBytes).ConfigureAwait(false);
				}
				catch
				{
					//NOTE: do nothing
				}
				finally
				{
					response.Close();
				}
			}
		}

		/// <summary>
		/// The key is 32 hex digits with no dashes. The caller awaits tcs, which the approve route
		/// completes or the cancel route cancels.
		/// </summary>
		public string CreatePublicWalletAuthSession(IWalletAuthService service, TaskCompletionSource<string> tcs)
		{
			var state = Guid.NewGuid().ToString("N");
			_publicAuthSessions[state] = Tuple.Create(service, tcs);
			return state;
		}

		/// <summary>
		/// Unlike AbortPublicWalletAuthSession, this leaves tcs untouched, so its owner must end
		/// its own wait.
		/// </summary>
		public void CancelPublicWalletAuthSession(string state)
		{
			_ = _publicAuthSessions.TryRemove(state, out var _);
		}

		private void AbortPublicWalletAuthSession(string state)
		{
			if (_publicAuthSessions.TryRemove(state, out var session))
			{
				// TrySetCanceled does not throw if the source was already completed.
				session.Item2.TrySetCanceled();
			}
		}

		private async Task WalletObtainRequestAsync(HttpListenerResponse response, string walletAddress, string state)
		{
			// An unknown or already-consumed state gets 403. A known session stays in place so the
			// approve step can still find it.
			if (_publicAuthSessions.TryGetValue(state, out var session) is not true)
			{
				response.StatusCode = 403;
				response.Close();
				return;
			}

			string jsPayload = await session.Item1.GetApprovePayloadAsync(walletAddress).ConfigureAwait(false);
			byte[] buffer = Encoding.UTF8.GetBytes(jsPayload);
			await response.OutputStream.WriteAsync(buffer, 0, buffer.Length).ConfigureAwait(false);
			response.Close();
		}

		private async Task WalletApproveRequestAsync(HttpListenerResponse response, string signature, string state)
		{
			// TryRemove makes approval single-use. A repeated or unknown state still receives the
			// success text but completes nothing.
			if (_publicAuthSessions.TryRemove(state, out var session) is true)
			{
				session.Item2.SetResult(signature);
			}

			byte[] buffer = Encoding.UTF8.GetBytes("Success! Return to terminal.");
			response.ContentLength64 = buffer.Length;
			await response.OutputStream.WriteAsync(buffer, 0, buffer.Length).ConfigureAwait(false);
			response.Close();
		}

		/// <summary>
		/// False means the input could not be resolved, and the caller maps it to 404. True means a
		/// tab open was posted or a link message was sent.
		/// </summary>
		private bool TryOpenSymbol(string exchangeStr, string symbolType, string symbol, string senderId, bool highlight)
		{
			var marketType = SymbolType.Spot;

			// F selects futures and S selects spot, ignoring case; any other value is rejected.
			if (symbolType.Equals("F", StringComparison.OrdinalIgnoreCase))
			{
				marketType = SymbolType.Future;
			}
			else if (symbolType.Equals("S", StringComparison.OrdinalIgnoreCase) is false)
			{
				return false;
			}

			// Aliases with _perp or _spot suffixes collapse to a base name before enum parsing.
			// The market therefore comes only from the type segment, so an alias ending in _spot
			// with type F still resolves to futures.
			string exchange = exchangeStr.Trim().ToLowerInvariant();

			if (exchange is "gate" or "gate.io")
			{
				exchange = "gateio";
			}
			else if (exchange is "binance_perp" or "binance_spot")
			{
				exchange = "binance";
			}
			else if (exchange is "bybit_perp" or "bybit_spot")
			{
				exchange = "bybit";
			}
			else if (exchange is "okx_perp" or "okx_spot")
			{
				exchange = "okx";
			}

			if (Enum.TryParse(exchange, ignoreCase: true, out ExchangeType exchangeType) is false)
			{
				return false;
			}

			// When the paired exchange entry has user connections, the request is redirected to
			// that entry.
			if (exchangeType is ExchangeType.Binance && TradingCore.ExchangeStorage[ExchangeType.BinanceBraroro].UserConnections.HasConnections)
			{
				exchangeType = ExchangeType.BinanceBraroro;
			}
			else if (exchangeType is ExchangeType.Bybit && TradingCore.ExchangeStorage[ExchangeType.BybitBraroro].UserConnections.HasConnections)
			{
				exchangeType = ExchangeType.BybitBraroro;
			}

			Symbol targetSymbol;

			// Only this exchange gets fallback matching, because senders may prefix the base asset
			// with U. Every other exchange tries the exact name only.
			if (exchangeType is ExchangeType.Hyperliquid)
			{
				if (string.Equals(senderId, "deepscreener", StringComparison.Ordinal))
				{
					var allSymbols = TradingCore.ExchangeStorage[exchangeType].SymbolStorage.GetSymbols(marketType, true);
					// For this sender the symbol is a base asset: UXYZ matches the first symbol
					// whose BaseAsset is UXYZ or XYZ, compared ordinally.
					var symbolBase = symbol.StartsWith("U", StringComparison.OrdinalIgnoreCase) ? symbol.Substring(1) : symbol;

					targetSymbol = allSymbols.Find(x => string.Equals(x.BaseAsset, symbol, StringComparison.Ordinal) || string.Equals(x.BaseAsset, symbolBase, StringComparison.Ordinal));
				}
				else
				{
					// Up to three attempts: the exact name, the name without a leading U, and then
					// a case-insensitive BaseAsset+QuoteAsset match on either form. For example,
					// XYZUSDC can match base XYZ with quote USDC.
					targetSymbol = TradingCore.ExchangeStorage[exchangeType].SymbolStorage[symbol, marketType];

					if (targetSymbol is null)
					{
						if (symbol.StartsWith("U", StringComparison.OrdinalIgnoreCase))
						{
							targetSymbol = TradingCore.ExchangeStorage[exchangeType].SymbolStorage[symbol.Substring(1), marketType];
						}

						if (targetSymbol is null)
						{
							var allSymbols = TradingCore.ExchangeStorage[exchangeType].SymbolStorage.GetSymbols(marketType, true);
							var symbolBase = symbol.StartsWith("U", StringComparison.OrdinalIgnoreCase) ? symbol.Substring(1) : symbol;

							targetSymbol = allSymbols.Find(x => string.Equals(x.BaseAsset + x.QuoteAsset, symbol, StringComparison.OrdinalIgnoreCase) || string.Equals(x.BaseAsset + x.QuoteAsset, symbolBase, StringComparison.OrdinalIgnoreCase));
						}
					}
				}
			}
			else
			{
				targetSymbol = TradingCore.ExchangeStorage[exchangeType].SymbolStorage[symbol, marketType];
			}

			if (targetSymbol is null)
			{
				return false;
			}

			// Without an active window the highlight path returns false, which the caller reports
			// as 404.
			if (highlight)
			{
				var activeWindow = ProgramCore.DockingManager.ActiveWindow;

				if (activeWindow is null)
				{
					return false;
				}

				// Handlers run on pool threads, so the tab change is posted to the UI dispatcher
				// and true returns before it runs.
				Dispatcher.UIThread.Post(() =>
				{
					ProgramCore.DockingManager.OpenGroupTab(activeWindow, targetSymbol.GroupName, false);
				});
			}
			else
			{
				// Sent through the bus to ILinkListener targets, with this object as the sender.
				ProgramCore.BusService.SendMessage(this, typeof(ILinkListener), new SymbolLinkMessage(targetSymbol, false));
			}

			return true;
		}

		/// <summary>
		/// Both ILinkSender members do nothing here; links are sent only from TryOpenSymbol.
		/// </summary>
		public void Highlight(bool isActive)
		{
		}

		public void SendLinkMessage(bool raisedByActiveWindow, bool isTriggeredByLink)
		{
		}

		/// <summary>
		/// Appends to the list checked first in ProcessRequestAsync. Duplicates are kept, which
		/// does not change any match result.
		/// </summary>
		internal void AddInternalOrigins(List<string> origins)
		{
			_internalTrustedOrigins.AddRange(origins);
		}
	}
}
