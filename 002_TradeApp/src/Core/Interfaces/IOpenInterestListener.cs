/*
 * Contract for a listener that exposes a channel writer for open-interest notifications.
 */
using System.Threading.Channels;
using TradeApp.TradingSystem.Braroro.OpenInterest;

namespace TradeApp.Core.Interfaces;

internal interface IOpenInterestListener
{
	ChannelWriter<OiDataReadyNotification> OiWriter { get; }
}
