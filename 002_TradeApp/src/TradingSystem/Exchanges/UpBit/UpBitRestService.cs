/*
 * Sends REST requests to UpBit over a shared HttpClient and turns responses into raw messages,
 * strings or SpanJson-deserialized models. Public calls are serialized by a one-slot semaphore and
 * spaced at least 100 ms apart. Signed calls skip that throttle and, like public calls, append the
 * query string to the URI before going through the shared sender.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TradeApp.Core;
using TradeApp.Models.TradingSystem;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Interfaces.Data;
using Braroro.Utils;

namespace TradeApp.TradingSystem.Exchanges.UpBit
{
	/// <inheritdoc />
	internal sealed class UpBitRestService : IRestService
	{
		internal const int DefaultRecvWindow = 45000;
		internal const int DefaultFastCancellationTimeoutS = 15;
		internal const int DefaultSlowCancellationTimeoutS = 120;

		private readonly HttpClient _httpClient;
		private readonly string _baseUrl;
		/// <summary>
		/// One slot, so only one public request at a time runs its timing check and send.
		/// </summary>
		private readonly SemaphoreSlim _throttler = new(1);
		private readonly int _nextCallInterval = 100;
		/// <summary>
		/// Unix time in ms of the last public send. It starts at 0, so the first call never waits.
		/// </summary>
		private long _timestamp;
		private bool _isDisposed;

		public UpBitRestService(HttpClient httpClient, string baseUrl, bool useProxy)
		{
			_httpClient = httpClient;
			_baseUrl = baseUrl;
			UseProxy = useProxy;
		}

		public bool IsDisposed
		{
			get => _isDisposed;
			private set => _isDisposed = value;
		}

		internal bool UseProxy { get; init; }

		public async Task<T> SendPublicAsync<T>(
			string requestUri,
			HttpMethod httpMethod,
			CancellationToken token,
			Dictionary<string, object> query = null,
			object content = null)
		{
			await _throttler.WaitAsync(token).ConfigureAwait(false);
			try
			{
				// Example: if the last send was 40 ms ago, the gap is below the 100 ms interval,
				// so the call waits 60 ms.
				var currentTimestamp = TradingCore.GetFastUnixTimeMs() - _timestamp;
				if (currentTimestamp < _nextCallInterval)
				{
					await Task.Delay(_nextCallInterval - (int)currentTimestamp, token).ConfigureAwait(false);
				}
				
				if (query != null)
				{
					var queryString = HttpUtility.BuildQueryString(query, false, true);
					if (queryString.Length > 0)
					{
						requestUri = $"{requestUri}?{queryString}";
					}
				}

				// Stamped just before sending, while the semaphore is still held, so the next
				// caller measures from this send.
				_timestamp = TradingCore.GetFastUnixTimeMs();
				return await SendHttpRequest<T>(requestUri, httpMethod, token, content: content).ConfigureAwait(false);
			}
			finally
			{
				_throttler.Release();
			}
		}

		public async Task<T> SendSignedAsync<T>(
			string requestUri,
			HttpMethod httpMethod,
			SyncDateTime timestampProvider,
			int recvWindow,
			CancellationToken token,
			Dictionary<string, object> query = null,
			object content = null)
		{
			if (query != null)
			{
				var queryString = HttpUtility.BuildQueryString(query, false, true);
				if (queryString.Length > 0)
				{
					requestUri = $"{requestUri}?{queryString}";
				}
			}

			return await SendHttpRequest<T>(requestUri, httpMethod, token, content: content).ConfigureAwait(false);
		}

		/// <summary>
		/// Disposes the HttpClient passed to the constructor, so the service owns that client from
		/// then on.
		/// </summary>
		public void Dispose()
		{
			IsDisposed = true;

			_httpClient.Dispose();
			_throttler?.Dispose();
		}

		private async Task<T> SendHttpRequest<T>(
			string requestUri,
			HttpMethod httpMethod,
			CancellationToken token,
			string signature = null,
			object content = null)
		{
			// _baseUrl is joined to requestUri by plain string concatenation, so one of them must
			// supply the separating slash.
			using var httpRequestMessage = new HttpRequestMessage(httpMethod, _baseUrl + requestUri);
			if (content != null)
			{
				// content is serialized with ToString(), so callers must pass an object whose
				// string form is already JSON.
				httpRequestMessage.Content = new StringContent(
					content.ToString(),
					Encoding.UTF8,
					"application/json");
			}

			httpRequestMessage.Headers.Add("User-Agent", ProgramCore.UserAgent);

			var httpResponseMessage = await _httpClient.SendAsync(httpRequestMessage, token)
				.ConfigureAwait(false);

			// The raw response is returned undisposed, and the caller then owns it and its
			// content.
			if (typeof(T) == typeof(HttpResponseMessage))
			{
				return (T)(object)httpResponseMessage;
			}

			var httpContent = httpResponseMessage.Content;
			try
			{
				var data = await httpContent.ReadAsByteArrayAsync(token)
					.ConfigureAwait(false);
				if (typeof(T) == typeof(string))
				{
					return (T)(object)Encoding.UTF8.GetString(data);
				}

				try
				{
					// The body is deserialized before the status is checked, so an error body that
					// does not fit T raises the mapping exception below, even for a non-success
					// status.
					var model = SpanJson.JsonSerializer.Generic.Utf8.Deserialize<T>(data);
					if (httpResponseMessage.IsSuccessStatusCode)
					{
						return model;
					}
				}
				catch (Exception ex) when (
					ex is InvalidOperationException or SpanJson.JsonParserException or InvalidCastException)
				{
					// The status, headers and body text are attached so callers can inspect the
					// failed response.
					throw new DefaultRestException($"Failed to map response from {requestUri}", ex)
					{
						StatusCode = (int)httpResponseMessage.StatusCode,
						Headers = httpResponseMessage.Headers.ToDictionary(
							a => a.Key, a => a.Value, StringComparer.Ordinal),
						Data = { { "ResponseContent", Encoding.UTF8.GetString(data) } }
					};
				}

				// Reached when the body deserialized but the status was not a success. The body
				// text becomes the message and the API error code is -1.
				throw new DefaultRestException(Encoding.UTF8.GetString(data))
				{
					ApiException = new DefaultApiException("Unsuccessful response with no content", -1),
					StatusCode = (int)httpResponseMessage.StatusCode,
					Headers = httpResponseMessage.Headers.ToDictionary(
						a => a.Key, a => a.Value, StringComparer.Ordinal)
				};
			}
			finally
			{
				// Disposes the content once it is read, whichever way the method exits.
				httpContent?.Dispose();
			}
		}
	}
}
