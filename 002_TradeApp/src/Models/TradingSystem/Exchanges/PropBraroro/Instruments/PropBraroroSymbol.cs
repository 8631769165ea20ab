/*
 * Describes one instrument of this exchange on top of the shared Symbol base: numeric ids, codes,
 * board, contract values and whether shorting is allowed. Map copies these fields onto another
 * instance of this type after the base fields. Clone builds a new instance through the constructor
 * and then runs Map on it. The hash is built from the name, the exchange and a fixed type, and it
 * is cached.
 */
using System;

namespace TradeApp.Models.TradingSystem.Exchanges.PropBraroro.Instruments;

internal sealed partial class PropBraroroSymbol : Symbol
{
    internal int Id { get; private set; }

    internal int BoardId { get; private set; }

    internal string Code { get; private set; }

    internal string ServerName { get; private set; }

    internal string ClassCode { get; private set; }

    internal string Board { get; private set; }

    internal Braroro.Enums.SymbolType PropSymbolType { get; private set; }

    /// <summary>
    /// Joins code and board with an underscore; code ABC on board XYZ gives ABC_XYZ.
    /// </summary>
    internal string HistorySymbolId => Code + "_" + Board;

    internal decimal PointValue { get; private set; }

    internal decimal FaceValue { get; private set; }

    internal int LotSize { get; private set; }

    internal bool ShortAllowed { get; private set; }

    /// <summary>
    /// Taken from the latest ticker, so it stays 0 until a ticker has been received.
    /// </summary>
    internal decimal PriceStepValue => LastTicker?.PriceStepValue ?? 0;

    /// <summary>
    /// The strings come in the order the instrument message sends them (code, name, description,
    /// class); the symbol is named by its server name, or by its code when the server sends none.
    /// </summary>
    internal PropBraroroSymbol(
        int id,
        int boardId,
        string code,
        string serverName,
        string description,
        string classCode,
        string board,
        Braroro.Enums.SymbolType type,
        decimal tickSize,
        decimal pointValue,
        decimal faceValue,
        int lotSize,
        bool shortAllowed)
        : base(ResolveSymbolName(serverName, code), Braroro.Enums.ExchangeType.Prop, type)
    {
        Id = id;
        BoardId = boardId;
        Code = code;
        ClassCode = classCode;
        ServerName = serverName;
        Description = description;
        Board = board;
        PropSymbolType = type;
        TickSize = tickSize;
        PointValue = pointValue;
        FaceValue = faceValue;
        LotSize = lotSize;
        ShortAllowed = shortAllowed;
    }

    public override void Map(Symbol destination)
    {
        base.Map(destination);
        // A destination of any other Symbol type gets only the base fields.
        if (destination is not PropBraroroSymbol symbol)
        {
            return;
        }

        symbol.Id = Id;
        symbol.BoardId = BoardId;
        symbol.Code = Code;
        symbol.ClassCode = ClassCode;
        symbol.Board = Board;
        symbol.PointValue = PointValue;
        symbol.FaceValue = FaceValue;
        symbol.LotSize = LotSize;
        symbol.ShortAllowed = ShortAllowed;
    }

    public override int GetHashCode()
    {
        if (!HashCode.HasValue)
        {
            // Uses SymbolType.Unified rather than the symbol's own type, so symbols with the same
            // name and exchange hash alike whatever their type. The value is stored in HashCode
            // and reused on later calls.
            HashCode = GetHashCode(Name, Braroro.Enums.SymbolType.Unified, Exchange);
        }

        return HashCode.Value;
    }

    internal PropBraroroSymbol Clone()
    {
        var clone = new PropBraroroSymbol(
            Id,
            BoardId,
            Code,
            ServerName,
            Description,
            ClassCode,
            Board,
            Type,
            TickSize,
            PointValue,
            FaceValue,
            LotSize,
            ShortAllowed);

        // Map also runs base.Map on the clone, so base-class fields are copied in addition to what
        // the constructor sets.
        Map(clone);
        return clone;
    }

    private static string ResolveSymbolName(string serverName, string code)
    {
        // A blank code throws ArgumentException even when a server name is present.
        ArgumentException.ThrowIfNullOrWhiteSpace(code);
        return string.IsNullOrWhiteSpace(serverName) ? code : serverName;
    }
}
