/*
 * Serializes the two client messages into byte arrays. Each array starts with the message type
 * byte, followed by fields written with BinaryWriter in fixed order. Strings are written as
 * length-prefixed UTF-8, and null strings are written as empty ones.
 */
using System.IO;
using System.Text;

namespace TradeApp.TradingSystem.Exchanges.PropBraroro.MarketData.History
{
    /// <summary>
    /// Статический писатель сообщений PlazaHistory
    /// </summary>
    internal static class PropBraroroHistoryMsgWriter
    {
        /// <summary>
        /// Сериализует исходящее сообщение.
        /// </summary>
        public static byte[] Write(PropBraroroHistoryClientMsgLogin msg)
        {
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true))
            {
                // MsgType is a byte, so exactly one byte is written, e.g. 100 for login.
                writer.Write(msg.MsgType);
                writer.Write(msg.Token ?? string.Empty);
                // Flush pushes any buffered bytes into the stream before ToArray copies it.
                writer.Flush();
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Сериализует исходящее сообщение.
        /// </summary>
        public static byte[] Write(PropBraroroHistoryClientMsgGetData msg)
        {
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true))
            {
                writer.Write(msg.MsgType);
                // Each int is written as 4 bytes little-endian. The order DataType, RequestID,
                // SymbolID, CycleBase, CycleRepeat, Dates is the wire layout.
                writer.Write(msg.DataType);
                writer.Write(msg.RequestID ?? string.Empty);
                writer.Write(msg.SymbolID ?? string.Empty);
                writer.Write(msg.CycleBase);
                writer.Write(msg.CycleRepeat);
                // A null Dates is written as an empty string, not as "0".
                writer.Write(msg.Dates ?? string.Empty);
                writer.Flush();
                return stream.ToArray();
            }
        }
    }
}
