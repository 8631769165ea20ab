/*
 * Rebuilds the user WebSocket from scratch. The current socket is detached from its event handlers
 * and disposed, and its tracking state is discarded. A new socket is then initialized, and on
 * success the reconnection count the caller passed in is carried over to the new state.
 */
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
    private async Task<bool> ReInitializeSocketAsync(int reconnectionCount)
    {
        await CloseAndDisposeAsync().ConfigureAwait(false);
        // CloseAndDisposeAsync has just nulled the state, so the count can only be restored onto
        // whatever state initialization leaves; if initialization fails, the count is dropped.
        var result = await InitializeSocketAsync(null).ConfigureAwait(false);

        if (result && _webSocketState != null) {
            _webSocketState.ReconnectionCount = reconnectionCount;
            return true;
        }

        return result;
    }

    private async Task CloseAndDisposeAsync()
    {
        if (_userWebSocket != null) {
            // Handlers are removed before disposal, so events raised while the old socket shuts
            // down no longer reach this connection's handlers.
            _userWebSocket.OnMessageReceived -= SocketUserStreamOnMessageReceived;
            _userWebSocket.OnStatusChanged -= SocketStatusChanged;
            _userWebSocket.OnReconnected -= OnSocketUserStreamSubscriptionError;
            await _userWebSocket.DisposeAsync().ConfigureAwait(false);

            _webSocketState?.ResetSocketState();
            _webSocketState?.Dispose();
            _webSocketState = null;
            // -1 marks that no subscription is confirmed until the next socket confirms one.
            _confirmedSubscriptionId = -1;
            _userWebSocket = null;
        }
    }
}
