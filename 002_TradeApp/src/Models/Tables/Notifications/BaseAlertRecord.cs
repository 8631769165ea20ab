/*
 * Holds the shared state of an alert table row: the date, the exchange with its icon and Braroro
 * flag, and the symbol with its name, type and type label. Most properties raise change
 * notifications through RaiseAndSetIfChanged, which fires only when the value differs. IsBraroro,
 * Symbol and SymbolType instead use plain setters that notify nobody. The parameterless
 * constructor only empties the two strings, so it leaves Symbol, ExchangeIconPath and Row null and
 * Exchange at its default.
 */
using System;
using Avalonia.Controls;
using TradeApp.Models.TradingSystem;
using TradeApp.TradingSystem;
using TradeApp.TradingSystem.Extensions;
using TradeApp.ViewModels;
using ReactiveUI;
using System.ComponentModel.DataAnnotations.Schema;

namespace TradeApp.Models.Tables.Notifications;

/// <summary>
/// Common fields for alert rows. The two data constructors resolve the exchange icon and the
/// Braroro flag from ExchangeStorage.
/// </summary>
internal abstract class BaseAlertRecord : ViewModelBase
{
    /// <summary>
    /// No constructor sets Row, so it stays null until it is assigned from outside.
    /// </summary>
    [NotMapped]
    public DataGridRow Row { get; set; } = null!;

    private DateTime? _date;
    public DateTime? Date
    {
        get => _date;
        set => this.RaiseAndSetIfChanged(ref _date, value);
    }

    private Braroro.Enums.ExchangeType _exchange;
    public Braroro.Enums.ExchangeType Exchange
    {
        get => _exchange;
        set => this.RaiseAndSetIfChanged(ref _exchange, value);
    }

    private object _exchangeIconPath = null!;
    [NotMapped]
    public object ExchangeIconPath
    {
        get => _exchangeIconPath;
        set => this.RaiseAndSetIfChanged(ref _exchangeIconPath, value);
    }

    private bool _isBraroroExchange;
    [NotMapped]
    public bool IsBraroro { get => _isBraroroExchange; protected set => _isBraroroExchange = value; }

    private Symbol _symbol = null!;
    [NotMapped]
    public Symbol Symbol { get => _symbol; protected set => _symbol = value; }

    private string _symbolName;
    public string SymbolName
    {
        get => _symbolName;
        set => this.RaiseAndSetIfChanged(ref _symbolName, value);
    }

    private Braroro.Enums.SymbolType _symbolType;
    /// <summary>
    /// Setting SymbolType raises no notification and does not refresh SymbolTypeTitle; only the
    /// constructors derive the title from the type.
    /// </summary>
    public Braroro.Enums.SymbolType SymbolType { get => _symbolType; set => _symbolType = value; }

    private string _symbolTypeTitle = null!;
    [NotMapped]
    public string SymbolTypeTitle
    {
        get => _symbolTypeTitle;
        set => this.RaiseAndSetIfChanged(ref _symbolTypeTitle, value);
    }

    protected BaseAlertRecord() : base()
    {
        _symbolName = string.Empty;
        _symbolTypeTitle = string.Empty;
    }

    protected BaseAlertRecord(Symbol symbol, DateTime date)
    {
        _symbolName = string.Empty;
        _symbolTypeTitle = string.Empty;
        Date = date;

        var exchangeType = symbol.Exchange;

        // BitgetBraroro rows are shown and looked up as Bitget, so they share its icon and storage
        // entry.
        if (exchangeType == Braroro.Enums.ExchangeType.BitgetBraroro) exchangeType = Braroro.Enums.ExchangeType.Bitget;
        var exchange = TradingCore.ExchangeStorage[exchangeType];

        // Exchange stores the mapped type, so for a BitgetBraroro symbol this row's Exchange
        // differs from Symbol.Exchange.
        Exchange = exchangeType;
        ExchangeIconPath = exchange.Icon;
        IsBraroro = exchange.IsBraroro;
        Symbol = symbol;

        // Here the name comes from the symbol's Title, while the other constructor keeps the name
        // it was given.
        SymbolName = symbol.Title;
        SymbolType = symbol.Type;
        SymbolTypeTitle = SymbolType.GetLabel();
    }

    protected BaseAlertRecord(DateTime? date, Braroro.Enums.ExchangeType exchangeType, string symbolName, Braroro.Enums.SymbolType symbolType)
    {
        _symbolName = string.Empty;
        _symbolTypeTitle = string.Empty;
        Date = date;

        if (exchangeType == Braroro.Enums.ExchangeType.BitgetBraroro) exchangeType = Braroro.Enums.ExchangeType.Bitget;
        var exchange = TradingCore.ExchangeStorage[exchangeType];

        Exchange = exchangeType;
        ExchangeIconPath = exchange.Icon;
        IsBraroro = exchange.IsBraroro;
        // Unlike the first constructor, this one does not receive the Symbol; it looks it up by
        // name and type in the exchange's SymbolStorage.
        Symbol = exchange.SymbolStorage[symbolName, symbolType];

        SymbolName = symbolName;
        SymbolType = symbolType;
        SymbolTypeTitle = SymbolType.GetLabel();
    }
}
