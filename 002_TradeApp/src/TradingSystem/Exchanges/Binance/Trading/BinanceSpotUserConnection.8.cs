#nullable enable

using System;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using TradeApp.Core;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Net;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Interfaces.Data;
using Braroro.Enums;
using static TradeApp.Core.Net.PollyPolicies;
using static TradeApp.Core.ProgramCore;
using Lock = System.Threading.Lock;

namespace TradeApp.TradingSystem.Exchanges.Binance.Trading;

internal partial class BinanceSpotUserConnection : IExchangeUserConnectionByType, IRestProvider, IAsyncDisposable, ISecureConnection, IBusSender
{
    /// <summary>
    /// Sets up the spot user stream by fetching a listen key over REST, inside the retry pipeline.
    /// It sets Connected only when an attempt returns true, and both cancellation and unexpected
    /// exceptions count as failure.
    /// </summary>
    private async Task InitializeAccountAsync()
    {
        CancellationToken cancelToken;
        // Cancels any earlier open attempt before starting a new one, so only the latest call
        // keeps a live token.
        lock (equalConnectionLocker) {
            OpenCancellationTokenSource?.Cancel();
            OpenCancellationTokenSource?.Dispose();
            OpenCancellationTokenSource = new CancellationTokenSource();
            cancelToken = OpenCancellationTokenSource.Token;
        }

        bool result;
        // The pipeline runs on a linked token, so a later call to this method cancels retries that
        // are still running.
        using var linkedCancellationToken = CancellationTokenSource.CreateLinkedTokenSource(cancelToken);
        var connectionToken = linkedCancellationToken.Token;

        try {
            result = await ReInitializeAccountPipeline.ExecuteAsync(
                    async (ct) => {
                        ThrowIfDisposal();
                        var url = Urls.GetUrl(RestRequestType.InitializeSpotUserStream);
                        A10Loading = url.State;
                        var response = await CallRestApiAsync(url, new CallParams { Cancel = ct });
                        // A failed call or an empty body asks for an account reinitialization and
                        // reports this attempt as failed.
                        if (response.Result != Result.Ok || response.Body.HasNotValue()) {
                            await ReInitializeAccount(false);
                            return false;
                        }

                        var listenKey = JsonSerializer.Deserialize<UserWsTokenBinanceResult>(response.Body!);
                        // A missing or empty listen key cannot name a stream, so it is treated
                        // like a failed request.
                        if (listenKey is null || string.IsNullOrEmpty(listenKey.listenKey)) {
                            await ReInitializeAccount(false);
                            return false;
                        }

                        // The close lock is replaced with every new stream, so the new socket
                        // connection never shares the previous one's lock.
                        closeLockSocket.DisposeSafely();
                        closeLockSocket = new Lock();

                        var deserializer = new BinanceSpotUserStreamDeserializer
                            { UserKeyAlt = listenKey.listenKey, LocalizeFunc = Localize };
                        deserializer.OnNewRestMessage += HandleNewRestMessage;
                        socketUserConnection = new SocketUserConnection(
                            (_) => deserializer,
                            new EmptyMultiStreamEntry(
                                $"stream?streams={WebUtility.UrlEncode(listenKey.listenKey)}",
                                RestRequestType.UserStream),
                            this, 0, MaxCreationErrorCount);
                        return true;
                    },
                connectionToken)
                .ConfigureAwait(false);
        } catch (OperationCanceledException) {
            result = false;
        } catch (Exception exception) {
            LogManager.Logging(AppNotification.UnhandledException, exception);
            result = false;
        }

        // A failed or cancelled attempt leaves Status unchanged.
        if (result) {
            Status = ConnectionStatus.Connected;
        }
    }

    /// <summary>
    /// Rebuilds the socket from scratch and then restores the caller's reconnect count, because a
    /// freshly built connection would otherwise begin counting again.
    /// </summary>
    private async Task<bool> ReInitializeSocketAsync(int reconnectionCount)
    {
        await CloseAndDisposeAsync().ConfigureAwait(false);
        var result = await InitializeSocketAsync(null).ConfigureAwait(false);

        // The count can only be restored when initialization produced a connection; otherwise the
        // result is passed through as it is.
        if (result && socketUserConnection != null) {
            socketUserConnection.ReconnectionCount = reconnectionCount;
            return true;
        }

        return result;
    }

    /// <summary>
    /// Does nothing when no user socket exists. Handlers are detached before disposal so that a
    /// disposing socket cannot raise events into this instance.
    /// </summary>
    private async Task CloseAndDisposeAsync()
    {
        if (userWebSocket != null) {
            userWebSocket.OnMessageReceived -= SocketUserStreamOnMessageReceived;
            userWebSocket.OnStatusChanged -= HandleStatusChanged;
            userWebSocket.OnReconnected -= OnWebSocketReconnected;
            await userWebSocket.DisposeAsync().ConfigureAwait(false);

            socketUserConnection?.ResetSocketState();
            socketUserConnection?.Dispose();
            socketUserConnection = null;
            // -1 marks that no stream is currently open.
            streamId = -1;
            userWebSocket = null;
        }
    }
}
