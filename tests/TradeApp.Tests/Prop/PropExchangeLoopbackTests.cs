using System.Text;
using Avalonia.Headless.XUnit;
using Avalonia.Media;
using Braroro.Enums;
using TradeApp.Models.TradingSystem.Exchanges.PropBraroro;
using TradeApp.Models.TradingSystem.Exchanges.PropBraroro.Enums;
using TradeApp.Models.TradingSystem.Exchanges.PropBraroro.Infrastructure.Protocol;
using TradeApp.Models.TradingSystem.Exchanges.PropBraroro.Login.Data;
using TradeApp.Models.TradingSystem;
using TradeApp.TradingSystem;
using TradeApp.TradingSystem.Exchanges;
using TradeApp.TradingSystem.Exchanges.PropBraroro;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Trading;
using TradeApp.TradingSystem.Prop.Login;
using TradeApp.Tests.TradingSystem;

namespace TradeApp.Tests.Prop;

// Prop trading as TradingCore sets it up in Prop mode: the prop exchange with its one user
// connection, signed in to the trading server the login reply names (a loopback server here),
// which sends the user data snapshot (board, account, instrument, an open order) and confirms a
// cancel of that order; then quotes of the instrument from the market data server.
[Collection(nameof(PropLoginServiceTests))]
public class PropExchangeLoopbackTests
{
    /// <summary>
    /// One type byte, then the body. The writer is disposed before ToArray so its buffered bytes
    /// are in the stream. leaveOpen keeps the stream usable after that.
    /// </summary>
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

    private static long ReadSubscribedId(byte[] frame)
    {
        // Its first byte must be 101, followed by the instrument id as signed LEB128.
        Assert.Equal(101, frame[0]);
        var offset = 1;
        return PropSignedLeb128.Read(frame.AsSpan(), ref offset);
    }

