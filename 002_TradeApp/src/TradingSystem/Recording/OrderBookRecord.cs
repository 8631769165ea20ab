/*
 * Defines a single-symbol order book recording: a header plus a timed list of entries, each either
 * a book update or an indicative auction price. The recording is read and written as a
 * little-endian binary file. Write always emits the current version, while Read accepts that
 * version and the previous one, whose entries lack a kind byte and are all book updates. Both wrap
 * the caller's stream without closing it, so the caller keeps ownership of the stream.
 */
using System.Globalization;
using System.IO;
using System.Text;
using Braroro.Enums;

using TradeApp.Models.TradingSystem;

#nullable enable

namespace TradeApp.TradingSystem.Recording;

/// <summary>
/// 単一銘柄の板情報を、スナップショットと増分更新を含む形式で記録したもの。
/// </summary>
internal sealed record OrderBookRecord(
    ExchangeType Exchange,
    SymbolType SymbolType,
    string SymbolName,
    DateTime StartTimeUtc,
    IReadOnlyList<OrderBookRecordEntry> Entries);

/// <summary>
/// 板情報記録の1項目。
/// </summary>
internal readonly record struct OrderBookRecordEntry(
    TimeSpan Elapsed,
    OrderBookRecordEntryKind Kind,
    long UpdateId,
    bool IsSnapshot,
    OrderBookEntry[] Bids,
    OrderBookEntry[] Asks,
    long? AuctionPrice)
{
    /// <summary>
    /// Builds a book update entry, with AuctionPrice left null.
    /// </summary>
    internal static OrderBookRecordEntry ForOrderBook(
        TimeSpan elapsed,
        long updateId,
        bool isSnapshot,
        OrderBookEntry[] bids,
        OrderBookEntry[] asks)
    {
        return new OrderBookRecordEntry(
            elapsed,
            OrderBookRecordEntryKind.OrderBook,
            updateId,
            isSnapshot,
            bids,
            asks,
            AuctionPrice: null);
    }

    /// <summary>
    /// A null price means the auction price was cleared; the update id is 0, the entry is not a
    /// snapshot, and both sides are empty, which Write skips for this kind.
    /// </summary>
    internal static OrderBookRecordEntry ForAuctionPrice(TimeSpan elapsed, long? auctionPrice)
    {
        return new OrderBookRecordEntry(
            elapsed,
            OrderBookRecordEntryKind.AuctionPrice,
            UpdateId: 0,
            IsSnapshot: false,
            Array.Empty<OrderBookEntry>(),
            Array.Empty<OrderBookEntry>(),
            auctionPrice);
    }
}

/// <summary>
/// Stored as one byte per entry in version 2 files; any value not listed here makes Write and Read
/// throw.
/// </summary>
internal enum OrderBookRecordEntryKind : byte
{
    OrderBook = 0,
    AuctionPrice = 2,
}

/// <summary>
/// 板情報記録ファイルの読み書きを行う。
/// </summary>
internal static class OrderBookRecordFile
{
    internal const string Extension = ".obrec";

    private const int Magic = 0x4352424F; // OBRC
    /// <summary>
    /// Write always stamps Version, and PreviousVersion is only accepted when reading.
    /// </summary>
    private const int Version = 2;
    private const int PreviousVersion = 1;

    internal static void Write(Stream stream, OrderBookRecord record)
    {
        ArgumentNullException.ThrowIfNull(stream);
        ArgumentNullException.ThrowIfNull(record);

        // The leaveOpen flag keeps the caller's stream open when the writer is disposed; the
        // symbol name is written as length-prefixed UTF-8.
        using var writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true);

        // The header order is magic, version, exchange and symbol type as int32, symbol name,
        // start time as UTC ticks, then entry count; Read consumes fields in exactly this order.
        writer.Write(Magic);
        writer.Write(Version);
        writer.Write((int)record.Exchange);
        writer.Write((int)record.SymbolType);
        writer.Write(record.SymbolName);
        writer.Write(record.StartTimeUtc.Ticks);
        writer.Write(record.Entries.Count);

