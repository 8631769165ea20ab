/*
 * Keeps one long-lived bidirectional gRPC stream for each open-interest server address and routes
 * terminal requests and responses through those streams. A background loop, started by the
 * singleton's constructor, reads the configured address list every second. It adds or drops
 * Connection entries and starts ConnectAndStreamAsync for any entry that is neither ready nor
 * connecting. Each connection feeds an unbounded request queue into its stream, sends a ping every
 * 10 seconds, and becomes ready once the server lists its supported exchanges. SendRequest chooses
 * a connection by exchange, and the manager raises events for responses, overall readiness and
 * exchange-set changes.
 */
using Grpc.Core;
using Grpc.Net.Client;

using System.Net.Http;
using System.Threading.Channels;
using Braroro.OpenInterest.Protos;

namespace TradeApp.TradingSystem.Braroro.OpenInterest {
    internal sealed class GrpcConnectionManager : IDisposable {
        private static readonly Object _lock = new Object();
        private static GrpcConnectionManager? _instance;
        private readonly List<Connection> _connections = new List<Connection>();
        private readonly object _connLock = new object();
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        private readonly Task _stateLoop;
        private readonly string _apiKey;
        private readonly string _user;
        private readonly string _time;
        private readonly string _version;
        /// <summary>
        /// One handler is shared by every GrpcChannel this class creates. Keep-alive pings every 30
        /// s, with a 20 s timeout, detect dead sockets. Multiple HTTP/2 connections let many
        /// streams avoid the per-connection stream limit.
        /// </summary>
        private readonly SocketsHttpHandler _httpHandler = new SocketsHttpHandler {
            PooledConnectionIdleTimeout = TimeSpan.FromMinutes(1),
            KeepAlivePingDelay = TimeSpan.FromSeconds(30),
            KeepAlivePingTimeout = TimeSpan.FromSeconds(20),
            EnableMultipleHttp2Connections = true
        };

        public event Action<global::Braroro.OpenInterest.Protos.TerminalResponse>? ResponseReceived;
        public event Action<bool>? ConnectionStateChanged;
        public event Action? SupportedExchangesChanged;

        private bool _isReady = false;
        public bool IsReady {
            get => _isReady;
            private set => _isReady = value;
        }


        private GrpcConnectionManager(string apiKey, string user, string time, string version) {
            _apiKey = apiKey;
            _user = user;
            _time = time;
            _version = version;

            _stateLoop = Task.Run( StateLoopAsync);
        }

        /// <summary>
        /// Uses double-checked locking. Only the first call's arguments are used, and later calls
        /// return the existing instance whatever they pass.
        /// </summary>
        public static GrpcConnectionManager GetInstance(string apiKey, string user, string time, string version) {
            if (_instance == null) {
                lock (_lock) {
                    if (_instance == null) {
                        _instance = new GrpcConnectionManager(apiKey, user, time, version);
                    }
                }
            }
            return _instance;
        }

        /// <summary>
        /// Cancels the shared token first, which ends the state loop and every linked
        /// per-connection token. It then completes each request queue and disposes the streams and
        /// channels. The shared handler is disposed last because channels were created with
        /// DisposeHttpClient = false.
        /// </summary>
        public void Dispose() {
            _cts.Cancel();
            lock (_connLock) {
                foreach (var c in _connections) {
                    c.RequestChannel.Writer.TryComplete();
                    c.ActiveStream?.Dispose();
                    c.Channel?.Dispose();
                }
            }
            _httpHandler.Dispose();
            _cts.Dispose();
        }

        /// <summary>
        /// Requests whose command carries no exchange keep the target value 0. Selection tries
        /// three tiers in turn: a ready connection that lists the exchange, then any ready
        /// connection, then any connection not marked InitializationRequested.
        /// </summary>
        public void SendRequest(global::Braroro.OpenInterest.Protos.TerminalRequest req) {
            uint targetExchange = 0;

            if (req.CommandCase == global::Braroro.OpenInterest.Protos.TerminalRequest.CommandOneofCase.SubscribeOi)
                targetExchange = req.SubscribeOi.Exchange;
            else if (req.CommandCase == global::Braroro.OpenInterest.Protos.TerminalRequest.CommandOneofCase.UnsubscribeOi)
                targetExchange = req.UnsubscribeOi.Exchange;
            else if (req.CommandCase == global::Braroro.OpenInterest.Protos.TerminalRequest.CommandOneofCase.GetOiHistory)
                targetExchange = req.GetOiHistory.Exchange;

            Connection? target;
            lock (_connLock) {
                target = _connections.Find(c => c.IsReady && c.SupportedExchanges.Contains(targetExchange));
                if (target == null)
                    target = _connections.Find(c => c.IsReady);
                // The third tier can pick a connection that is not yet connected.
                // ConnectAndStreamAsync drains its queue when an attempt starts, so a request
                // queued before that point is discarded.
                if (target == null)
                    target = _connections.Find(c => !c.InitializationRequested);
            }

            // If no connection matches, the request is dropped silently. TryWrite on a completed
            // queue also returns false without throwing.
            if (target != null) {
                target.RequestChannel.Writer.TryWrite(req);
            }
        }

