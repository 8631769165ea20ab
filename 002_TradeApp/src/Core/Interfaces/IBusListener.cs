/*
 * Gives bus listeners a default queueing scheme: incoming BusMessage, Ticker and Tick objects are
 * written into three unbounded channels, and the listener drains each with a single reader.
 * InitListener must run before any message is kept, because writes to a null channel are silently
 * dropped. CleanChannels completes the writers, after which further writes fail and are dropped as
 * well. These default members are reachable only through an IBusListener reference unless the
 * class implements them itself.
 */
using System;
using System.Threading.Channels;
using TradeApp.Core.Bus;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;

namespace TradeApp.Core.Interfaces
{
    internal interface IBusListener
    {
        long ConditionHash { get; set; }

        long AdditionalConditionHash { get; set; }

        Channel<BusMessage>? Messages { get; set; }
        Channel<Ticker>? TickerMessages { get; set; }
        Channel<Tick>? TickMessages { get; set; }
        void ReceiveMessage(BusMessage message)
        {
            TryWriteSafe(Messages, message);
        }
        void ReceiveTicker(Ticker message)
        {
            TryWriteSafe(TickerMessages, message);
        }
        void ReceiveTick(Tick message)
        {
            TryWriteSafe(TickMessages, message);
        }

        static void TryWriteSafe<T>(Channel<T>? channel, T message)
        {
            channel?.Writer.TryWrite(message);
        }


        void InitListener()
        {
            // Messages allows several writers, while the ticker and tick channels declare
            // SingleWriter, so only one writer at a time may call ReceiveTicker or ReceiveTick.
            Messages = Channel.CreateUnbounded<BusMessage>(new UnboundedChannelOptions()
            {
                AllowSynchronousContinuations = false,
                SingleReader = true,
            });
            TickerMessages = Channel.CreateUnbounded<Ticker>(new UnboundedChannelOptions()
            {
                AllowSynchronousContinuations = false,
                SingleWriter = true,
                SingleReader = true,
            });
            TickMessages = Channel.CreateUnbounded<Tick>(new UnboundedChannelOptions()
            {
                AllowSynchronousContinuations = false,
                SingleWriter = true,
                SingleReader = true,
            });
        }

        bool IsSenderReceiving(IBusSender sender);

        void CleanChannels()
        {
            try
            {
                Messages?.Writer.TryComplete();
                TickMessages?.Writer.TryComplete();
                TickerMessages?.Writer.TryComplete();
            }
            catch (Exception ex)
            {
                ProgramCore.LogManager.Logging(AppNotification.BusException, ex);
            }
        }
    }
}