        foreach (OrderBookRecordEntry entry in record.Entries) {
            // Each entry is its elapsed ticks and a kind byte, followed by a payload whose layout
            // depends on the kind.
            writer.Write(entry.Elapsed.Ticks);
            writer.Write((byte)entry.Kind);
            switch (entry.Kind) {
            case OrderBookRecordEntryKind.OrderBook:
                writer.Write(entry.UpdateId);
                writer.Write(entry.IsSnapshot);
                WriteEntries(writer, entry.Bids);
                WriteEntries(writer, entry.Asks);
                break;
            case OrderBookRecordEntryKind.AuctionPrice:
                // The price slot is written even when the price is absent (as 0), so this payload
                // is always a flag byte plus eight bytes and Read can consume both
                // unconditionally.
                writer.Write(entry.AuctionPrice.HasValue);
                writer.Write(entry.AuctionPrice.GetValueOrDefault());
                break;
            default:
                throw new InvalidOperationException($"Unsupported order book record entry kind {entry.Kind}.");
            }
        }
    }

    internal static OrderBookRecord Read(Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);

        using var reader = new BinaryReader(stream, Encoding.UTF8, leaveOpen: true);

        // The magic value is checked first so that a foreign file fails with InvalidDataException
        // before any further fields are interpreted.
        int magic = reader.ReadInt32();
        if (magic != Magic) {
            throw new InvalidDataException("The file is not an order book record.");
        }

        int version = reader.ReadInt32();
        if (version != Version && version != PreviousVersion) {
            throw new InvalidDataException(string.Create(CultureInfo.InvariantCulture, $"Unsupported order book record version {version}."));
        }

        var exchange = (ExchangeType)reader.ReadInt32();
        var symbolType = (SymbolType)reader.ReadInt32();
        string symbolName = reader.ReadString();
        // The ticks are restored with DateTimeKind.Utc, matching StartTimeUtc as written.
        var startTimeUtc = new DateTime(reader.ReadInt64(), DateTimeKind.Utc);
        int entryCount = ReadCount(reader);

        var entries = new List<OrderBookRecordEntry>(entryCount);
        for (int i = 0; i < entryCount; i++) {
            var elapsed = TimeSpan.FromTicks(reader.ReadInt64());
            // Version 1 entries carry no kind byte, so they are read as book updates and the next
            // bytes are taken as the update id.
            var kind = version == PreviousVersion
                ? OrderBookRecordEntryKind.OrderBook
                : (OrderBookRecordEntryKind)reader.ReadByte();
            switch (kind) {
            case OrderBookRecordEntryKind.OrderBook:
                long updateId = reader.ReadInt64();
                bool isSnapshot = reader.ReadBoolean();
                OrderBookEntry[] bids = ReadEntries(reader);
                OrderBookEntry[] asks = ReadEntries(reader);
                entries.Add(OrderBookRecordEntry.ForOrderBook(elapsed, updateId, isSnapshot, bids, asks));
                break;
            case OrderBookRecordEntryKind.AuctionPrice:
                // Both fields are always present in the stream; the price is discarded when the
                // flag is false.
                bool hasPrice = reader.ReadBoolean();
                long price = reader.ReadInt64();
                entries.Add(OrderBookRecordEntry.ForAuctionPrice(elapsed, hasPrice ? price : null));
                break;
            default:
                // Reading stops on an unknown kind because the size of its payload cannot be
                // known.
                throw new InvalidDataException($"Unsupported order book record entry kind {(byte)kind}.");
            }
        }

        return new OrderBookRecord(exchange, symbolType, symbolName, startTimeUtc, entries);
    }

    private static void WriteEntries(BinaryWriter writer, OrderBookEntry[] entries)
    {
        writer.Write(entries.Length);
        foreach (var e in entries) {
            writer.Write(e.Price);
            writer.Write(e.Quantity);
        }
    }

    private static OrderBookEntry[] ReadEntries(BinaryReader reader)
    {
        // A zero count returns the shared empty array instead of allocating a new one.
        int count = ReadCount(reader);
        if (count == 0)
            return Array.Empty<OrderBookEntry>();
        var entries = new OrderBookEntry[count];
        for (int i = 0; i < count; i++)
            entries[i] = new OrderBookEntry(reader.ReadInt64(), reader.ReadInt64());
        return entries;
    }

    private static int ReadCount(BinaryReader reader)
    {
        // A negative count from a corrupt file is rejected before it is used as a list capacity or
        // array size.
        int count = reader.ReadInt32();
        if (count < 0)
            throw new InvalidDataException("Order book record contains a negative length.");
        return count;
    }
}
