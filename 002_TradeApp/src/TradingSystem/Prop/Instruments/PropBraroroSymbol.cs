/*
 * Describes one Prop instrument as a Symbol of exchange type Prop. It adds the server's numeric
 * ID, board ID, codes, point and face value and a short-selling flag, all fixed at construction.
 * It also sets the inherited description, tick size and minimum quantity. The catalog indexes
 * these objects by Id and by Symbol equality.
 */
#pragma warning disable CS1591


namespace TradeApp.TradingSystem.Prop.Instruments;

using Models.TradingSystem;

internal sealed class PropBraroroSymbol : Symbol
{
	private readonly int _id;
	private readonly int _boardId;
	private readonly string _code;
	private readonly string _classCode;
	private readonly string _board;
	private readonly decimal _pointValue;
	private readonly decimal _faceValue;
	private readonly bool _shortAllowed;

	internal int Id
	{
		get => _id;
	}
	internal int BoardId
	{
		get => _boardId;
	}
	internal string Code
	{
		get => _code;
	}
	internal string ClassCode
	{
		get => _classCode;
	}
	internal string Board
	{
		get => _board;
	}
	/// <summary>
	/// Joins the display name and the board with an underscore, for example name "ABC" and board
	/// "XYZ" give "ABC_XYZ".
	/// </summary>
	internal string HistorySymbolId => Name + "_" + Board;
	internal decimal PointValue
	{
		get => _pointValue;
	}
	internal decimal FaceValue
	{
		get => _faceValue;
	}
	internal bool ShortAllowed
	{
		get => _shortAllowed;
	}

	/// <summary>
	/// Same order as the instrument model's constructor; the symbol is named by its name, or by its
	/// code when the server sends none. The lot size is the smallest tradable quantity.
	/// </summary>
	internal PropBraroroSymbol(int id, int boardId, string code, string name, string description, string classCode,
		string board, global::Braroro.Enums.SymbolType type, decimal tickSize, decimal pointValue, decimal faceValue, int lotSize,
		bool shortAllowed)
		: base(RequireInstrument(name, code), global::Braroro.Enums.ExchangeType.Prop, type)
	{
		_id = id;
		_boardId = boardId;
		_code = code;
		_classCode = classCode;
		_board = board;
		_pointValue = pointValue;
		_faceValue = faceValue;
		_shortAllowed = shortAllowed;
		// These inherited properties are set after the base constructor has run, from the same
		// arguments.
		Description = description;
		TickSize = tickSize;
		MinQuantity = lotSize;
	}

	/// <summary>
	/// The code is checked first, so a null or blank code throws even when a name is given. A null,
	/// empty or whitespace name falls back to the code: name " " with code "ABC" gives "ABC".
	/// </summary>
	private static string RequireInstrument(string value, string code)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(code);
		return string.IsNullOrWhiteSpace(value) ? code : value;
	}
}
