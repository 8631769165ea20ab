/*
 * Loads the trading server's boards, accounts, portfolios and instruments once a connection is
 * authenticated, then keeps the account data current from later messages. Initialization sends one
 * request and reads replies until a finish marker arrives. The results are collected in local
 * lists and put into both catalogs in one step, so a failed load leaves the catalogs unchanged. A
 * background consumer then reads the same connection and applies board, account and portfolio
 * updates. WaitForDisconnectAsync reports a consumer fault as the disconnect reason, and disposal
 * waits for the consumer before disposing the catalogs it writes to.
 */
using System.Threading.Channels;
using TradeApp.TradingSystem.Prop.Accounts;
using TradeApp.TradingSystem.Prop.Instruments;
using TradeApp.TradingSystem.Prop.Infrastructure.Protocol;
using TradeApp.TradingSystem.Prop.Transport;

namespace TradeApp.TradingSystem.Prop.Infrastructure.Clients;

internal sealed class PropBraroroTradingServerClient : PropBraroroInfrastructureServerClientBase
{
    private readonly PropBraroroInstrumentCatalog instruments;
    private readonly PropAccountCatalog accounts;
    /// <summary>
    /// Stays null until initialization reaches the finish marker. While it is null,
    /// WaitForDisconnectAsync only waits on the base disconnect.
    /// </summary>
    private Task? messageConsumer;

    internal PropBraroroTradingServerClient()
        : base(PropBraroroServerKind.Trading)
    {
        instruments = new PropBraroroInstrumentCatalog();
        accounts = new PropAccountCatalog();
    }

    internal PropBraroroTradingServerClient(
        IPropBraroroTcpConnectionFactory connectionFactory,
        TimeSpan authenticationTimeout)
        : base(
            PropBraroroServerKind.Trading,
            connectionFactory,
            authenticationTimeout)
    {
        instruments = new PropBraroroInstrumentCatalog();
        accounts = new PropAccountCatalog();
    }

    internal IReadOnlyList<PropBraroroSymbol> Instruments =>
        instruments.Instruments;

    internal IPropBraroroInstrumentSource InstrumentSource =>
        instruments;

    internal IPropAccountSource AccountSource =>
        accounts;

    public override async Task<Exception?> WaitForDisconnectAsync(
        CancellationToken cancellationToken)
    {
        // The base task is started before the consumer is read, so both are raced below against
        // the same connection lifetime.
        var disconnectTask = base.WaitForDisconnectAsync(cancellationToken);
        var consumer = messageConsumer;

        if (consumer == null)
        {
            return await disconnectTask.ConfigureAwait(false);
        }

        var completedTask = await Task.WhenAny(
                disconnectTask,
                consumer)
            .ConfigureAwait(false);

        // Only a faulted consumer ends the wait early. A consumer that stopped quietly on
        // cancellation or a closed channel falls through to wait for the real disconnect.
        if (completedTask == consumer && consumer.IsFaulted)
        {
            var failure = consumer.Exception?.GetBaseException()
                ?? new InvalidOperationException(
                    "The Prop transaction message consumer failed.");

            // Tears down the connection so the client does not stay connected without a consumer,
            // then returns the consumer's own exception instead of the disconnect result.
            await DisconnectAsync().ConfigureAwait(false);
            return failure;
        }

        return await disconnectTask.ConfigureAwait(false);
    }

    internal bool TryGetInstrumentById(
        int id,
        out PropBraroroSymbol instrument) =>
        instruments.TryGetById(id, out instrument);