    [AvaloniaFact]
    public async Task Exchange_LoadsInstrumentsAndOrdersFromTradingServer_CancelsAnOrder_ThenQuotesFromMarketData()
    {
        // Continuations run asynchronously, so code awaiting these sources does not run inside the
        // server loop's SetResult call.
        var cancel = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
        var loginToken = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        await using var trading = new PropLoopbackServer(async stream =>
        {
            // The login frame is one byte and then the token, which is checked against the
            // session's token.
            using (var login = new BinaryReader(new MemoryStream(await PropLoopbackServer.ReadFrameAsync(stream))))
            {
                login.ReadByte();
                loginToken.SetResult(login.ReadString());
            }
            await PropLoopbackServer.WriteFrameAsync(stream, Frame(100, w => { w.Write(true); w.Write(""); }));
            // The server waits for this one-byte request before sending the snapshot.
            Assert.Equal(new byte[] { 101 }, await PropLoopbackServer.ReadFrameAsync(stream));
            // The ids must agree across frames: board 3, account 11, and instrument 7 on board 3;
            // the order refers to all three.
            await PropLoopbackServer.WriteFrameAsync(stream, Frame(105, w => { PropSignedLeb128.Write(w, 3); w.Write("TQBR"); w.Write("Shares"); }));
            await PropLoopbackServer.WriteFrameAsync(stream, Frame(107, w => { PropSignedLeb128.Write(w, 11); w.Write("A-11"); w.Write("RUB"); w.Write("3"); }));
            await PropLoopbackServer.WriteFrameAsync(stream, Frame(106, w =>
            {
                PropSignedLeb128.Write(w, 7);
                PropSignedLeb128.Write(w, 3);
                w.Write((byte)4);
                w.Write("SBER"); w.Write("Sberbank"); w.Write("ordinary"); w.Write("RUB");
                // 0.01 here is the step that turns the ticker's 25050 into 250.50.
                w.Write(0.01m); w.Write(0.1m); w.Write(10m);
                PropSignedLeb128.Write(w, 2);
                PropSignedLeb128.Write(w, 0);
                w.Write(true);
            }));
            await PropLoopbackServer.WriteFrameAsync(stream, Frame(108, w =>
            {
                w.Write("c-1"); w.Write("o-1");
                PropSignedLeb128.Write(w, 11);
                PropSignedLeb128.Write(w, 7);
                PropSignedLeb128.Write(w, 3);
                w.Write((byte)PropBraroroOrderType.Limit);
                w.Write(new DateTime(2026, 1, 2).Ticks);
                // This price is echoed back in the cancel request.
                w.Write(250.5m); w.Write(0m);
                PropSignedLeb128.Write(w, 5);
                PropSignedLeb128.Write(w, 5);
                w.Write((byte)PropBraroroOrderSide.Buy);
                w.Write((byte)PropBraroroOrderStatus.Active);
            }));
            await PropLoopbackServer.WriteFrameAsync(stream, [101]);
            // The loop exits only when a read throws once the client is gone. Swallowing that
            // keeps teardown from failing the server task.
            try
            {
                while (true)
                {
                    var request = await PropLoopbackServer.ReadFrameAsync(stream);
                    // Other requests are read and ignored.
                    if (request[0] != 103)
                        continue;
                    cancel.TrySetResult(request);
                    using var reader = new BinaryReader(new MemoryStream(request));
                    // Skips the frame type and command bytes; the test checks both after the
                    // cancel.
                    reader.ReadBytes(2);
                    // The first string is the transaction id, which in this request is the client
                    // order id c-1.
                    var transactionId = reader.ReadString();
                    await PropLoopbackServer.WriteFrameAsync(stream, Frame(103, w => { w.Write(transactionId); w.Write(reader.ReadString()); w.Write(false); w.Write(""); }));
                }
            }
            catch (Exception) { }
        });
        var subscription = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
        await using var marketData = new PropLoopbackServer(async stream =>
        {
            // The market data login frame is read and not checked.
            await PropLoopbackServer.ReadFrameAsync(stream);
            await PropLoopbackServer.WriteFrameAsync(stream, Frame(100, w => { w.Write(true); w.Write(""); }));
            subscription.SetResult(await PropLoopbackServer.ReadFrameAsync(stream));
            // A ticker snapshot of instrument 7: bid, ask and last in price steps (fields 0, 2, 4).
            await PropLoopbackServer.WriteFrameAsync(stream, Frame(101, w =>
            {
                w.Write((byte)4);
                PropSignedLeb128.Write(w, 7);
                PropSignedLeb128.Write(w, 1);
                // An int literal, so this goes out as four bytes. Bits 0, 2 and 4 select the three
                // values below.
                w.Write(0b10101);
                // 25050 steps of 0.01 is 250.50, the bid the final assertion expects.
                PropSignedLeb128.Write(w, 25050);
                PropSignedLeb128.Write(w, 25052);
                PropSignedLeb128.Write(w, 25051);
            }));
            try { while (true) await PropLoopbackServer.ReadFrameAsync(stream); }
            catch (Exception) { }
        });
        // User services have to be up before a user connection is added.
        TestModeSetup.StartUserServices();
        // Both server addresses come from this session, and its token t-1 is what both servers
        // receive at login.
        PropBraroroLoginSession.Set(new LoginResponse { IsValid = true, Token = "t-1", TransServers = [$"127.0.0.1:{trading.Port}"], MdServers = [$"127.0.0.1:{marketData.Port}"] });
        var exchange = new PropBraroroExchange();
        TradingCore.ExchangeStorage.AddExchange(exchange);
        IExchangeUserConnection? connection = null;
        try
        {
            // The settings CreateEmpty would make, less its theme colour (the test has no theme).
            connection = exchange.AddUserConnection(new PropUserConnectionSettings(Guid.NewGuid(), exchange.GetDefaultName(), 0, Colors.Teal, true, true, new ExchangeCredential("someApi", "someSecret")));

            Assert.True(await connection.GetUserConnection(SymbolType.Unified).ConnectAsync(new CancellationTokenSource(TimeSpan.FromSeconds(10))));

            Assert.Equal("t-1", await loginToken.Task);
            var account = (PropBraroroExchangeAccount)connection.Account;
            Assert.Equal("TQBR", account.GetBoard(3)!.Code);
            Assert.Equal("A-11", account.GetAccount(11)!.Name);
            // The symbol is found by the instrument name written in its frame, not by its code.
            var symbol = exchange.SymbolStorage["Sberbank", SymbolType.Unified];
            Assert.NotNull(symbol);
            var order = Assert.Single(account.GetOrders());
            Assert.Equal(("o-1", symbol, OrderSide.Buy, OrderStatus.Open), (order.ExchangeOrderID, order.Symbol, order.Side, order.Status));

            // Cancelling the order is a transaction the server confirms by its id.
            var orders = connection.GetUserConnection(SymbolType.Unified);
            var cancelled = new TaskCompletionSource<OrderCancelledEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
            orders.OnOrderCancelled += (_, args) => cancelled.TrySetResult(args);
            await orders.CancelOrderAsync(order, "test");
            // The first await is bounded at five seconds; the second reads the task that has
            // already completed.
            Assert.Equal(("o-1", "c-1"), ((await cancelled.Task.WaitAsync(TimeSpan.FromSeconds(5))).ExchangeOrderID, (await cancelled.Task).ClientOrderID));
            using (var request = new BinaryReader(new MemoryStream(await cancel.Task)))
            {
                request.ReadByte();
                // The cancel layout is client id, order id, account, instrument, board, then
                // price.
                Assert.Equal(PropBraroroTansCommandType.CancelOrder, (PropBraroroTansCommandType)request.ReadByte());
                Assert.Equal(("c-1", "o-1", 11L, 7L, "TQBR"), (request.ReadString(), request.ReadString(), PropSignedLeb128.Read(request), PropSignedLeb128.Read(request), request.ReadString()));
                Assert.Equal(250.5m, request.ReadDecimal());
            }

            // Quotes: the market data server the login reply names, signed in with the same token.
            var quotes = exchange.MarketDataProvider[SymbolType.Unified];
            Assert.True(await quotes.ConnectAsync());
            Assert.True(await quotes.SubscribeToCombinedUpdateAsync(symbol, new SubscriptionParams(SubscriptionType.Tickers)));
            Assert.Equal(7, ReadSubscribedId(await subscription.Task.WaitAsync(TimeSpan.FromSeconds(5))));
            // Polls up to 500 × 10 ms, about five seconds, for the first ticker.
            for (var wait = 0; symbol.LastTicker is null && wait < 500; wait++)
                await Task.Delay(10);
            // Bid and ask come back as decimals, while LastPrice is held as a long in price steps,
            // hence GetLongPrice.
            Assert.Equal((250.50m, 250.52m, symbol.GetLongPrice(250.51m)), (symbol.LastTicker!.Value.BestBid, symbol.LastTicker.Value.BestAsk, symbol.LastTicker.Value.LastPrice));
            await quotes.DisconnectAsync();
        }
        finally
        {
            // Teardown disconnects, removes and disposes the exchange, then clears the static
            // login session so it does not carry into the collection's other tests.
            await connection!.GetUserConnection(SymbolType.Unified).DisconnectAsync();
            TradingCore.ExchangeStorage.RemoveExchange(exchange);
            await exchange.DisposeAsync();
            PropBraroroLoginSession.Set(null);
        }
    }
}
