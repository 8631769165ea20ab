/*
 * Feeds this view model from two channels on background loops. The loop over Messages handles link
 * messages, which switch the symbol, and exchange connection-status messages, which subscribe or
 * release trades. The loop over TickMessages, fed by ReceiveTick, turns each trade into a tape
 * row, merged into the previous row when aggregation is on, and asks for a coalesced redraw. Both
 * loops stop when _cancellationTokenSource is cancelled; the wake registration unblocks a reader
 * that is waiting, and each loop disposes and clears the token source in its finally block.
 */
using Avalonia.Threading;
using System;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using TradeApp.Core;
using TradeApp.Core.Bus;
using TradeApp.Core.Bus.GeneralMessages;
using TradeApp.Core.Enums;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Render;
using TradeApp.Core.Utils;
using TradeApp.Models.Configuration.TradeTape;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.TradingSystem;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Trading;
using TradeApp.Windows.TradeTape.Elements;
using Braroro.Enums;

namespace TradeApp.ViewModels.Docking.Documents
{
    internal sealed partial class TradeTapeViewModel
    {
        public void ReceiveTick(Tick message)
        {
            // The tick is only queued here; all processing happens on the ProcessTicks loop.
            IBusListener.TryWriteSafe(TickMessages, message);
        }

        private async void ProcessMessages()
        {
            try
            {
                // Register cancel-driven reader wake. Fires once on CTS.Cancel; the
                // registration is disposed to avoid keeping the CTS alive
                // past the ChannelReader call.
                using var _ = ChannelUtility.WakeReaderOnCancel(Messages.Writer, _cancellationTokenSource?.Token ?? CancellationToken.None);

                // WaitToReadAsync returns false once the writer completes, which also ends the
                // loop.
                while (_cancellationTokenSource != null && !_cancellationTokenSource.IsCancellationRequested
                    && await Messages.Reader.WaitToReadAsync().ConfigureAwait(false))
                {
                    while (Messages.Reader.TryRead(out BusMessage message))
                    {
                        // Messages still queued after Dispose are drained and dropped without
                        // being handled.
                        if (message == null || _isDisposed)
                            continue;

                        // Link messages count only when the sender's ID passes CheckLinkSenderID
                        // against LinkedSenderID, which also takes into account whether the
                        // message came from the active window.
                        if (message.Sender is ILinkSender linkSender
                            && message.Value is SymbolLinkMessage symbolLinkMessage
                            && LinkUtility.CheckLinkSenderID(LinkedSenderID, linkSender.SenderID, symbolLinkMessage.IsRaisedByActiveWindow))
                        {
                            Symbol symbol = symbolLinkMessage.Symbol;
                            UpdateSymbol(new SelectedSymbolArgs(null, symbol));
                        }
                        else if (message.Value is ExchangeMarketDataConnectionStatusMessage connectionStatusMessage)
                        {
                            IMarketDataProvider source = connectionStatusMessage.Provider;
                            ConnectionStatus connectionStatus = connectionStatusMessage.ConnectionStatus;

                            // Skip work if the incoming event is for a symbol this window doesn't show.
                            bool sameExchange = false;

                            IExchange exchange =
                                TradingCore.ExchangeStorage[source.Exchange.Type];

                            // With a symbol shown, status for another exchange, or for an exchange
                            // that cannot resolve this symbol, is skipped; with no symbol, the
                            // message falls through, but Connected then does nothing because
                            // _symbol is null.
                            if (Symbol != null)
                                sameExchange = source.Exchange.Type == Symbol.Exchange
                                    && exchange.SymbolStorage[Symbol.Name, Symbol.Type] != null;

                            if (Symbol != null && !sameExchange)
                                continue;

                            switch (connectionStatus)
                            {
                                // On reconnect, trades are subscribed again only if no
                                // subscription is held, so a Connected message repeated for the
                                // same exchange does not subscribe twice.
                                case ConnectionStatus.Connected
                                when !_isSubscribed
                                && _symbol != null:
                                    SubscribeTrades(_symbol);
                                    break;

                                case ConnectionStatus.Disconnecting:
                                    // Dropping the subscription on Disconnecting clears
                                    // _isSubscribed, which lets the next Connected subscribe
                                    // again.
                                    UnsubscribeTrades();
                                    break;
                            }
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                _cancellationTokenSource?.Dispose();
                _cancellationTokenSource = null;
            }
        }

        private async void ProcessTicks()
        {
            try
            {
                // Register cancel-driven reader wake. Fires once on CTS.Cancel; the
                // registration is disposed to avoid keeping the CTS alive
                // past the ChannelReader call.
                using var _ = ChannelUtility.WakeReaderOnCancel(TickMessages.Writer, _cancellationTokenSource?.Token ?? CancellationToken.None);

                while (_cancellationTokenSource != null && !_cancellationTokenSource.IsCancellationRequested
                    && await TickMessages.Reader.WaitToReadAsync().ConfigureAwait(false))
                {
                    // The cancellation test inside the inner loop stops a large backlog from being
                    // processed after Dispose.
                    while (TickMessages.Reader.TryRead(out Tick tick)
                        && _cancellationTokenSource != null && !_cancellationTokenSource.IsCancellationRequested)
                    {
                        // Ticks that arrive while no symbol is set are discarded.
                        if (Symbol == null)
                            continue;

                        long moneyAmount = Symbol.GetLongMoney(tick.Quantity, tick.Price);

                        // Aggregation is checked first; TryAggregateLast decides whether the tick
                        // can be merged into the last row, and only when it is not merged is a new
                        // row pushed.
                        bool merged = ProgramCore.ConfigManager.TradeTape.AggregateTrades
                            && Feed.TryAggregateLast(tick.TradeTime.Ticks, tick.OrderSide,
                                tick.Price, tick.Quantity, moneyAmount);

                        if (!merged)
                        {
                            TradeTapeItem tapeItem = new TradeTapeItem(tick.TradeTime.Ticks, tick.Price, tick.Quantity, moneyAmount, tick.OrderSide);
                            Feed.Push(in tapeItem);
                        }

                        // UpdateBackground coalesces calls, so a burst of ticks leads to one
                        // redraw per UI render pass.
                        UpdateBackground();
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                _cancellationTokenSource?.Dispose();
                _cancellationTokenSource = null;
            }
        }
    }
}
