/*
 * Sends HTTP requests to an exchange REST endpoint and turns the responses into typed results or
 * exceptions. There are three ways to build a request. Public calls add a query string. Signed
 * calls put a nonce and a signature into a JSON body. Addressed calls put the account address into
 * a JSON body. All three go through one private sender that puts the base URL in front of the
 * path. The address and signature service are set only by the second constructor; without them,
 * signed calls throw and the single-address overload sends a null user.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using TradeApp.Models.Exceptions;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Utils;

namespace TradeApp.TradingSystem.Exchanges.Hyperliquid;

internal sealed class HyperliquidRestService : IRestService, IDisposable
{
	private readonly string? _address;

	private readonly HyperliquidSignatureService? _signatureService;

	private readonly HttpClient _httpClient;

	private string _baseUrl;

	private bool _isDisposed;

	private readonly bool _useProxy;

	internal const int DefaultRecvWindow = 45000;

	internal const int DefaultFastCancellationTimeoutS = 15;

	internal const int DefaultSlowCancellationTimeoutS = 120;

	public bool IsDisposed
	{
		get
		{
			return _isDisposed;
		}
		private set
		{
			_isDisposed = value;
		}
	}

	internal bool UseProxy
	{
		get
		{
			return _useProxy;
		}
		init
		{
			_useProxy = value;
		}
	}

	/// <summary>
	/// Null whenever no Hyperliquid signature service is held.
	/// </summary>
	internal string? Referer => _signatureService?.Referer;

	public HyperliquidRestService(HttpClient httpClient, string baseUrl, bool useProxy)
	{
		_httpClient = httpClient;
		_baseUrl = baseUrl;
		UseProxy = useProxy;
	}

	public HyperliquidRestService(HttpClient httpClient, string baseUrl, string address, ISignatureService signatureService, bool useProxy)
		: this(httpClient, baseUrl, useProxy)
	{
		_address = address;
		// Any other ISignatureService implementation leaves this field null, so SendSignedAsync
		// will throw AppException.
		_signatureService = signatureService as HyperliquidSignatureService;
	}

	public async Task<T> SendPublicAsync<T>(string requestUri, HttpMethod httpMethod, CancellationToken token, Dictionary<string, object>? query = null, object? content = null)
	{
		if (query != null)
		{
			StringBuilder stringBuilder = global::Braroro.Utils.HttpUtility.BuildQueryString(query, isRequiredOrdered: false, true);
			// An empty query string leaves the URI unchanged, so no trailing "?" is added.
			if (stringBuilder.Length > 0)
			{
				requestUri = requestUri + "?" + stringBuilder;
			}
		}
		return await SendAsync<T>(requestUri, httpMethod, token, content).ConfigureAwait(continueOnCapturedContext: false);
	}

	public async Task<T> SendSignedAsync<T>(string requestUri, HttpMethod httpMethod, SyncDateTime timestampProvider, int recvWindow, CancellationToken token, Dictionary<string, object>? query = null, object? content = null)
	{
		if (_signatureService == null)
		{
			throw new AppException(AppNotification.RestSignatureNotProvided, _baseUrl);
		}
		// The copy keeps the caller's dictionary from being changed by adding the nonce and
		// signing; if the query already has a "nonce" key, Add throws.
		Dictionary<string, object> dictionary = ((query == null) ? new Dictionary<string, object>(StringComparer.Ordinal) : new Dictionary<string, object>(query, StringComparer.Ordinal));
		// The query must hold an "action" entry that is a Dictionary<string, object>, or this cast
		// throws. A nonce already inside the action wins, so the action and the top level agree:
		// an action with nonce 42 gives a top-level nonce of 42. Otherwise the synchronized
		// timestamp is used.
		if (((Dictionary<string, object>)query["action"]).TryGetValue("nonce", out var value))
		{
			dictionary.Add("nonce", value);
		}
		else
		{
			dictionary.Add("nonce", timestampProvider.GetTimestamp());
		}
		// Sign takes the dictionary by reference, so whatever it leaves in the variable is what
		// gets serialized.
		_signatureService.Sign(ref dictionary);
		return await SendAsync<T>(requestUri, httpMethod, token, JsonConvert.SerializeObject(dictionary)).ConfigureAwait(continueOnCapturedContext: false);
	}

	public async Task<T> SendAddressedAsync<T>(string requestUri, HttpMethod httpMethod, SyncDateTime timestampProvider, int recvWindow, CancellationToken token, Dictionary<string, object>? query = null)
	{
		// Uses the address given at construction, which is null for the public-only constructor.
		return await SendAddressedAsync<T>(requestUri, _address, httpMethod, timestampProvider, recvWindow, token, query).ConfigureAwait(continueOnCapturedContext: false);
	}

	public async Task<T> SendAddressedAsync<T>(string requestUri, string address, HttpMethod httpMethod, SyncDateTime timestampProvider, int recvWindow, CancellationToken token, Dictionary<string, object>? query = null)
	{
		Dictionary<string, object> dictionary = ((query == null) ? new Dictionary<string, object>(StringComparer.Ordinal) : new Dictionary<string, object>(query, StringComparer.Ordinal));
		// If the query already has a "user" key, Add throws.
		dictionary.Add("user", address);
		string content = SpanJson.JsonSerializer.Generic.Utf16.Serialize(dictionary);
		return await SendAsync<T>(requestUri, httpMethod, token, content).ConfigureAwait(continueOnCapturedContext: false);
	}

	public void Dispose()
	{
		// Disposing also disposes the HttpClient passed to the constructor, so that client cannot
		// be used afterwards.
		IsDisposed = true;
		_httpClient.Dispose();
	}

	private async Task<T> SendAsync<T>(string requestUri, HttpMethod httpMethod, CancellationToken token, object? content = null)
	{
		using HttpRequestMessage requestMessage = new HttpRequestMessage(httpMethod, _baseUrl + requestUri);
		// Null content sends no body. A string is sent unchanged, and any other object sends its
		// ToString text.
		if (content?.ToString() is { } text)
		{
			requestMessage.Content = new StringContent(text, Encoding.UTF8, "application/json");
		}
		HttpResponseMessage response = await _httpClient.SendAsync(requestMessage, token).ConfigureAwait(continueOnCapturedContext: false);
		using HttpContent responseContent = response.Content;
		// The body is read before the status check so that error responses can carry it.
		byte[] body = await responseContent.ReadAsByteArrayAsync(token).ConfigureAwait(continueOnCapturedContext: false);
		if (response.IsSuccessStatusCode)
		{
			try
			{
				// String results skip JSON parsing and return the raw UTF-8 text.
				if (typeof(T) == typeof(string))
				{
					return (T)(object)Encoding.UTF8.GetString(body);
				}
				return SpanJson.JsonSerializer.Generic.Utf8.Deserialize<T>(body);
			}
			catch (Exception ex) when (ex is InvalidOperationException or SpanJson.JsonParserException or InvalidCastException)
			{
				// Only parse and cast failures are wrapped. The wrapper keeps the status, the
				// headers and the raw body under "ResponseContent".
				DefaultRestException mappingException = new DefaultRestException("Failed to map response from " + requestUri, ex);
				mappingException.StatusCode = (int)response.StatusCode;
				mappingException.Headers = response.Headers.ToDictionary((KeyValuePair<string, IEnumerable<string>> h) => h.Key, (KeyValuePair<string, IEnumerable<string>> h) => h.Value, StringComparer.Ordinal);
				mappingException.Data.Add("ResponseContent", Encoding.UTF8.GetString(body));
				throw mappingException;
			}
		}
		// A non-success status throws with the raw body as the message, along with the status code
		// and headers.
		DefaultRestException exception = new DefaultRestException(Encoding.UTF8.GetString(body));
		exception.StatusCode = (int)response.StatusCode;
		exception.Headers = response.Headers.ToDictionary((KeyValuePair<string, IEnumerable<string>> h) => h.Key, (KeyValuePair<string, IEnumerable<string>> h) => h.Value, StringComparer.Ordinal);
		throw exception;
	}
}
