// Stand-in for the prop servers the terminal's Prop mode signs in to and trades on (outside servers,
// not rebuilt): four TCP listeners speaking the prop frame format (4-byte little-endian length +
// payload, BinaryWriter encoding, signed LEB128 numbers):
// - login: byte 100 + JSON request; accepts only the login and password it was started with and
//   refuses any other with a message; the reply names the other three servers at Host (a numeric
//   address) and a token they take as login;
// - trading: the user data snapshot (boards, account, instruments, orders, fills, positions,
//   portfolio, time), place and cancel transactions matched on the stand-in's own books (Market.cs),
//   pushes of orders, fills, closed deals and portfolio;
// - market data: ticker, depth and trade streams per instrument, each numbered in sequence per
//   connection, a fresh snapshot for every set flag of each subscription frame, then deltas;
// - history: date lists, bars and clusters made from the instruments' trades (Moscow dates and times).
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace TradeApp.Stubs.PropServers;

public sealed class PropServersOptions
{
    public string Login { get; init; } = "trader";
    public string Password { get; init; } = "secret";
    /// <summary>The numeric address the listeners take and the login reply names.</summary>
    public string Host { get; init; } = "127.0.0.1";
    /// <summary>The login server's port (0 = any free one); the other three take the next ports (or free ones).</summary>
    public int Port { get; init; }
    public TimeSpan Tick { get; init; } = TimeSpan.FromMilliseconds(500);
    /// <summary>Above 0: history data goes out gzipped, in parts of at most this many bytes (0 = plain, one part).</summary>
    public int HistoryPartSize { get; init; }
}

public sealed class PropServersApp : IAsyncDisposable
{
    private static readonly TimeZoneInfo Moscow = TimeZoneInfo.FindSystemTimeZoneById(OperatingSystem.IsWindows() ? "Russian Standard Time" : "Europe/Moscow");
    private const int MaxFrame = 4 * 1024 * 1024;
    private readonly PropServersOptions _options;
    private readonly TcpListener[] _listeners;
    private readonly CancellationTokenSource _stop = new();
    private readonly ConcurrentDictionary<string, string> _tokens = new();
    private readonly ConcurrentDictionary<Connection, byte> _trading = new();
    private readonly ConcurrentDictionary<Connection, MarketDataSession> _marketData = new();
    private readonly List<Task> _tasks = [];
    private readonly Market _market = new();

    private PropServersApp(PropServersOptions options)
    {
        _options = options;
        var address = IPAddress.Parse(options.Host);
        _listeners = Enumerable.Range(0, 4).Select(i => new TcpListener(address, options.Port == 0 ? 0 : options.Port + i)).ToArray();
    }

    public int LoginPort => Port(0);
    public int TradingPort => Port(1);
    public int MarketDataPort => Port(2);
    public int HistoryPort => Port(3);

    /// <summary>The token the login server issued last (the trading, market-data and history servers take only issued ones).</summary>
    public string? LastToken { get; private set; }

    private int Port(int i) => ((IPEndPoint)_listeners[i].LocalEndpoint).Port;

    public static PropServersApp Start(PropServersOptions options)
    {
        var app = new PropServersApp(options);
        Func<Connection, Task>[] sessions = [app.LoginSessionAsync, app.TradingSessionAsync, app.MarketDataSessionAsync, app.HistorySessionAsync];
        for (var i = 0; i < 4; i++)
        {
            app._listeners[i].Start();
            app._tasks.Add(app.AcceptAsync(app._listeners[i], sessions[i]));
        }
        app._tasks.Add(app.RunMarketAsync());
        return app;
    }

    public async ValueTask DisposeAsync()
    {
        await _stop.CancelAsync();
        foreach (var listener in _listeners)
            listener.Stop();
        foreach (var connection in _trading.Keys.Concat(_marketData.Keys))
            connection.Dispose();
        try { await Task.WhenAll(_tasks); }
        catch (Exception) { }
    }