        /// <summary>
        /// Returns the union of exchange ids from ready connections only, with duplicates removed.
        /// The result is empty when nothing is ready.
        /// </summary>
        public IEnumerable<uint> GetSupportedExchanges() {
            var list = new HashSet<uint>();
            lock (_connLock) {
                foreach (var c in _connections.Where(c => c.IsReady)) {
                    foreach (var ex in c.SupportedExchanges) {
                        list.Add(ex);
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Clamps the attempt to 1..5, computes 2^attempt seconds and applies a random factor in
        /// [0.5, 1.5). For example, attempt 3 gives 8 s, so 4–12 s; attempt 0 is treated as 1,
        /// giving 1–3 s; attempt 10 is treated as 5, giving 16–48 s.
        /// </summary>
        internal static TimeSpan GetReconnectDelay(int attempt) {
            return TimeSpan.FromSeconds(Math.Min(60, Math.Pow(2, Math.Min(5, Math.Max(1, attempt)))) * (0.5 + Random.Shared.NextDouble()));
        }

        /// <summary>
        /// Per-address state shared by the state loop, SendRequest and the connection's own reader,
        /// writer and ping tasks.
        /// </summary>
        private sealed class Connection {
            private readonly GrpcConnectionManager _manager;
            public Connection(GrpcConnectionManager manager, string address) {
                _manager = manager;
                _address = address;
                // SingleReader holds because only the WriteTask reads the queue. There are several
                // writers: SendRequest, the handshake and the ping task.
                RequestChannel = System.Threading.Channels.Channel.CreateUnbounded<global::Braroro.OpenInterest.Protos.TerminalRequest>(new UnboundedChannelOptions {
                    SingleReader = true,
                    SingleWriter = false
                });
                SupportedExchanges = new HashSet<uint>();
            }

            private bool _isReady = false;
            public bool IsReady {
                get => _isReady;
                // Becoming ready clears the unready timer and the backoff counter, so the next
                // drop starts again at attempt 1. Any change, in either direction, raises
                // SupportedExchangesChanged.
                set {
                    if (value != _isReady) {
                        _isReady = value;
                        if (_isReady) {
                            UnreadySince = DateTime.MinValue;
                            ReconnectAttempt = 0;
                        }
                        _manager.SupportedExchangesChanged?.Invoke();
                    }
                }
            }

            private readonly string _address;
            public string Address => _address;
            public GrpcChannel? Channel { get; set; }
            public AsyncDuplexStreamingCall<TerminalRequest, TerminalResponse>? ActiveStream { get; set; }

            public System.Threading.Channels.Channel<TerminalRequest> RequestChannel { get; }
            public HashSet<uint> SupportedExchanges { get; }
            private bool _isConnecting = false;
            public bool IsConnecting { get => _isConnecting; set => _isConnecting = value; }
            /// <summary>
            /// Set only when a connection has stayed unready for over 30 minutes. Nothing in this
            /// class resets it, so the state loop and SendRequest then skip that entry while its
            /// address stays listed.
            /// </summary>
            private bool _initializationRequested = false;
            public bool InitializationRequested { get => _initializationRequested; set => _initializationRequested = value; }

            private DateTime _unreadySince = DateTime.MinValue;
            public DateTime UnreadySince { get => _unreadySince; set => _unreadySince = value; }

            private int _reconnectAttempt = 0;
            public int ReconnectAttempt { get => _reconnectAttempt; set => _reconnectAttempt = value; }

            public Task? WriteTask { get; set; }
            public Task? PingTask { get; set; }

            /// <summary>
            /// Starts at construction time, so the first pong deadline counts from when the entry
            /// was created.
            /// </summary>
            private DateTime _lastPongReceived = DateTime.UtcNow;
            public DateTime LastPongReceived { get => _lastPongReceived; set => _lastPongReceived = value; }
        }

        /// <summary>
        /// Because of the Conditional attribute, calls and their interpolated arguments are left
        /// out unless DEBUG is defined; the body is empty.
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        private void TryLog(string msg) {
        }

        private async Task StateLoopAsync() {
            while (!_cts.IsCancellationRequested) {
                try {
                    // Ordinal Distinct removes duplicate addresses, so each address gets exactly
                    // one Connection.
                    var addrs = TradingCore.SymbolsManager.OpenInterestServerAddresses?.Distinct(StringComparer.Ordinal).ToList();

                    // With no addresses configured, overall readiness is dropped and the list is
                    // checked again after 2 s. Existing connections are left untouched.
                    if (addrs == null || addrs.Count == 0) {
                        if (IsReady) {
                            IsReady = false;
                            ConnectionStateChanged?.Invoke(false);
                        }
                        await Task.Delay(2000, _cts.Token).ConfigureAwait(false);
                        continue;
                    }

                    lock (_connLock) {
                        // Entries for addresses no longer configured are removed from the list.
                        // Their running tasks are not cancelled here.
                        _connections.RemoveAll(c => !addrs.Contains(c.Address));

                        foreach (var addr in addrs) {
                            if (!_connections.Exists(c => string.Equals(c.Address, addr, StringComparison.Ordinal))) {
                                _connections.Add(new Connection(this, addr));
                            }
                        }
                    }

                    bool anyReady = false;
                    var conns = _connections.ToList();

                    foreach (var c in conns) {
                        if (c.IsReady) {
                            anyReady = true;
                        } else {
                            if (!c.IsConnecting && !c.InitializationRequested) {
                                // The first pass that sees an entry unready only starts its timer,
                                // and a connect is still launched on that pass.
                                if (c.UnreadySince == DateTime.MinValue) {
                                    c.UnreadySince = DateTime.UtcNow;
                                } else if ((DateTime.UtcNow - c.UnreadySince).TotalMinutes > 30) {
                                    TryLog($"[System] Unready connection {c.Address} persists over 30 mins. Skipping.");
                                    c.InitializationRequested = true;
                                    continue;
                                }
                                // Fire-and-forget. IsConnecting is set inside
                                // ConnectAndStreamAsync, which keeps later passes from starting a
                                // second session while one runs.
                                _ = Task.Run(() => ConnectAndStreamAsync(c));
                            }
                        }
                    }

                    // ConnectionStateChanged fires only on transitions of the aggregate flag, not
                    // on every pass.
                    if (anyReady && !IsReady) {
                        IsReady = true;
                        ConnectionStateChanged?.Invoke(true);
                    } else if (!anyReady && IsReady) {
                        IsReady = false;
                        ConnectionStateChanged?.Invoke(false);
                    }

                    await Task.Delay(1000, _cts.Token).ConfigureAwait(false);
                } catch (OperationCanceledException) {
                    break;
                } catch (Exception) {
                    // Any other failure waits 2 s before the next pass instead of ending the loop.
                    await Task.Delay(2000, _cts.Token).ConfigureAwait(false);
                }
            }
        }

        private async Task ConnectAndStreamAsync(Connection conn) {
            if (conn.IsConnecting) return;
            conn.IsConnecting = true;

            // Any requests still queued from an earlier session are discarded before the new
            // handshake. The linked token lets either manager disposal or this method's own
            // cleanup stop the writer, ping and read loops.
            CancellationTokenSource connCts;
            while (conn.RequestChannel.Reader.TryRead(out _));
            connCts = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
            var ctToken = connCts.Token;

            try {
                try {
                    // DisposeHttpClient = false keeps the shared handler alive when this channel
                    // is disposed.
                    conn.Channel = GrpcChannel.ForAddress(conn.Address, new GrpcChannelOptions {
                        HttpHandler = _httpHandler,
                        DisposeHttpClient = false
                    });

                    var client = new global::Braroro.OpenInterest.Protos.TerminalStreamService.TerminalStreamServiceClient(conn.Channel);

                    conn.ActiveStream = client.OpenTerminalStream(cancellationToken: ctToken);

                    // The handshake is the first queued item. It carries the credentials and a
                    // ping, and the writer sends it ahead of anything queued afterwards.
                    conn.RequestChannel.Writer.TryWrite(new global::Braroro.OpenInterest.Protos.TerminalRequest {
                        Version = _version, ApiKey = _apiKey, User = _user, Time = _time, Ping = new PingRequest { ClientTimeMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() }
                    });

                    // This task is the only reader of the queue. It forwards requests in order to
                    // the gRPC request stream until the token is cancelled or the stream is
                    // cleared.
                    conn.WriteTask = Task.Run(async () => {
                        try {
                            await foreach (var request in conn.RequestChannel.Reader.ReadAllAsync(ctToken).ConfigureAwait(false)) {
                                if (conn.ActiveStream == null) break;
                                await conn.ActiveStream.RequestStream.WriteAsync(request, ctToken).ConfigureAwait(false);
                            }
                        } catch (OperationCanceledException) { } catch (Exception) { }
                    }, ctToken);

                    // The ping task checks every 10 s. If no pong has arrived for over 30 s, it
                    // disposes the stream, which faults the response loop below and leads to
                    // cleanup and a reconnect.
                    conn.PingTask = Task.Run(async () => {
                        try {
                            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(10));
                            while (await timer.WaitForNextTickAsync(ctToken).ConfigureAwait(false)) {
                                if (conn.ActiveStream == null) break;
                                var diff = DateTime.UtcNow - conn.LastPongReceived;
                                if (diff.TotalSeconds > 30) {
                                    conn.ActiveStream?.Dispose();
                                    break;
                                }

                                conn.RequestChannel.Writer.TryWrite(new global::Braroro.OpenInterest.Protos.TerminalRequest {
                                    Version = _version,
                                    ApiKey = _apiKey,
                                    User = _user,
                                    Time = _time,
                                    Ping = new PingRequest { ClientTimeMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() }
                                });
                            }
                        } catch (OperationCanceledException) { } catch (Exception) { }
                    }, ctToken);

                    try {
                        await foreach (var response in conn.ActiveStream.ResponseStream.ReadAllAsync(ctToken).ConfigureAwait(false)) {
                            // A SupportedExchanges message replaces the set completely and marks
                            // the connection ready, which SendRequest and the aggregate flag then
                            // use. A pong only refreshes the liveness timestamp.
                            if (response.PayloadCase == global::Braroro.OpenInterest.Protos.TerminalResponse.PayloadOneofCase.SupportedExchanges) {
                                conn.SupportedExchanges.Clear();
                                foreach (var ex in response.SupportedExchanges.Exchanges) {
                                    conn.SupportedExchanges.Add(ex.Id);
                                }
                                conn.IsReady = true;
                            } else if (response.PayloadCase == global::Braroro.OpenInterest.Protos.TerminalResponse.PayloadOneofCase.Pong) {
                                conn.LastPongReceived = DateTime.UtcNow;
                            }
                            // Every response is forwarded, including pongs and exchange lists.
                            ResponseReceived?.Invoke(response);
                        }
                    } catch (OperationCanceledException) { } catch (Exception ex) {
                        TryLog($"[{conn.Address}] Stream closed with exception: {ex.Message}");
                    } finally {
                        // Runs however the read loop ends, whether the server closed the stream,
                        // the token was cancelled or the stream failed.
                        conn.IsReady = false;
                    }

                    // Cancelling stops the writer and ping tasks. Awaiting them before disposal
                    // keeps them from touching a disposed stream.
                    connCts.Cancel();

                    if (conn.WriteTask != null) {
                        try { await conn.WriteTask.ConfigureAwait(false); } catch { }
                    }
                    if (conn.PingTask != null) {
                        try { await conn.PingTask.ConfigureAwait(false); } catch { }
                    }

                    conn.ActiveStream?.Dispose();
                    conn.Channel?.Dispose();
                    conn.ActiveStream = null;
                    conn.Channel = null;

                    // Backoff grows with each consecutive failure. It is reset only when the
                    // server again reports its exchanges.
                    conn.ReconnectAttempt++;
                    TryLog($"[{conn.Address}] Reconnecting after cleanup, attempt {conn.ReconnectAttempt}...");
                    await Task.Delay(GetReconnectDelay(conn.ReconnectAttempt), _cts.Token).ConfigureAwait(false);
                } catch (Exception ex) {
                    TryLog($"[{conn.Address}] Connection attempt failed: {ex.Message}");
                    conn.IsReady = false;
                    conn.ReconnectAttempt++;
                    await Task.Delay(GetReconnectDelay(conn.ReconnectAttempt), _cts.Token).ConfigureAwait(false);
                }
            } finally {
                // Clearing IsConnecting lets the state loop launch the next attempt on a later
                // pass.
                connCts.Dispose();
                conn.IsConnecting = false;
            }
        }
    }
}
