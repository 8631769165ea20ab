/*
 * Holds one exchange's order-book display settings and moves them to and from string key-value
 * setting rows through an Entity Framework context. Each persisted property is stored as its own
 * row, keyed by the exchange type and the property name. Numbers are written as invariant-culture
 * text so that a load reads back what a save wrote. Loading replaces each property from its row or
 * falls back to a default, and saving stages fresh rows on the context, while subclasses supply
 * the per-symbol-type settings.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Utils;
using TradeApp.Models.TradingSystem;
using Braroro.Enums;

namespace TradeApp.Models.Configuration.App;

internal abstract class BaseDOMExchangeConfig : IDBSettings, IDBData
{
    /// <summary>
    /// Set once by the constructor and built into every stored key, so two exchanges never share
    /// setting rows.
    /// </summary>
    private readonly ExchangeType _exchangeType;

    internal ExchangeType ExchangeType => _exchangeType;

    internal bool MinimizeVolume { get; set; }
    /// <summary>
    /// Starts at the general default, which LoadFromDB keeps when the Accuracy row is missing or
    /// unreadable.
    /// </summary>
    internal byte Accuracy { get; set; } = DOM.GeneralConfig.DefaultAccuracy;
    internal bool AggregateDeals { get; set; }
    internal int AggregateDealsRange { get; set; }
    internal bool ShowDealsLine { get; set; }
    internal bool IsDeltaColorizing { get; set; }
    internal bool IsClustersGradientEnabled { get; set; }
    internal decimal? BigVolume1Multiplier { get; set; }
    internal decimal? BigVolume2Multiplier { get; set; }
    internal bool IsSupportExperimentalDom { get; set; }
    internal bool IsExperimentalDom { get; set; }

    protected BaseDOMExchangeConfig(ExchangeType exchangeType)
    {
        _exchangeType = exchangeType;
        // Only the Binance exchanges (own keys and the Braroro link) support the experimental order
        // book, which the Binance market data reads; this is fixed at construction and never loaded or saved.
        IsSupportExperimentalDom = (_exchangeType == ExchangeType.Binance || _exchangeType == ExchangeType.BinanceBraroro);
    }

    /// <summary>
    /// Only keys[0] is used, and an empty array throws. For example, Accuracy on
    /// ExchangeType.Binance gives the key "DOMExchangeBySymbolTypeConfig.Binance.Accuracy".
    /// </summary>
    public virtual string GetPropertyID(params object[] keys)
    {
        return $"{nameof(DOMExchangeBySymbolTypeConfig)}.{ExchangeType}.{keys[0]}";
    }

    /// <summary>
    /// Accuracy and MinimizeVolume keep their current values when a row is missing or fails to
    /// parse. Every later property is instead reset to a fixed default: false, true, 0 or null.
    /// </summary>
    public virtual void LoadFromDB(DbContext context)
    {
        var item1 = context.Find<DBSettingItem>(GetPropertyID(nameof(Accuracy)));
        byte accuracy;
        // Accuracy is a byte, so a stored number outside 0 to 255 fails the parse and the previous
        // value stays.
        if (item1 != null && byte.TryParse(item1.Data.ToCulteredNumberStr(), NumberStyles.Any, CultureInfoUtility.DefaultCultureInfo, out accuracy))
            Accuracy = accuracy;

        var item2 = context.Find<DBSettingItem>(GetPropertyID(nameof(MinimizeVolume)));
        bool isMinimizedVol;
        // bool.TryParse ignores case and surrounding white space, so the "True" or "False" text
        // written by SaveToDB reads back.
        if (item2 != null && bool.TryParse(item2.Data, out isMinimizedVol))
            MinimizeVolume = isMinimizedVol;

        var item3 = context.Find<DBSettingItem>(GetPropertyID(nameof(AggregateDeals)));
        AggregateDeals = (item3 != null && bool.TryParse(item3.Data, out bool aggregateDeals))
            ? aggregateDeals
            : false;

        var item4 = context.Find<DBSettingItem>(GetPropertyID(nameof(ShowDealsLine)));
        ShowDealsLine = (item4 != null && bool.TryParse(item4.Data, out bool isDealsLine))
            ? isDealsLine
            : true;

        var item5 = context.Find<DBSettingItem>(GetPropertyID(nameof(IsDeltaColorizing)));
        IsDeltaColorizing = (item5 != null && bool.TryParse(item5.Data, out bool isDeltaColorizing))
            ? isDeltaColorizing
            : true;

        var item6 = context.Find<DBSettingItem>(GetPropertyID(nameof(IsClustersGradientEnabled)));
        IsClustersGradientEnabled = (item6 != null && bool.TryParse(item6.Data, out bool isClustersGradient))
            ? isClustersGradient
            : true;

        var item7 = context.Find<DBSettingItem>(GetPropertyID(nameof(AggregateDealsRange)));
        // A missing row means a range of 0, with AggregateDeals also defaulting to false above.
        AggregateDealsRange = (item7 != null && int.TryParse(item7.Data, CultureInfo.InvariantCulture, out int aggregateDealsRange))
            ? aggregateDealsRange
            : 0;

        var item8 = context.Find<DBSettingItem>(GetPropertyID(nameof(BigVolume1Multiplier)));
        // A missing or unparsable row leaves the multiplier null, which SaveToDB writes back as an
        // empty value rather than a number.
        BigVolume1Multiplier = (item8 != null && decimal.TryParse(item8.Data.ToCulteredNumberStr(), CultureInfo.InvariantCulture, out decimal bigVolume1Multiplier))
            ? bigVolume1Multiplier
            : null;

        var item9 = context.Find<DBSettingItem>(GetPropertyID(nameof(BigVolume2Multiplier)));
        BigVolume2Multiplier = (item9 != null && decimal.TryParse(item9.Data.ToCulteredNumberStr(), CultureInfo.InvariantCulture, out decimal bigVolume2Multiplier))
            ? bigVolume2Multiplier
            : null;

        // A missing row turns the experimental book on, independently of IsSupportExperimentalDom,
        // which this method does not consult.
        var item10 = context.Find<DBSettingItem>(GetPropertyID(nameof(IsExperimentalDom)));
        IsExperimentalDom = (item10 != null && bool.TryParse(item10.Data, out bool isExperimentalDom))
            ? isExperimentalDom
            : true;
    }

    /// <summary>
    /// Adds one new row per persisted property, ten in all, as added entities without calling
    /// SaveChanges. Accuracy, AggregateDealsRange and the multipliers use InvariantCulture so their
    /// separators match the invariant parsing in LoadFromDB.
    /// </summary>
    public virtual void SaveToDB(DbContext context)
    {
        context.AddRange(
            new DBSettingItem(GetPropertyID(nameof(Accuracy)), Accuracy.ToString(CultureInfo.InvariantCulture)),
            new DBSettingItem(GetPropertyID(nameof(MinimizeVolume)), MinimizeVolume.ToString()),
            new DBSettingItem(GetPropertyID(nameof(AggregateDeals)), AggregateDeals.ToString()),
            new DBSettingItem(GetPropertyID(nameof(ShowDealsLine)), ShowDealsLine.ToString()),
            new DBSettingItem(GetPropertyID(nameof(IsDeltaColorizing)), IsDeltaColorizing.ToString()),
            new DBSettingItem(GetPropertyID(nameof(IsClustersGradientEnabled)), IsClustersGradientEnabled.ToString()),
            new DBSettingItem(GetPropertyID(nameof(AggregateDealsRange)), AggregateDealsRange.ToString(CultureInfo.InvariantCulture)),
            new DBSettingItem(GetPropertyID(nameof(BigVolume1Multiplier)), BigVolume1Multiplier?.ToString(CultureInfo.InvariantCulture) ?? string.Empty),
            new DBSettingItem(GetPropertyID(nameof(BigVolume2Multiplier)), BigVolume2Multiplier?.ToString(CultureInfo.InvariantCulture) ?? string.Empty),
            new DBSettingItem(GetPropertyID(nameof(IsExperimentalDom)), IsExperimentalDom.ToString())
        );
    }

    /// <summary>
    /// Implemented by each exchange's subclass to return the settings for a symbol's type, or for a
    /// symbol type given directly.
    /// </summary>
    public abstract BaseDOMExchangeBySymbolTypeConfig GetSymbolTypeSettings(Symbol symbol);
    public abstract BaseDOMExchangeBySymbolTypeConfig GetSymbolTypeSettings(SymbolType symbolType);
}
