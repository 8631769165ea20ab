/*
 * Turns one incoming buffer into a typed message chosen by its first byte. Byte 100 gives a login
 * result, byte 101 gives a get-data result, and any other byte gives an unknown message that keeps
 * that byte. Fields are read with BinaryReader in a fixed order, so any change to that order
 * shifts every later field. A get-data result ends with a length-prefixed data block. Unzip is
 * internal so callers can unzip joined parts themselves.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace TradeApp.TradingSystem.Exchanges.PropBraroro.MarketData.History
{
    /// <summary>
    /// Статический читатель сообщений PlazaHistory
    /// </summary>
    internal static class PropBraroroHistoryMsgReader
    {
        /// <summary>
        /// Десериализует входящее сообщение.
        /// </summary>
        public static PropBraroroHistoryMessage Read(byte[] data)
        {
            // The reader leaves the stream open, and the outer using disposes the stream.
            using (var stream = new MemoryStream(data, writable: false))
            using (var reader = new BinaryReader(stream, Encoding.UTF8, leaveOpen: true))
            {
                var type = reader.ReadByte();
                switch (type)
                {
                    case 100:
                        return new PropBraroroHistoryServerMsgLoginResult
                        {
                            IsValid = reader.ReadBoolean(),
                            Message = reader.ReadString()
                        };

                    // For example, TotalParts 0 or 1 means the block is unzipped here, while
                    // TotalParts 3 leaves each part raw.
                    case 101:
                        var result = new PropBraroroHistoryServerMsgGetDataResult
                        {
                            DataType = reader.ReadInt32(),
                            RequestID = reader.ReadString(),
                            IsFail = reader.ReadBoolean(),
                            IsEmpty = reader.ReadBoolean(),
                            TotalParts = reader.ReadInt32(),
                            PartNum = reader.ReadInt32(),
                            Cache = reader.ReadBoolean(),
                            Date = reader.ReadString(),
                            Hash = reader.ReadString()
                        };
                        // A part of several is a piece of the one (maybe gzipped) data block: it is
                        // unzipped once the parts are joined (PendingGetDataRequest.CreateResult).
                        result.Data = ReadData(reader, result.TotalParts <= 1);
                        return result;

                    default:
                        return new PropBraroroHistoryServerMsgUnknown(type);
                }
            }
        }

        private static byte[] ReadData(BinaryReader reader, bool unzip)
        {
            // A 4-byte little-endian length prefix. Zero or negative yields an empty array and
            // reads no further bytes.
            var len = reader.ReadInt32();
            if (len <= 0)
            {
                return Array.Empty<byte>();
            }

            // BinaryReader.ReadBytes returns fewer than len bytes, without throwing, if the buffer
            // ends early.
            var data = reader.ReadBytes(len);
            return unzip ? Unzip(data) : data;
        }

        internal static byte[] Unzip(byte[] data)
        {
            // Data without the gzip header is returned as the same array, unchanged.
            return IsGZip(data) ? Decompress(data) : data;
        }

        private static bool IsGZip(byte[] data)
        {
            // 0x1f 0x8b is the gzip magic header. Fewer than two bytes never counts as gzip.
            return data.Length >= 2 && data[0] == 0x1f && data[1] == 0x8b;
        }

        private static byte[] Decompress(byte[] data)
        {
            using (var source = new MemoryStream(data, writable: false))
            using (var gzip = new GZipStream(source, CompressionMode.Decompress))
            using (var target = new MemoryStream())
            {
                // The whole decompressed payload is held in memory before being returned.
                gzip.CopyTo(target);
                return target.ToArray();
            }
        }
    }
}
