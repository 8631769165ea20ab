/*
 * Runs kline and cluster history requests over one shared gRPC duplex stream per server address,
 * so concurrent fetches to the same server reuse a single connection. GetSessionAsync caches one
 * connect task per address, drops dead sessions and retries. It returns null when the feature is
 * off, the address is marked incompatible or the Hello handshake fails, and callers treat that
 * null as "no stream available". Each Session tags requests with an increasing id and runs one
 * background read loop that routes responses by id into per-request channels, while a ping loop
 * watches for pongs. A failed write, the end of the read loop or a missing pong closes the
 * session, and every pending request then fails with StreamClosedException.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using Grpc.Core;
using Grpc.Net.Client;
using TradeApp.Core.Enums;
using static TradeApp.Core.ProgramCore;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.History;
using Braroro.Enums;
using Braroro.HistoryService.Protos;
using HSE = Braroro.HistoryService.Protos.HistoryStreamService.HistoryStreamServiceClient;

namespace TradeApp.TradingSystem.Braroro;

internal sealed class BraroroHistoryStreamClient : IDisposable
{
	/// <summary>
	/// Thrown to readers when their session closes or the response stream ends; the fetch methods
	/// report it as ServerError with its message.
	/// </summary>
	internal sealed class StreamClosedException : Exception
	{
		public StreamClosedException() : base("History stream closed") { }

		public StreamClosedException(string message) : base(message) { }

		public StreamClosedException(string message, Exception innerException) : base(message, innerException) { }
	}

	private static readonly TimeSpan _openTimeout = TimeSpan.FromSeconds(10);
	private static readonly TimeSpan _pingInterval = TimeSpan.FromSeconds(15);
	/// <summary>
	/// The check uses strict greater-than, so a pong seen exactly 30 seconds ago still passes; with
	/// checks every 15 seconds, a silent server is detected at the first check after 30 seconds.
	/// </summary>
	private static readonly TimeSpan _pongTimeout = TimeSpan.FromSeconds(30);

	/// <summary>
	/// Static, so it applies to every client instance; while false GetSessionAsync returns null
	/// before touching the cache.
	/// </summary>
	public static bool Enabled { get; set; } = false;

	/// <summary>
	/// Called once per connect attempt, and each Session builds its channel on the HttpClient it
	/// returns.
	/// </summary>
	private readonly Func<HttpClient> _httpClient;
	/// <summary>
	/// Holds the connect task rather than the session, so concurrent callers for one address await
	/// a single handshake; a null result means that handshake failed.
	/// </summary>
	private readonly Dictionary<string, Task<Session?>> _connections = new(StringComparer.Ordinal);
	private readonly Lock _gate = new();
	/// <summary>
	/// Used as a set of addresses whose server answered Unimplemented; they are skipped until Reset
	/// clears it.
	/// </summary>
	private readonly ConcurrentDictionary<string, byte> _incompatible = new(StringComparer.Ordinal);

	public BraroroHistoryStreamClient(Func<HttpClient> httpClient) => _httpClient = httpClient;

	public void Dispose() => Reset();

	/// <summary>
	/// Snapshots and clears the cache under the lock, then closes sessions outside it; only
	/// successfully completed tasks have a session to close.
	/// </summary>
	public void Reset()
	{
		List<Task<Session?>> connections;
		lock (_gate)
		{
			connections = [.. _connections.Values];
			_connections.Clear();
		}

		foreach (var connection in connections.Where(static c => c.IsCompletedSuccessfully))
			connection.Result?.Close();

		_incompatible.Clear();
	}

	/// <summary>
	/// Returns null when no session exists; otherwise gathers every chunk until the server marks
	/// the last one, passing each non-empty chunk to asyncUpdate along the way.
	/// </summary>
	public async Task<BraroroKlinesHistoryFetchResult?> GetKlinesAsync(string address, StreamKlinesRequest request,
		KlineIntervalType interval, Action<Kline[], bool>? asyncUpdate, CancellationToken cancellationToken)
	{
		var session = await GetSessionAsync(address, cancellationToken).ConfigureAwait(false);
		if (session is null)
			return null;

		var klines = new Google.Protobuf.Collections.RepeatedField<KlineProto>();
		try
		{
			await foreach (var response in session.Send(new() { GetKlines = request }, cancellationToken).ConfigureAwait(false))
			{
				if (response.PayloadCase == HistoryResponse.PayloadOneofCase.Error)
					return BraroroKlinesHistoryFetchResult.Fail(GetStatus(response.Error.Code), response.Error.Message);

				if (response.Klines.Klines.Count != 0)
				{
					klines.AddRange(response.Klines.Klines);
					if (asyncUpdate is not null)
					{
						// A separate field is built so the callback sees only the klines of this
						// response, while klines keeps the full history for the final result.
						var chunk = new Google.Protobuf.Collections.RepeatedField<KlineProto>();
						chunk.AddRange(response.Klines.Klines);
						asyncUpdate(BraroroKlinesHistoryFetchResult.Success(chunk).ConvertToKlines(interval), false);
					}
				}
			}
		}
		catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
		{
			return BraroroKlinesHistoryFetchResult.Fail(BraroroHistoryFetchStatus.Canceled, null);
		}
		catch (StreamClosedException ex)
		{
			return BraroroKlinesHistoryFetchResult.Fail(BraroroHistoryFetchStatus.ServerError, ex.Message);
		}

		return BraroroKlinesHistoryFetchResult.Success(klines);
	}

	public async Task<BraroroClusterHistoryFetchResult?> GetClustersAsync(string address,
		StreamClustersRequest request, Action<IEnumerable<ClusterProto>> update, CancellationToken cancellationToken)
	{
		var session = await GetSessionAsync(address, cancellationToken).ConfigureAwait(false);
		if (session is null)
			return null;

		// Keyed by TimeMs so a cluster split across responses is merged: a TimeMs of 1000 with
		// levels A, then 1000 with levels B, yields one cluster holding A then B. The first copy
		// is cloned so appending levels does not alter the proto handed to update.
		var clusters = new Dictionary<long, ClusterProto>();
		try
		{
			await foreach (var response in session.Send(new() { GetClusters = request }, cancellationToken).ConfigureAwait(false))
			{
				if (response.PayloadCase == HistoryResponse.PayloadOneofCase.Error)
					return BraroroClusterHistoryFetchResult.Fail(GetStatus(response.Error.Code), response.Error.Message);

				foreach (var cluster in response.Clusters.Clusters)
				{
					if (!clusters.TryGetValue(cluster.TimeMs, out var existing))
						clusters.Add(cluster.TimeMs, cluster.Clone());
					else
						existing.Levels.AddRange(cluster.Levels);
				}

				// Called once per response with that response's clusters as received, even when
				// the list is empty.
				update(response.Clusters.Clusters);
			}
		}
		catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
		{
			return BraroroClusterHistoryFetchResult.Fail(BraroroHistoryFetchStatus.Canceled, null);
		}
		catch (StreamClosedException ex)
		{
			return BraroroClusterHistoryFetchResult.Fail(BraroroHistoryFetchStatus.ServerError, ex.Message);
		}

		var result = new Google.Protobuf.Collections.RepeatedField<ClusterProto>();
		result.AddRange(clusters.Values.OrderBy(static x => x.TimeMs));
		return BraroroClusterHistoryFetchResult.Success(result);
	}

	/// <summary>
	/// Maps HTTP-style error codes from the server; any code not listed becomes ServerError.
	/// </summary>
	internal static BraroroHistoryFetchStatus GetStatus(int code) => code switch
	{
		400 => BraroroHistoryFetchStatus.UnsupportedSymbol,
		403 => BraroroHistoryFetchStatus.AuthError,
		429 => BraroroHistoryFetchStatus.RateLimited,
		499 => BraroroHistoryFetchStatus.Canceled,
		504 => BraroroHistoryFetchStatus.Timeout,
		_ => BraroroHistoryFetchStatus.ServerError,
	};

	/// <summary>
	/// Loops until it gets a live session or a failed connect. Cancelling only stops this caller's
	/// wait, so the shared connect task keeps running for others.
	/// </summary>
	private async Task<Session?> GetSessionAsync(string address, CancellationToken cancellationToken)
	{
		if (!Enabled || _incompatible.ContainsKey(address))
			return null;

		while (true)
		{
			Task<Session?> task;
			lock (_gate)
			{
				if (!_connections.TryGetValue(address, out task!))
					_connections[address] = task = ConnectAsync(address);
			}

			var session = await task.WaitAsync(cancellationToken).ConfigureAwait(false);
			if (session?.Alive is true)
				return session;

			lock (_gate)
			{
				// Removes the entry only if it is still the task just awaited, so a fresh connect
				// started by another caller is kept; the next pass then starts a new connect.
				if (_connections.TryGetValue(address, out var current) && ReferenceEquals(current, task))
					_connections.Remove(address);
			}

			// A failed connect has already been removed, so a later call tries again instead of
			// reusing the failure.
			if (session is null)
				return null;
		}
	}

	/// <summary>
	/// Takes no token; the handshake is bounded by _openTimeout inside OpenAsync, and every failure
	/// path closes the session before returning null.
	/// </summary>
	private async Task<Session?> ConnectAsync(string address)
	{
		var hello = new HistoryRequest
		{
			Hello = new()
			{
				Version = "2.0",
				ApiKey = TradingCore.SymbolsManager.ServerApiKey,
				User = TradingCore.BraroroLK.UserID,
				Time = TradingCore.SymbolsManager.AuthorizeTimeStamp
			}
		};

		var session = new Session(address, _httpClient());
		try
		{
			var response = await session.OpenAsync(hello).ConfigureAwait(false);
			if (response.PayloadCase == HistoryResponse.PayloadOneofCase.Hello)
			{
				LogManager.Logging(AppNotification.BraroroHistoryStreamOpened, [address, response.Hello.ServerVersion], null);
				return session;
			}

			// Any reply other than Hello is treated as an error reply, and its code and message
			// are logged.
			session.Close();
			LogManager.Logging(AppNotification.BraroroHistoryStreamUnavailable,
				[address, $"{response.Error.Code} {response.Error.Message}"], null);
			return null;
		}
		catch (RpcException ex) when (ex.StatusCode == StatusCode.Unimplemented)
		{
			session.Close();
			// Only Unimplemented is remembered; other failures are retried on the next request.
			_incompatible.TryAdd(address, 0);
			LogManager.Logging(AppNotification.BraroroHistoryStreamUnavailable,
				[address, "protocol 2 is not supported by the server"], null);
			return null;
		}
		catch (Exception ex) when (ex is RpcException or OperationCanceledException or HttpRequestException or StreamClosedException)
		{
			session.Close();
			LogManager.Logging(AppNotification.BraroroHistoryStreamUnavailable, [address, ex.Message], null);
			return null;
		}
	}

	private sealed class Session
	{
		/// <summary>
		/// Maps request id to the channel of its caller; responses whose id is not here are dropped
		/// by the read loop.
		/// </summary>
		private readonly ConcurrentDictionary<ulong, Channel<HistoryResponse>> _pending = new();
		/// <summary>
		/// Serializes writes, because the request stream takes one write at a time from the ping
		/// loop, cancels and callers alike.
		/// </summary>
		private readonly SemaphoreSlim _send = new(1, 1);
		/// <summary>
		/// Cancelled by Close, which stops the read loop, the ping loop and any waiting or running
		/// send.
		/// </summary>
		private readonly CancellationTokenSource _shutdown = new();
		private readonly GrpcChannel _channel;
		private readonly string _address;
		private AsyncDuplexStreamingCall<HistoryRequest, HistoryResponse> _call;
		private long _nextId;
		private long _lastSeen = DateTime.UtcNow.Ticks;
		/// <summary>
		/// 0 while open, 1 once closed; changed only through Interlocked.Exchange in Close.
		/// </summary>
		private int _closed;

		public Session(string address, HttpClient client)
		{
			_address = address;
			_channel = GrpcChannel.ForAddress(address, new() { HttpClient = client });
		}

		public bool Alive => Volatile.Read(ref _closed) == 0;

		/// <summary>
		/// The channel is registered before sending so a fast reply is not dropped. The sequence
		/// ends after an Error or a chunk flagged Last.
		/// </summary>
		public async IAsyncEnumerable<HistoryResponse> Send(HistoryRequest request,
			[EnumeratorCancellation] CancellationToken cancellationToken)
		{
			request.RequestId = (ulong)Interlocked.Increment(ref _nextId);
			var responses = Channel.CreateUnbounded<HistoryResponse>(new()
			{
				SingleReader = true,
				SingleWriter = true
			});
			_pending[request.RequestId] = responses;
			var completedNormally = false;

			try
			{
				await SendAsync(request, cancellationToken).ConfigureAwait(false);
				await foreach (var response in ReadAllPendingAsync(responses.Reader, cancellationToken).ConfigureAwait(false))
				{
					completedNormally = response.PayloadCase switch
					{
						HistoryResponse.PayloadOneofCase.Error => true,
						HistoryResponse.PayloadOneofCase.Klines => response.Klines.Last,
						HistoryResponse.PayloadOneofCase.Clusters => response.Clusters.Last,
						_ => false
					};

					yield return response;

					if (completedNormally)
						yield break;
				}
			}
			finally
			{
				_pending.TryRemove(request.RequestId, out _);
				// A Cancel is sent only when the caller's token stopped an unfinished request on a
				// live session; it is not awaited.
				if (!completedNormally && cancellationToken.IsCancellationRequested && Alive)
					_ = CancelAsync(request.RequestId);
			}
		}

		public void Close()
		{
			// Makes Close idempotent, so only the first caller shuts down the session.
			if (Interlocked.Exchange(ref _closed, 1) == 1)
				return;

			_shutdown.Cancel();
			// Completing with an exception makes each waiting reader's ChannelClosedException
			// carry this message, which ReadAllPendingAsync rethrows as StreamClosedException.
			foreach (var pending in _pending.Values)
				pending.Writer.TryComplete(new StreamClosedException());

			_call?.Dispose();
			_channel.Dispose();
		}

		/// <summary>
		/// Drains everything buffered after each wait. A channel completed without error also
		/// raises StreamClosedException, so a request never ends silently before its final chunk.
		/// </summary>
		private static async IAsyncEnumerable<HistoryResponse> ReadAllPendingAsync(ChannelReader<HistoryResponse> reader,
			[EnumeratorCancellation] CancellationToken cancellationToken)
		{
			while (true)
			{
				bool hasItem;
				try
				{
					hasItem = await reader.WaitToReadAsync(cancellationToken).ConfigureAwait(false);
				}
				catch (ChannelClosedException ex)
				{
					throw new StreamClosedException(ex.InnerException?.Message ?? "History stream closed", ex);
				}

				if (!hasItem)
					throw new StreamClosedException();

				while (reader.TryRead(out var response))
					yield return response;
			}
		}

		/// <summary>
		/// A closed session needs no cancel, so StreamClosedException is ignored here.
		/// </summary>
		private async Task CancelAsync(ulong id)
		{
			try
			{
				await SendAsync(new() { Cancel = new() { TargetRequestId = id } }, CancellationToken.None)
					.ConfigureAwait(false);
			}
			catch (StreamClosedException)
			{
			}
		}

		/// <summary>
		/// Write failures not caused by the caller's token close the whole session, since the
		/// shared stream is then unusable.
		/// </summary>
		private async Task SendAsync(HistoryRequest request, CancellationToken cancellationToken)
		{
			using var linked = CancellationTokenSource.CreateLinkedTokenSource(_shutdown.Token, cancellationToken);
			try
			{
				await _send.WaitAsync(linked.Token).ConfigureAwait(false);
			}
			catch (OperationCanceledException ex) when (!cancellationToken.IsCancellationRequested)
			{
				throw new StreamClosedException(ex.Message, ex);
			}
			// The semaphore wait sits outside this try, so Release runs only after the wait has
			// succeeded.
			try
			{
				await _call.RequestStream.WriteAsync(request, linked.Token).ConfigureAwait(false);
			}
			catch (Exception ex) when ((ex is RpcException or InvalidOperationException or OperationCanceledException) &&
				!cancellationToken.IsCancellationRequested)
			{
				Close();
				throw new StreamClosedException(ex.Message, ex);
			}
			finally
			{
				_send.Release();
			}
		}

		/// <summary>
		/// Must run once before Send, because it creates _call. The timeout covers the Hello write
		/// and the first read together, and the loops start only after a Hello reply.
		/// </summary>
		public async Task<HistoryResponse> OpenAsync(HistoryRequest hello)
		{
			_call = new HSE(_channel).OpenHistoryStream(cancellationToken: _shutdown.Token);
			using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_shutdown.Token);
			timeout.CancelAfter(_openTimeout);

			await _call.RequestStream.WriteAsync(hello, timeout.Token).ConfigureAwait(false);
			if (!await _call.ResponseStream.MoveNext(timeout.Token).ConfigureAwait(false))
				throw new StreamClosedException("History stream closed before Hello");

			var response = _call.ResponseStream.Current;
			if (response.PayloadCase == HistoryResponse.PayloadOneofCase.Hello)
			{
				_ = ReadLoopAsync();
				_ = PingLoopAsync();
			}
			return response;
		}

		/// <summary>
		/// The only reader of the response stream; it closes the session whenever it ends, whether
		/// by stream end or by error.
		/// </summary>
		private async Task ReadLoopAsync()
		{
			try
			{
				while (await _call.ResponseStream.MoveNext(_shutdown.Token).ConfigureAwait(false))
				{
					var response = _call.ResponseStream.Current;
					if (response.PayloadCase == HistoryResponse.PayloadOneofCase.Pong)
					{
						// Only a pong refreshes the liveness time; data responses do not.
						Interlocked.Exchange(ref _lastSeen, DateTime.UtcNow.Ticks);
						continue;
					}

					if (_pending.TryGetValue(response.RequestId, out var pending))
						pending.Writer.TryWrite(response);
				}
			}
			catch (Exception ex) when (ex is RpcException or OperationCanceledException or InvalidOperationException or IOException)
			{
			}
			finally
			{
				Close();
			}
		}

		/// <summary>
		/// Stops when the session closes or a ping send fails; a failed send has already closed the
		/// session inside SendAsync.
		/// </summary>
		private async Task PingLoopAsync()
		{
			try
			{
				while (Alive)
				{
					await Task.Delay(_pingInterval, _shutdown.Token).ConfigureAwait(false);
					if (DateTime.UtcNow.Ticks - Interlocked.Read(ref _lastSeen) > _pongTimeout.Ticks)
					{
						LogManager.Logging(AppNotification.BraroroHistoryStreamUnavailable, [_address, "no pong"], null);
						Close();
						break;
					}

					await SendAsync(new()
					{
						Ping = new()
						{
							ClientTimeMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
						}
					}, CancellationToken.None).ConfigureAwait(false);
				}
			}
			catch (Exception ex) when (ex is OperationCanceledException or StreamClosedException)
			{
			}
		}
	}
}
