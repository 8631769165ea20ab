using System.Text;
using TradeApp.Core;
using TradeApp.Core.Utils;
using TradeApp.Models.Notification;

namespace TradeApp.TradingSystem.Exchanges.Mexc.MarketData;

internal static class MexcMarketDataProviderHelper
{
	/// <summary>
	/// Извлекает имя канала из MEXC WebSocket сообщения
	/// </summary>
	/// <param name="data">Данные сообщения</param>
	/// <returns>Имя канала в виде Span или пустой Span</returns>
	internal static ReadOnlySpan<byte> ExtractChannelName(ReadOnlySpan<byte> data)
		{
			try
			{
				// The returned span points into data, so it is valid only while the caller's
				// buffer is.
				var channelSpan = BinaryPrimitivesUtility.ExtractKeyValueString(MexcConsts.ChannelKey, data);
				
				// An empty span means no channel, which callers treat the same as a skipped
				// message.
				if (channelSpan.Length == 0)
				{
					return [];
				}

				// Игнорируем pong сообщения
				if (channelSpan.SequenceEqual(MexcConsts.PongChannelBytes))
				{
					return [];
				}

				// Игнорируем сообщения об успешных подписках (rs.sub.*)
				if (channelSpan.StartsWith(MexcConsts.SubscribeChannelBytes))
				{
					return [];
				}

				return channelSpan;
			}
			catch (Exception ex)
			{
				ProgramCore.LogManager.Logging(AppNotification.BadSocketMessage, Encoding.UTF8.GetString(data), ex);
				return [];
			}
		}
}
