/*
 * Sends HTTP requests and deserializes the replies to T, either public or signed. Signed calls
 * also take a timestamp provider and a receive window.
 */
using System.Net.Http;
using TradeApp.Models.TradingSystem;

namespace TradeApp.TradingSystem.Interfaces;

internal interface IRestService : IDisposable{
	bool IsDisposed{ get; }
	Task<T> SendPublicAsync<T>(string requestUri, HttpMethod httpMethod, CancellationToken token, Dictionary<string, object>? query = null, object? content = null);
	Task<T> SendSignedAsync<T>(string requestUri, HttpMethod httpMethod, SyncDateTime timestampProvider, int recvWindow, CancellationToken token, Dictionary<string, object>? query = null, object? content = null);
}
