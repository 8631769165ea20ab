/*
 * Adds a price level's data to an alert row: its source, its price and the format used to show
 * that price. A row built from a live level keeps the level in Source. That path chains into the
 * seven-argument constructor, which takes plain values and on its own leaves Source null; the
 * parameterless constructor also leaves TickSizeFormat at its default. GetDisplayDate converts
 * only Utc timestamps and returns Local or Unspecified ones unchanged.
 */
using System;
using Braroro.Enums;
using TradeApp.Core.Interfaces;
using TradeApp.Models.TradingSystem;
using ReactiveUI;
using System.ComponentModel.DataAnnotations.Schema;

namespace TradeApp.Models.Tables.Notifications;

internal abstract class BaseLevelAlertRecord : BaseAlertRecord
{
    private PriceLevelSourceType _alertSource;
    public PriceLevelSourceType AlertSource
    {
        get => _alertSource;
        set => this.RaiseAndSetIfChanged(ref _alertSource, value);
    }

    private decimal _price;
    public decimal Price
    {
        get => _price;
        set => this.RaiseAndSetIfChanged(ref _price, value);
    }

    /// <summary>
    /// The default format shows up to sixteen fractional digits with group separators and no
    /// trailing zeros; for example, 1234.5 shows as 1,234.5 under invariant culture.
    /// </summary>
    private string _tickSizeFormat = "#,0.################";
    public string TickSizeFormat
    {
        get => _tickSizeFormat;
        set => this.RaiseAndSetIfChanged(ref _tickSizeFormat, value);
    }

    private readonly IPriceLevel _source = null!;
    [NotMapped]
    public IPriceLevel Source { get => _source; init => _source = value; }

    protected BaseLevelAlertRecord() : base() { }

    /// <summary>
    /// A row for a level of a symbol: the symbol gives exchange, name, type and price format, the
    /// level the shown date, source and price.
    /// </summary>
    protected BaseLevelAlertRecord(Symbol symbol, IPriceLevel level)
        : this(GetDisplayDate(level), symbol.Exchange, symbol.Name, symbol.Type, level.Source, level.Price, symbol.TickSizeFormatSeparated)
    {
        // This is assigned after the chained constructor returns; the readonly field can be set
        // only here or through the init accessor.
        _source = level;
    }

    protected BaseLevelAlertRecord(
        DateTime? date,
        ExchangeType exchangeType,
        string symbolName,
        Braroro.Enums.SymbolType symbolType,
        PriceLevelSourceType alertSource,
        decimal price,
        string tickSizeFormat) : base(date, exchangeType, symbolName, symbolType)
    {
        // One exchange type always gets the default sixteen-digit format, and the symbol's
        // tick-size format is ignored for it.
        TickSizeFormat = (exchangeType == ExchangeType.Hyperliquid) ? "#,0.################" : tickSizeFormat;
        AlertSource = alertSource;
        Price = price;
    }

    /// <summary>
    /// На UI показываем локальное время. Сигналы могут лежать в UTC.
    /// </summary>
    internal static DateTime GetDisplayDate(IPriceLevel level) =>
        level.Timestamp.Kind == DateTimeKind.Utc ? level.Timestamp.ToLocalTime() : level.Timestamp;
}