    private async Task AcceptAsync(TcpListener listener, Func<Connection, Task> session)
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(_stop.Token); }
            catch (Exception) { return; }
            client.NoDelay = true;
            _ = Task.Run(async () =>
            {
                using var connection = new Connection(client);
                try { await session(connection); }
                catch (Exception e) when (e is IOException or EndOfStreamException or SocketException or ObjectDisposedException or OperationCanceledException) { }
                catch (Exception e) { Console.Error.WriteLine($"Session ended: {e}"); }
                finally
                {
                    _trading.TryRemove(connection, out _);
                    _marketData.TryRemove(connection, out _);
                }
            });
        }
    }

    internal static long MoscowTicks(DateTime utc) => TimeZoneInfo.ConvertTimeFromUtc(utc, Moscow).Ticks;

    private static byte[] Frame(byte type, Action<BinaryWriter> body)
    {
        using var stream = new MemoryStream();
        using (var writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true))
        {
            writer.Write(type);
            body(writer);
        }
        return stream.ToArray();
    }

    internal static void Leb(BinaryWriter writer, long value)
    {
        bool done;
        do
        {
            var current = (byte)(value & 0x7f);
            value >>= 7;
            done = value == 0 && (current & 0x40) == 0 || value == -1 && (current & 0x40) != 0;
            writer.Write(done ? current : (byte)(current | 0x80));
        }
        while (!done);
    }

    internal static long ReadLeb(BinaryReader reader)
    {
        long result = 0;
        var shift = 0;
        byte value;
        do
        {
            value = reader.ReadByte();
            result |= (long)(value & 0x7f) << shift;
            shift += 7;
        }
        while ((value & 0x80) != 0);
        return shift < 64 && (value & 0x40) != 0 ? result | (-1L << shift) : result;
    }

    /// <summary>One client: framed reads, and writes one frame at a time.</summary>
    private sealed class Connection(TcpClient client) : IDisposable
    {
        private readonly NetworkStream _stream = client.GetStream();
        public SemaphoreSlim WriteLock { get; } = new(1, 1);

        public async Task<byte[]> ReadAsync(CancellationToken token)
        {
            var header = new byte[4];
            await _stream.ReadExactlyAsync(header, token);
            var length = BitConverter.ToInt32(header);
            if (length is <= 0 or > MaxFrame)
                throw new IOException($"Bad frame length {length}");
            var payload = new byte[length];
            await _stream.ReadExactlyAsync(payload, token);
            return payload;
        }

        public async Task WriteAsync(IEnumerable<byte[]> frames)
        {
            await WriteLock.WaitAsync();
            try { await WriteUnlockedAsync(frames); }
            finally { WriteLock.Release(); }
        }

        /// <summary>For callers that hold WriteLock themselves.</summary>
        public async Task WriteUnlockedAsync(IEnumerable<byte[]> frames)
        {
            using var buffer = new MemoryStream();
            foreach (var frame in frames)
            {
                buffer.Write(BitConverter.GetBytes(frame.Length));
                buffer.Write(frame);
            }
            if (buffer.Length > 0)
                await _stream.WriteAsync(buffer.GetBuffer().AsMemory(0, (int)buffer.Length));
        }

        public void Dispose() => client.Dispose();
    }

    /// <summary>Reads the next frame that is not a heartbeat; a ping [1] is answered [2].</summary>
    private async Task<byte[]> NextAsync(Connection connection)
    {
        while (true)
        {
            var frame = await connection.ReadAsync(_stop.Token);
            if (frame is [1])
                await connection.WriteAsync([[2]]);
            else if (frame is not [2])
                return frame;
        }
    }

    // ---------------------------------------------------------------- login server

    private sealed record LoginRequest(string? Login, string? Password, string? AppName, string? Version);

    private async Task LoginSessionAsync(Connection connection)
    {
        var request = await NextAsync(connection);
        using var reader = new BinaryReader(new MemoryStream(request));
        if (reader.ReadByte() != 100)
            return;
        var login = JsonSerializer.Deserialize<LoginRequest>(reader.ReadString());
        object reply;
        if (login?.Login == _options.Login && login.Password == _options.Password)
        {
            var token = Guid.NewGuid().ToString("N");
            _tokens[token] = login.Login!;
            LastToken = token;
            reply = new
            {
                IsValid = true, Message = "", Token = token,
                TransServers = new[] { $"{_options.Host}:{TradingPort}" },
                MdServers = new[] { $"{_options.Host}:{MarketDataPort}" },
                HistServers = new[] { $"{_options.Host}:{HistoryPort}" },
            };
        }
        else
            reply = new { IsValid = false, Message = "Invalid login or password", Token = "", TransServers = Array.Empty<string>(), MdServers = Array.Empty<string>(), HistServers = Array.Empty<string>() };
        await connection.WriteAsync([Frame(100, w => w.Write(JsonSerializer.Serialize(reply)))]);
        // The client closes after the reply; its heartbeats until then are read and dropped.
        try { while (true) await NextAsync(connection); }
        catch (Exception) { }
    }

    /// <summary>The trading, market-data and history servers' login: [100, token] answered [100, ok, message].</summary>
    private async Task<bool> ServerLoginAsync(Connection connection)
    {
        var request = await NextAsync(connection);
        using var reader = new BinaryReader(new MemoryStream(request));
        var ok = reader.ReadByte() == 100 && _tokens.ContainsKey(reader.ReadString());
        await connection.WriteAsync([Frame(100, w => { w.Write(ok); w.Write(ok ? "" : "Unknown token"); })]);
        return ok;
    }

    // ---------------------------------------------------------------- trading server

    private async Task TradingSessionAsync(Connection connection)
    {
        if (!await ServerLoginAsync(connection))
            return;
        while (true)
        {
            var frame = await NextAsync(connection);
            switch (frame[0])
            {
                case 101:
                    List<byte[]> snapshot;
                    lock (_market.Sync)
                        snapshot = Snapshot();
                    // Registered under the write lock before the snapshot goes out, so no push overtakes it.
                    await connection.WriteLock.WaitAsync();
                    try
                    {
                        _trading[connection] = 0;
                        await connection.WriteUnlockedAsync(snapshot);
                    }
                    finally { connection.WriteLock.Release(); }
                    break;
                case 103:
                    await TransactionAsync(connection, frame);
                    break;
            }
        }
    }

    private List<byte[]> Snapshot()
    {
        var frames = new List<byte[]>();
        frames.AddRange(_market.Boards.Select(b => Frame(105, w => { Leb(w, b.Id); w.Write(b.Code); w.Write(b.Name); })));
        frames.Add(Frame(107, w => { Leb(w, Market.AccountId); w.Write(Market.AccountName); w.Write("RUB"); w.Write(string.Join(",", _market.Boards.Select(b => b.Code))); }));
        frames.AddRange(_market.Instruments.Select(i => Frame(106, w =>
        {
            Leb(w, i.Id); Leb(w, i.Board.Id); w.Write(i.Type);
            w.Write(i.Code); w.Write(i.Name); w.Write($"{i.Name} ({i.Board.Name})"); w.Write("RUB");
            w.Write(i.Step); w.Write(i.StepCost); w.Write(i.LotSize);
            Leb(w, 0); Leb(w, 0); w.Write(true);
        })));
        frames.AddRange(_market.Orders.Select(OrderFrame));
        frames.AddRange(_market.Fills.Select(FillFrame));
        frames.AddRange(_market.Positions.Where(p => p.Value.Quantity != 0).Select(p => Frame(111, w =>
        {
            Leb(w, Market.AccountId); Leb(w, p.Key.Id); w.Write(MoscowTicks(p.Value.OpenTime));
            w.Write(p.Value.EntryPrice); Leb(w, p.Value.Quantity); Leb(w, 0); Leb(w, 0);
        })));
        frames.AddRange(PortfolioFrames());
        frames.Add(Frame(113, w => w.Write(DateTime.UtcNow.Ticks)));
        frames.Add([101]);
        return frames;
    }

    private static byte[] OrderFrame(AccountOrder o) => Frame(108, w =>
    {
        w.Write(o.ClientId); w.Write(o.Id); Leb(w, Market.AccountId); Leb(w, o.Instrument.Id); Leb(w, o.Instrument.Board.Id);
        w.Write(o.Type); w.Write(MoscowTicks(o.Time)); w.Write(o.Price * o.Instrument.Step); w.Write(o.StopPrice * o.Instrument.Step);
        Leb(w, o.Quantity); Leb(w, o.Remaining); w.Write(o.Buy ? (byte)0 : (byte)1); w.Write(o.Status);
    });

    private static byte[] FillFrame(Fill f) => Frame(109, w =>
    {
        w.Write(f.Order.ClientId); w.Write(f.Order.Id); Leb(w, Market.AccountId); Leb(w, f.Order.Instrument.Id);
        w.Write(MoscowTicks(f.Time)); w.Write(f.Price * f.Order.Instrument.Step); Leb(w, f.Quantity); w.Write(f.Order.Buy ? (byte)0 : (byte)1); w.Write((byte)0);
    });

    private static byte[] DealFrame(Deal d) => Frame(110, w =>
    {
        w.Write(d.Id); Leb(w, d.Instrument.Id); Leb(w, Market.AccountId); w.Write(MoscowTicks(d.OpenTime)); w.Write(MoscowTicks(d.CloseTime));
        w.Write(d.OpenPrice); w.Write(d.ClosePrice); w.Write(d.Buy ? (byte)0 : (byte)1); Leb(w, d.Quantity); Leb(w, d.MaxQuantity); w.Write(d.Profit);
    });

    /// <summary>One portfolio row per board, in hundredths.</summary>
    private IEnumerable<byte[]> PortfolioFrames() => _market.Boards.Select(b =>
    {
        var unrealized = _market.UnrealizedPnl(b);
        var realized = b == _market.Boards[0] ? _market.RealizedPnl : 0m;
        var balance = b == _market.Boards[0] ? Market.StartBalance + _market.RealizedPnl : 0m;
        var used = _market.UsedMargin(b);
        decimal[] values = [balance, Math.Min(0, unrealized), balance - used, used, balance + unrealized - used, unrealized, realized, 0m, 0m, realized + unrealized];
        return Frame(112, w =>
        {
            Leb(w, Market.AccountId); Leb(w, b.Id);
            foreach (var value in values)
                Leb(w, (long)Math.Round(value * 100));
        });
    }).ToList();

    private List<byte[]> EventFrames(AccountEvents events)
    {
        var frames = events.Orders.Select(OrderFrame).Concat(events.Fills.Select(FillFrame)).Concat(events.Deals.Select(DealFrame)).ToList();
        if (events.Fills.Count > 0)
            frames.AddRange(PortfolioFrames());
        return frames;
    }

    private async Task PushAsync(List<byte[]> frames)
    {
        if (frames.Count == 0)
            return;
        foreach (var session in _trading.Keys)
        {
            try { await session.WriteAsync(frames); }
            catch (Exception) { _trading.TryRemove(session, out _); }
        }
    }

    /// <summary>[103, command, transactionId, orderId, account, symbol, board, price, stopPrice, quantity, side, type, bool]
    /// answered [103, transactionId, orderId, isError, text]; the order's changes follow as pushes.</summary>
    private async Task TransactionAsync(Connection connection, byte[] frame)
    {
        using var reader = new BinaryReader(new MemoryStream(frame));
        reader.ReadByte();
        var command = reader.ReadByte();
        var transactionId = reader.ReadString();
        var orderId = reader.ReadString();
        var account = ReadLeb(reader);
        var symbolId = (int)ReadLeb(reader);
        var board = reader.ReadString();
        var price = reader.ReadDecimal();
        var stopPrice = reader.ReadDecimal();
        var quantity = ReadLeb(reader);
        var buy = reader.ReadByte() == 0;
        var type = reader.ReadByte();
        string error;
        List<byte[]> pushes = [];
        lock (_market.Sync)
        {
            var instrument = _market.Find(symbolId);
            if (account != Market.AccountId)
                error = "Unknown account";
            else if (instrument == null || instrument.Board.Code != board)
                error = "Unknown instrument";
            else if (command == 1)
            {
                var placed = _market.Place(transactionId, instrument, type, (long)Math.Round(price / instrument.Step), (long)Math.Round(stopPrice / instrument.Step), quantity, buy);
                error = placed.Error;
                orderId = placed.Order?.Id ?? "";
                pushes = EventFrames(placed.Events);
            }
            else if (command == 3)
            {
                error = _market.Cancel(orderId, out var order);
                if (error.Length == 0)
                    pushes.Add(OrderFrame(order!));
            }
            else
                error = "Unsupported command";
        }
        await connection.WriteAsync([Frame(103, w => { w.Write(transactionId); w.Write(orderId); w.Write(error.Length > 0); w.Write(error); })]);
        await PushAsync(pushes);
    }

    // ---------------------------------------------------------------- market data server

    /// <summary>What one connection was last sent of one instrument, per stream.</summary>
    private sealed class Subscription
    {
        public byte Flags;
        public long TickerSequence, DepthSequence, TradeSequence;
        public long[] Ticker = [];
        public SortedDictionary<long, long> Bids = new(), Asks = new();
        public long LastBid, LastAsk;
        public MarketTrade? LastTrade;
    }

    private sealed class MarketDataSession
    {
        public Dictionary<int, Subscription> Subscriptions { get; } = [];
    }

    private async Task MarketDataSessionAsync(Connection connection)
    {
        if (!await ServerLoginAsync(connection))
            return;
        var session = new MarketDataSession();
        _marketData[connection] = session;
        while (true)
        {
            var frame = await NextAsync(connection);
            if (frame[0] != 101)
                continue;
            using var reader = new BinaryReader(new MemoryStream(frame));
            reader.ReadByte();
            var id = (int)ReadLeb(reader);
            var flags = reader.ReadByte();
            await connection.WriteLock.WaitAsync();
            try
            {
                List<byte[]> frames = [];
                lock (_market.Sync)
                {
                    var instrument = _market.Find(id);
                    if (instrument == null)
                        continue;
                    if (flags == 0)
                        session.Subscriptions.Remove(id);
                    else
                    {
                        // The client resets each flagged stream: each gets a fresh snapshot.
                        var subscription = session.Subscriptions.TryGetValue(id, out var known) ? known : session.Subscriptions[id] = new Subscription();
                        subscription.Flags = flags;
                        if ((flags & 2) != 0)
                            frames.Add(TickerFrame(instrument, subscription, true)!);
                        if ((flags & 4) != 0)
                            frames.Add(DepthFrame(instrument, subscription, true)!);
                        if ((flags & 8) != 0 && instrument.Trades.Count > 0)
                            frames.Add(TradeFrame(instrument, subscription, instrument.Trades[^1], true));
                    }
                }
                await connection.WriteUnlockedAsync(frames);
            }
            finally { connection.WriteLock.Release(); }
        }
    }

    private static byte[] MarketFrame(byte dataType, Instrument instrument, long sequence, Action<BinaryWriter> body) => Frame(101, w =>
    {
        w.Write(dataType); Leb(w, instrument.Id); Leb(w, sequence); body(w);
    });

    /// <summary>Bits 0 bid, 2 ask, 4 last (steps; added in a delta), 7 trades, 9/10 price limits, 13 step value (1/10000), 15 change (1/100 %).</summary>
    private byte[]? TickerFrame(Instrument instrument, Subscription subscription, bool snapshot)
    {
        int[] bits = [0, 2, 4, 7, 9, 10, 13, 15];
        var last = _market.LastPrice(instrument);
        long[] values =
        [
            _market.BestBid(instrument), _market.BestAsk(instrument), last, instrument.Trades.Count,
            instrument.OpenPrice * 8 / 10, instrument.OpenPrice * 12 / 10, (long)(instrument.StepCost * 10000),
            (last - instrument.OpenPrice) * 10000 / instrument.OpenPrice,
        ];
        var mask = 0;
        var fields = new List<long>();
        for (var i = 0; i < bits.Length; i++)
        {
            var additive = bits[i] is 0 or 2 or 4;
            if (!snapshot && subscription.Ticker[i] == values[i])
                continue;
            mask |= 1 << bits[i];
            fields.Add(snapshot || !additive ? values[i] : values[i] - subscription.Ticker[i]);
        }
        if (mask == 0)
            return null;
        subscription.Ticker = values;
        subscription.TickerSequence = snapshot ? 1 : subscription.TickerSequence + 1;
        return MarketFrame(snapshot ? (byte)4 : (byte)1, instrument, subscription.TickerSequence, w =>
        {
            w.Write(mask);
            foreach (var field in fields)
                Leb(w, field);
        });
    }

    /// <summary>Bids then asks, each a count and (price delta, size) pairs; the price runs on per side across frames.</summary>
    private byte[]? DepthFrame(Instrument instrument, Subscription subscription, bool snapshot)
    {
        var (bids, asks) = _market.Book(instrument);
        var topBids = new SortedDictionary<long, long>(bids.Reverse().Take(20).ToDictionary());
        var topAsks = new SortedDictionary<long, long>(asks.Take(20).ToDictionary());
        List<(long Price, long Size)> Changes(SortedDictionary<long, long> now, SortedDictionary<long, long> sent) => snapshot
            ? now.Select(x => (x.Key, x.Value)).ToList()
            : now.Where(x => sent.GetValueOrDefault(x.Key) != x.Value).Select(x => (x.Key, x.Value))
                .Concat(sent.Keys.Where(p => !now.ContainsKey(p)).Select(p => (p, 0L))).OrderBy(x => x.Item1).ToList();
        var bidChanges = Changes(topBids, subscription.Bids);
        bidChanges.Reverse();
        var askChanges = Changes(topAsks, subscription.Asks);
        if (!snapshot && bidChanges.Count == 0 && askChanges.Count == 0)
            return null;
        if (snapshot)
            subscription.LastBid = subscription.LastAsk = 0;
        subscription.Bids = topBids;
        subscription.Asks = topAsks;
        subscription.DepthSequence = snapshot ? 1 : subscription.DepthSequence + 1;
        return MarketFrame(snapshot ? (byte)5 : (byte)2, instrument, subscription.DepthSequence, w =>
        {
            foreach (var (changes, isBid) in new[] { (bidChanges, true), (askChanges, false) })
            {
                Leb(w, changes.Count);
                foreach (var (price, size) in changes)
                {
                    Leb(w, price - (isBid ? subscription.LastBid : subscription.LastAsk));
                    if (isBid) subscription.LastBid = price; else subscription.LastAsk = price;
                    Leb(w, size);
                }
            }
        });
    }

    /// <summary>Mask bit0 buy, then time (Moscow ticks), price (steps), quantity (absolute), trade id: deltas from the last trade sent.</summary>
    private static byte[] TradeFrame(Instrument instrument, Subscription subscription, MarketTrade trade, bool snapshot)
    {
        var previous = snapshot ? null : subscription.LastTrade;
        subscription.LastTrade = trade;
        subscription.TradeSequence = snapshot ? 1 : subscription.TradeSequence + 1;
        return MarketFrame(snapshot ? (byte)6 : (byte)3, instrument, subscription.TradeSequence, w =>
        {
            w.Write((byte)((trade.Buy ? 1 : 0) | 2 | 4 | 8 | 16));
            Leb(w, MoscowTicks(trade.Time) - (previous == null ? 0 : MoscowTicks(previous.Time)));
            Leb(w, trade.Price - (previous?.Price ?? 0));
            Leb(w, trade.Quantity);
            Leb(w, trade.Id - (previous?.Id ?? 0));
        });
    }

    private List<byte[]> MarketDataUpdates(MarketDataSession session)
    {
        var frames = new List<byte[]>();
        foreach (var (id, subscription) in session.Subscriptions)
        {
            var instrument = _market.Find(id)!;
            if ((subscription.Flags & 8) != 0 && subscription.LastTrade != null)
                frames.AddRange(instrument.Trades.Where(t => t.Id > subscription.LastTrade.Id).ToList().Select(t => TradeFrame(instrument, subscription, t, false)));
            if ((subscription.Flags & 2) != 0 && TickerFrame(instrument, subscription, false) is { } ticker)
                frames.Add(ticker);
            if ((subscription.Flags & 4) != 0 && DepthFrame(instrument, subscription, false) is { } depth)
                frames.Add(depth);
        }
        return frames;
    }

    /// <summary>Steps the market each tick; pushes the account's changes to the trading sessions and the streams to the market-data sessions.</summary>
    private async Task RunMarketAsync()
    {
        using var timer = new PeriodicTimer(_options.Tick);
        var count = 0;
        try
        {
            while (await timer.WaitForNextTickAsync(_stop.Token))
            {
                List<byte[]> pushes;
                lock (_market.Sync)
                {
                    pushes = EventFrames(_market.Step().Events);
                    // The portfolio follows the prices and the server time goes out now and then.
                    if (++count % 10 == 0)
                        pushes.AddRange(PortfolioFrames().Append(Frame(113, w => w.Write(DateTime.UtcNow.Ticks))));
                }
                await PushAsync(pushes);
                foreach (var (connection, session) in _marketData)
                {
                    try
                    {
                        await connection.WriteLock.WaitAsync();
                        try
                        {
                            List<byte[]> frames;
                            lock (_market.Sync)
                                frames = MarketDataUpdates(session);
                            await connection.WriteUnlockedAsync(frames);
                        }
                        finally { connection.WriteLock.Release(); }
                    }
                    catch (Exception) { _marketData.TryRemove(connection, out _); }
                }
            }
        }
        catch (OperationCanceledException) { }
    }

    // ---------------------------------------------------------------- history server

    private async Task HistorySessionAsync(Connection connection)
    {
        if (!await ServerLoginAsync(connection))
            return;
        while (true)
        {
            var frame = await NextAsync(connection);
            if (frame[0] != 101)
                continue;
            using var reader = new BinaryReader(new MemoryStream(frame));
            reader.ReadByte();
            var dataType = reader.ReadInt32();
            var requestId = reader.ReadString();
            var symbolId = reader.ReadString();
            var cycleBase = reader.ReadInt32();
            var cycleRepeat = reader.ReadInt32();
            var date = reader.ReadString();
            byte[]? data;
            lock (_market.Sync)
                data = HistoryData(dataType, symbolId, cycleBase, cycleRepeat, date);
            var hash = data?.Length.ToString(CultureInfo.InvariantCulture) ?? "";
            var parts = Split(data);
            await connection.WriteAsync(parts.Select((part, index) => Frame(101, w =>
            {
                w.Write(dataType); w.Write(requestId); w.Write(data == null); w.Write(data is { Length: 0 });
                w.Write(parts.Count); w.Write(index + 1); w.Write(false); w.Write(date); w.Write(hash);
                w.Write(part.Length); w.Write(part);
            })));
        }
    }

    /// <summary>The data as it goes out: as is in one part, or gzipped and cut into parts of HistoryPartSize bytes.</summary>
    private List<byte[]> Split(byte[]? data)
    {
        if (_options.HistoryPartSize <= 0 || data is not { Length: > 0 })
            return [data ?? []];
        using var packed = new MemoryStream();
        using (var gzip = new System.IO.Compression.GZipStream(packed, System.IO.Compression.CompressionLevel.Fastest, leaveOpen: true))
            gzip.Write(data);
        return packed.ToArray().Chunk(_options.HistoryPartSize).ToList();
    }

    /// <summary>Null for an unknown instrument or request; the bytes of a date list (201, 101), bars (202) or clusters (102).</summary>
    private byte[]? HistoryData(int dataType, string symbolId, int cycleBase, int cycleRepeat, string date)
    {
        var instrument = _market.FindHistory(symbolId);
        if (instrument == null || cycleBase is < 0 or > 3 || cycleRepeat <= 0)
            return null;
        var trades = instrument.Trades.Select(t => (Time: MoscowTicks(t.Time), Trade: t)).ToList();
        using var stream = new MemoryStream();
        using var w = new BinaryWriter(stream, Encoding.UTF8);
        if (dataType is 201 or 101)
        {
            foreach (var day in trades.GroupBy(t => new DateTime(t.Time).Date))
            {
                w.Write(day.Key.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                w.Write(day.Count().ToString(CultureInfo.InvariantCulture));
            }
            return stream.ToArray();
        }
        if (dataType is not (202 or 102) || !DateTime.TryParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day0))
            return null;
        var period = new[] { TimeSpan.TicksPerSecond, TimeSpan.TicksPerMinute, TimeSpan.TicksPerHour, TimeSpan.TicksPerDay }[cycleBase] * cycleRepeat;
        var bars = trades.Where(t => new DateTime(t.Time).Date == day0).GroupBy(t => t.Time - t.Time % period).ToList();
        if (bars.Count == 0)
            return [];
        w.Write((double)instrument.Step);
        long time = 0, price = 0;
        void Price(long value) { Leb(w, value - price); price = value; }
        foreach (var bar in bars)
        {
            Leb(w, bar.Key - time);
            time = bar.Key;
            var prices = bar.Select(t => t.Trade.Price).ToList();
            Price(prices[0]); Price(prices.Max()); Price(prices.Min()); Price(prices[^1]);
            // Bid = sold (the aggressor sold), ask = bought.
            if (dataType == 202)
            {
                Leb(w, bar.Where(t => !t.Trade.Buy).Sum(t => t.Trade.Quantity));
                Leb(w, bar.Where(t => t.Trade.Buy).Sum(t => t.Trade.Quantity));
                Leb(w, bar.Count());
                Leb(w, 0);
                continue;
            }
            Leb(w, 0);
            var levels = bar.GroupBy(t => t.Trade.Price).OrderBy(l => l.Key).ToList();
            Leb(w, levels.Count);
            foreach (var level in levels)
            {
                Price(level.Key);
                Leb(w, level.Where(t => !t.Trade.Buy).Sum(t => t.Trade.Quantity));
                Leb(w, level.Where(t => t.Trade.Buy).Sum(t => t.Trade.Quantity));
                Leb(w, level.Count());
            }
        }
        w.Flush();
        return stream.ToArray();
    }
}
