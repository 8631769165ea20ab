/*
 * Tears down the OKX private and business websocket connections and sets per-symbol leverage
 * through a signed REST call. DisconnectSocket unhooks one socket's handlers, clears the matching
 * stream property, drops its entry from socketStates and disposes it.
 * DisconnectSocketUserStreamIfAny runs that for both streams, then clears any remaining states and
 * marks the private status Disconnected. SetLeverage posts the new leverage, stores the confirmed
 * value in the owner's account and broadcasts it on the bus. StopSocketCheckAsync detaches the
 * socket-check task under a lock before cancelling and awaiting it.
 */
using Newtonsoft.Json;
using System.Buffers;
using System.Globalization;
using System.Net.Http;
using System.Net.WebSockets;
using Braroro.Enums;
using TradeApp.Core;
using TradeApp.Core.Enums;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Net;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.Models.TradingSystem.Exchanges.OKX.REST;
using TradeApp.Models.TradingSystem.Exchanges.OKX.Socket;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Messages;
using TradeApp.ViewModels.Docking.Documents;

#pragma warning disable IDE0060 // Remove unused parameter
#pragma warning disable IDE0046 // Convert to conditional expression
#pragma warning disable IDE1006 // Naming Styles

namespace TradeApp.TradingSystem.Exchanges.OKX.Trading;

internal partial class OKXUserConnectionByType : IExchangeUserConnectionByType, IRestProvider, IAsyncDisposable, ISecureConnection, IBusSender
{
    /// <summary>
    /// isUserSocket picks which message handler to detach (OnWebSocketMessageReceived or
    /// ProcessMessageReceived) and which stream property to null. Handlers go before disposal, so
    /// this object's handlers are no longer attached when the socket is disposed.
    /// </summary>
    private async Task DisconnectSocket(ExchangeWebSocket socket, bool isUserSocket)
    {
        socket.OnReconnected -= OnWebSocketReconnected;
        socket.OnStatusChanged -= OnWebSocketStatusChanged;
        if (isUserSocket)
        {
            socket.OnMessageReceived -= OnWebSocketMessageReceived;
            SocketUserStream = null;
        }
        else
        {
            socket.OnMessageReceived -= ProcessMessageReceived;
            SocketBusinessStream = null;
        }

        // A socket without an entry in socketStates skips this step and is still disposed.
        if (socketStates.TryGetValue(socket, out var state))
        {
            state.ResetSocketState();
            state.Dispose();
            socketStates.Remove(socket);
        }

        await socket.DisposeAsync().ConfigureAwait(false);
    }

    public async Task<bool> SetLeverage(Symbol symbol, object leverage, CancellationTokenSource? cancellationTokenSource)
    {
        // A null RestService counts as disposed, so the call logs and returns false without
        // sending anything.
        if (RestService?.IsDisposed ?? true)
        {
            ProgramCore.LogManager.Logging(AppNotification.RestServiceDisposed, $"OKX.{SymbolType}.SetLeverage", null);
            return false;
        }

        try
        {
            // Linking lets the caller cancel the request; with no caller source a fresh one is
            // created.
            using var linkedTokenSource = cancellationTokenSource == null
                ? new CancellationTokenSource()
                : CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token);

            var jsonPayload = JsonConvert.SerializeObject(new
            {
                instId = symbol.Name,
                lever = ((decimal)leverage).ToString("F0", CultureInfo.InvariantCulture),
                mgnMode = Owner.Settings.MarginMode == MarginMode.Isolated ? "isolated" : "cross"
            });

            var response = await RestService!.SendSignedAsync<OKXRestResponse<OKXLeverageResponse[]>>(
                    "/api/v5/account/set-leverage",
                    HttpMethod.Post, SyncDateTime, 45000, linkedTokenSource.Token,
                    content: jsonPayload)
                .ConfigureAwait(false);
            // A positive error code becomes a DefaultRestException, so it reaches OnRestException
            // rather than the generic logging branch.
            if (response.ErrorCode > 0)
            {
                var errorMessages = response.ErrorMessage ?? string.Empty;
                throw new DefaultRestException(errorMessages) { ApiException = new DefaultApiException(errorMessages, response.ErrorCode) };
            }

            // Only the first returned entry is used, and true comes back only if it carries a
            // leverage value.
            var changedLeverage = response.Data?.FirstOrDefault();
            if (changedLeverage is not null)
            {
                if (changedLeverage.Leverage.HasValue)
                {
                    var leverageValue = (decimal)changedLeverage.Leverage.Value;
                    // The account is updated before DomViewModel receives the change message,
                    // keyed by the symbol's hash code.
                    Owner.Account.AddOrUpdateLeverage(symbol, null, null, leverageValue, true, LeverageSetupType.User);
                    ProgramCore.BusService.SendMessage(this, typeof(DomViewModel), new LeverageChangedMessage(symbol, Owner, leverageValue), symbol.GetHashCode());
                    return true;
                }
            }
        }
        catch (DefaultRestException ex)
        {
            OnRestException(ex);
        }
        catch (Exception e)
        {
            ProgramCore.LogManager.Logging(AppNotification.LeverageChangingFailed, new object[] { Owner.Type, SymbolType, Owner.Settings.Title }, e);
        }

        return false;
    }

    private async ValueTask StopSocketCheckAsync()
    {
        CancellationTokenSource? cancelationToClose;
        Task? checkerTaskToClose;
        // The fields are read and nulled under the lock, so a second call finds nothing to stop;
        // cancelling and awaiting happen outside the lock.
        using (socketCheckLock.EnterScope())
        {
            cancelationToClose = socketCheckCancellation;
            checkerTaskToClose = socketCheckTask;
            socketCheckCancellation = null;
            socketCheckTask = null;
        }

        if (cancelationToClose != null)
        {
            await cancelationToClose.CancelAsync().ConfigureAwait(false);
            try
            {
                // The cancelled checker may end with OperationCanceledException, which is expected
                // here; the source is disposed only after the task has finished.
                if (checkerTaskToClose != null) await checkerTaskToClose.ConfigureAwait(false);
            }
            catch (OperationCanceledException) { }
            finally { cancelationToClose.Dispose(); }
        }
    }

    private async Task DisconnectSocketUserStreamIfAny()
    {
        if (SocketUserStream != null)
        {
            await DisconnectSocket(SocketUserStream, true).ConfigureAwait(false);
        }

        if (SocketBusinessStream != null)
        {
            await DisconnectSocket(SocketBusinessStream, false).ConfigureAwait(false);
        }

        // Entries left over for sockets other than the two streams are reset and disposed here.
        foreach (var kvp in socketStates)
        {
            kvp.Value.ResetSocketState();
            kvp.Value.Dispose();
        }
        socketStates.Clear();

        privateSocketStatus = PrivateSocketStatus.Disconnected;
    }
}
