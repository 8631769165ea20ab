/*
 * Handles the trading server's initial data exchange. WriteRequestData produces a one-byte
 * request, and the server answers with boards (105), symbols (106), accounts (107) and portfolios
 * (112); a payload starting with 101 marks the end. Each TryRead method checks only the first byte
 * and returns false for any other type, so a caller can offer one payload to each reader in turn.
 * Symbols look up their board code in a dictionary keyed by board id, so board messages must be
 * collected before symbols are read. Integers are signed LEB128, strings are BinaryReader
 * length-prefixed UTF-8, and every reader rejects trailing bytes.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using TradeApp.TradingSystem.Prop.Accounts;
using TradeApp.TradingSystem.Prop.Instruments;
using static TradeApp.Models.TradingSystem.Exchanges.PropBraroro.Instruments.PropBraroroSymbolTypeExtensions;

namespace TradeApp.TradingSystem.Prop.Infrastructure.Protocol;

internal static class PropBraroroTransactionInitializationProtocol
{
    private const byte RequestDataMessageType = 101;
    private const byte BoardMessageType = 105;
    private const byte PropSymbolMessageType = 106;
    private const byte AccountMessageType = 107;
    private const byte PortfolioMessageType = 112;

    internal static byte[] WriteRequestData()
    {
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true);
        writer.Write(RequestDataMessageType);
        writer.Flush();
        return stream.ToArray();
    }

    /// <summary>
    /// Only the first byte is tested, so any payload beginning with 101 counts as finished; an
    /// empty one does not.
    /// </summary>
    internal static bool IsRequestDataFinished(ReadOnlySpan<byte> payload)
    {
        return !payload.IsEmpty
            && payload[0] == RequestDataMessageType;
    }

    /// <summary>
    /// The outputs are reset to zero and empty first, so they hold defaults whenever false is
    /// returned. Truncated data throws EndOfStreamException instead of returning false.
    /// </summary>
    internal static bool TryReadBoard(
        byte[] payload,
        out int boardId,
        out string boardCode,
        out string boardName)
    {
        ArgumentNullException.ThrowIfNull(payload);
        boardId = 0;
        boardCode = string.Empty;
        boardName = string.Empty;
        if (payload.Length == 0 || payload[0] != BoardMessageType)
            return false;

        using var stream = new MemoryStream(payload, writable: false);
        using var reader = new BinaryReader(stream, Encoding.UTF8, leaveOpen: false);
        _ = reader.ReadByte();
        // The checked cast makes an id outside the int range throw OverflowException instead of
        // wrapping.
        boardId = checked((int)PropSignedLeb128.Read(reader));
        boardCode = reader.ReadString();
        boardName = reader.ReadString();
        EnsureConsumed(stream, BoardMessageType);
        return true;
    }

    internal static bool TryReadAccount(byte[] payload, out PropAccount? account)
    {
        ArgumentNullException.ThrowIfNull(payload);
        account = null;
        if (payload.Length == 0 || payload[0] != AccountMessageType)
            return false;

        using var stream = new MemoryStream(payload, writable: false);
        using var reader = new BinaryReader(stream, Encoding.UTF8, leaveOpen: false);
        _ = reader.ReadByte();
        var accountId = checked((int)PropSignedLeb128.Read(reader));
        var name = reader.ReadString();
        var currency = reader.ReadString();
        // Boards is kept as the raw string the server sent; it is not split or matched against
        // board messages here.
        var boards = reader.ReadString();
        EnsureConsumed(stream, AccountMessageType);
        account = new PropAccount
        {
            Id = accountId,
            Name = name,
            Currency = currency,
            Boards = boards
        };
        return true;
    }

    internal static bool TryReadPortfolio(byte[] payload, out PropPortfolio? portfolio)
    {
        ArgumentNullException.ThrowIfNull(payload);
        portfolio = null;
        if (payload.Length == 0 || payload[0] != PortfolioMessageType)
            return false;

        using var stream = new MemoryStream(payload, writable: false);
        using var reader = new BinaryReader(stream, Encoding.UTF8, leaveOpen: false);
        _ = reader.ReadByte();
        // Fields are read in fixed wire order: two LEB128 ids, then ten money values through
        // ReadPrice.
        var accountId = checked((int)PropSignedLeb128.Read(reader));
        var boardId = checked((int)PropSignedLeb128.Read(reader));
        var balance = ReadPrice(reader);
        var drawdown = ReadPrice(reader);
        var buyingPower = ReadPrice(reader);
        var usedMargin = ReadPrice(reader);
        var freeMargin = ReadPrice(reader);
        var unrealizedPnl = ReadPrice(reader);
        var realizedPnl = ReadPrice(reader);
        var commission = ReadPrice(reader);
        var pool = ReadPrice(reader);
        var finRes = ReadPrice(reader);
        EnsureConsumed(stream, PortfolioMessageType);
        portfolio = new PropPortfolio
        {
            AccountId = accountId,
            BoardId = boardId,
            Balance = balance,
            Drawdown = drawdown,
            BuyingPower = buyingPower,
            UsedMargin = usedMargin,
            FreeMargin = freeMargin,
            UnrealizedPnl = unrealizedPnl,
            RealizedPnl = realizedPnl,
            Commission = commission,
            Pool = pool,
            FinRes = finRes
        };
        return true;
    }

    internal static bool TryReadPropSymbol(
        byte[] payload,
        System.Collections.Generic.IReadOnlyDictionary<int, string> boardCodes,
        out PropBraroroSymbol? instrument)
    {
        ArgumentNullException.ThrowIfNull(payload);
        ArgumentNullException.ThrowIfNull(boardCodes);
        instrument = null;
        if (payload.Length == 0 || payload[0] != PropSymbolMessageType)
            return false;

        using var stream = new MemoryStream(payload, writable: false);
        using var reader = new BinaryReader(stream, Encoding.UTF8, leaveOpen: false);
        _ = reader.ReadByte();
        var symbolId = checked((int)PropSignedLeb128.Read(reader));
        var boardId = checked((int)PropSignedLeb128.Read(reader));
        // The raw type byte is cast straight to the enum and is mapped to the common symbol type
        // later, by ToSymbolType.
        var symbolType = (Models.TradingSystem.Exchanges.PropBraroro.Instruments.PropBraroroSymbolType)reader.ReadByte();
        var shortName = reader.ReadString();
        var name = reader.ReadString();
        var isin = reader.ReadString();
        var overNightShortName = reader.ReadString();
        // Lot size, step and price use BinaryReader's 16-byte decimal layout, unlike the LEB128
        // integers and the hundredths used for portfolio money.
        var lotSize = reader.ReadDecimal();
        var step = reader.ReadDecimal();
        var price = reader.ReadDecimal();
        var digits = checked((int)PropSignedLeb128.Read(reader));
        // This integer is read only to move past it. Its bytes must be consumed so that the
        // boolean that follows and the trailing-byte check line up.
        _ = checked((int)PropSignedLeb128.Read(reader));
        var isMultipleLot = reader.ReadBoolean();
        EnsureConsumed(stream, PropSymbolMessageType);
        // A board id with no known code throws InvalidDataException rather than returning false.
        // The trailing-byte check above runs first.
        if (!boardCodes.TryGetValue(boardId, out var boardCode))
        {
            throw new InvalidDataException(string.Create(
                CultureInfo.InvariantCulture,
                $"Transaction instrument '{shortName}' references unknown board '{boardId}'."));
        }
        instrument = new PropBraroroSymbol(
            symbolId,
            boardId,
            shortName,
            name,
            isin,
            overNightShortName,
            boardCode,
            symbolType.ToSymbolType(),
            lotSize,
            step,
            price,
            digits,
            isMultipleLot);
        return true;
    }

    /// <summary>
    /// Money travels as a signed LEB128 count of hundredths: 12345 gives 123.45 and -50 gives -0.5.
    /// </summary>
    private static decimal ReadPrice(BinaryReader reader)
        => (decimal)PropSignedLeb128.Read(reader) / 100m;

    /// <summary>
    /// Called after a message's last field. With, say, 3 bytes left, the exception says the message
    /// "contains 3 unexpected trailing bytes".
    /// </summary>
    private static void EnsureConsumed(Stream stream, byte messageType)
    {
        if (stream.Position != stream.Length)
        {
            throw new InvalidDataException(string.Create(
                CultureInfo.InvariantCulture,
                $"Transaction message '{messageType}' contains {stream.Length - stream.Position} unexpected trailing bytes."));
        }
    }
}