    protected override async Task InitializeAuthenticatedConnectionAsync(
        IPropBraroroTcpConnection connection,
        CancellationToken cancellationToken)
    {
        // Staging collections that fill the catalogs only when the finish marker arrives.
        // boardCodes maps board id to code so instrument messages can be read against the boards
        // received so far.
        var loadedInstruments = new List<PropBraroroSymbol>();
        var boardCodes = new Dictionary<int, string>();
        var loadedAccounts = new List<PropAccount>();
        var loadedBoards = new List<PropBoard>();
        var loadedPortfolios = new List<PropPortfolio>();

        await connection.SendAsync(
                PropBraroroTransactionInitializationProtocol
                    .WriteRequestData(),
                cancellationToken)
            .ConfigureAwait(false);

        try
        {
            while (true)
            {
                var message = await connection.ReceiveAsync(cancellationToken)
                    .ConfigureAwait(false);

                // The finish check comes before the readers, so the marker message is never passed
                // to them.
                if (PropBraroroTransactionInitializationProtocol
                    .IsRequestDataFinished(message))
                {
                    instruments.Replace(loadedInstruments);
                    accounts.Replace(
                        loadedAccounts,
                        loadedBoards,
                        loadedPortfolios);
                    // The consumer starts only after both catalogs are filled, and it takes over
                    // the connection's receive loop with the caller's token.
                    messageConsumer = RunMessageConsumerAsync(
                        connection,
                        cancellationToken);
                    return;
                }

                if (PropBraroroTransactionInitializationProtocol
                    .TryReadBoard(
                        message,
                        out var boardId,
                        out var boardCode,
                        out var boardName))
                {
                    // If a board id repeats, the map keeps the last code, but loadedBoards keeps
                    // every entry.
                    boardCodes[boardId] = boardCode;
                    loadedBoards.Add(new PropBoard
                    {
                        Id = boardId,
                        Code = boardCode,
                        Name = boardName
                    });
                    continue;
                }

                if (PropBraroroTransactionInitializationProtocol
                    .TryReadAccount(message, out var account))
                {
                    loadedAccounts.Add(account);
                    continue;
                }

                if (PropBraroroTransactionInitializationProtocol
                    .TryReadPortfolio(message, out var portfolio))
                {
                    loadedPortfolios.Add(portfolio);
                    continue;
                }

                // A message that matches no reader is skipped. If the symbol reader throws, or
                // returns false with an instance set, the finally block disposes it. After Add,
                // the null assignment passes ownership to the list.
                PropBraroroSymbol? instrument = null;
                try
                {
                    if (PropBraroroTransactionInitializationProtocol.TryReadPropSymbol(
                        message,
                        boardCodes,
                        out instrument))
                    {
                        loadedInstruments.Add(instrument);
                        instrument = null;
                    }
                }
                finally
                {
                    instrument?.Dispose();
                }
            }
        }
        catch
        {
            // On any failure, including cancellation, instruments not yet handed to the catalog
            // are disposed here before the exception is rethrown.
            foreach (var instrument in loadedInstruments)
            {
                instrument.Dispose();
            }

            throw;
        }
    }

    /// <summary>
    /// Runs until the connection ends. An OperationCanceledException from another token, or any
    /// other error, faults this task, and WaitForDisconnectAsync reports that fault.
    /// </summary>
    private async Task RunMessageConsumerAsync(
        IPropBraroroTcpConnection connection,
        CancellationToken cancellationToken)
    {
        try
        {
            while (true)
            {
                var message = await connection.ReceiveAsync(cancellationToken)
                    .ConfigureAwait(false);

                if (PropBraroroTransactionInitializationProtocol.TryReadBoard(
                    message,
                    out var boardId,
                    out var boardCode,
                    out var boardName))
                {
                    accounts.Apply(new PropBoard
                    {
                        Id = boardId,
                        Code = boardCode,
                        Name = boardName
                    });
                    continue;
                }

                if (PropBraroroTransactionInitializationProtocol.TryReadAccount(
                    message,
                    out var account))
                {
                    accounts.Apply(account);
                    continue;
                }

                if (PropBraroroTransactionInitializationProtocol.TryReadPortfolio(
                    message,
                    out var portfolio))
                {
                    // Any other message type is ignored after initialization.
                    accounts.Apply(portfolio);
                }
            }
        }
        catch (OperationCanceledException)
            when (cancellationToken.IsCancellationRequested)
        {
        }
        catch (ChannelClosedException)
        {
        }
        finally
        {
            // The account catalog is emptied however the loop ends, including on a fault, so it
            // never keeps data from a finished connection.
            accounts.Clear();
        }
    }

    /// <summary>
    /// The consumer is awaited first so it cannot apply updates to the account catalog after that
    /// catalog is disposed.
    /// </summary>
    protected override async ValueTask DisposeOwnedResourcesAsync()
    {
        var consumer = messageConsumer;
        if (consumer != null)
        {
            try
            {
                await consumer.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
            catch (ChannelClosedException)
            {
            }
            catch (Exception)
            {
                // A consumer failure is reported through WaitForDisconnectAsync; disposal of the
                // catalogs still has to happen.
            }
        }

        accounts.Dispose();
        instruments.Dispose();
    }
}
