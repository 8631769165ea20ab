/*
 * Holds trading preferences that are stored as key/value rows and announced through
 * OnPropertyChanged. Every setter compares against the stored value first, so the event fires only
 * on a real change. SaveToDB adds one row per property, keyed by GetPropertyID. LoadFromDB reads
 * those rows back with a default for each property and suppresses the change log while it runs.
 * SlTpPnlDisplay is a flag value that is always normalized to None, or to some combination of Usdt
 * and Percent.
 */
using System.ComponentModel;
using Microsoft.EntityFrameworkCore;
using TradeApp.Core.Interfaces;
using TradeApp.Models.Configuration.App.Enums;
using TradeApp.Models.Configuration.App.Enums.DOM;
using TradeApp.Models.Notification;
using Braroro.Utils;

namespace TradeApp.Models.Configuration.App;

internal sealed class TradingConfig : IDBSettings
{
    /// <summary>
    /// True only while LoadFromDB runs, so restoring AutoOrdersCancel writes no
    /// TradingSettingChanged entry; one summary entry is logged at the end instead.
    /// </summary>
    private bool _disableOrderLogging;

    public event EventHandler<PropertyChangedEventArgs>? OnPropertyChanged;

    /// <summary>
    /// Choices offered for average-price calculation: every enum value except FirstDeal and
    /// LastDeal.
    /// </summary>
    public static List<CalculateAveragePriceType> AveragePriceTypeSource { get; } = [.. Enum.GetValues<CalculateAveragePriceType>()];

    static TradingConfig()
    {
        // The static constructor body runs after the initializer above has filled the list, so
        // both entries are gone before any caller reads it.
        AveragePriceTypeSource.Remove(CalculateAveragePriceType.FirstDeal);
        AveragePriceTypeSource.Remove(CalculateAveragePriceType.LastDeal);
    }

    public CalculateAveragePriceType CalculateAveragePrice
    {
        get;
        set
        {
            if (field == value)
                return;

            field = value;
            // Choosing the method also overwrites PnlDisplay: Dynamic forces Total, every other
            // method forces Remainder, so a saved PnlDisplay must be applied after this property.
            PnlDisplay = value == CalculateAveragePriceType.Dynamic ? PnlDisplayType.Total : PnlDisplayType.Remainder;
            // When PnlDisplay actually changed, listeners receive its notification before this
            // one, because the forced assignment runs first.
            OnPropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CalculateAveragePrice)));
        }
    }

    public PnlDisplayType PnlDisplay
    {
        get;
        set => SetIfChanged(ref field, value, nameof(PnlDisplay));
    }

    public SlTpPnLDisplayMode SlTpPnlDisplay
    {
        get;
        // The value is normalized before the equality check, so the comparison and the stored
        // value both use the normalized form.
        set => SetIfChanged(ref field, NormalizeSelection(value), nameof(SlTpPnlDisplay));
    } = SlTpPnLDisplayMode.Usdt;

    public bool ConversionToLots
    {
        get;
        set
        {
            if (field == value)
                return;

            field = value;
            OnPropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ConversionToLots)));
        }
    }

    public bool ShortenVolumeAfter1K
    {
        get;
        set
        {
            if (field == value)
                return;

            field = value;
            OnPropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ShortenVolumeAfter1K)));
        }
    }

    public bool AutoOrdersCancel
    {
        get;
        set
        {
            if (field == value)
                return;

            field = value;
            OnPropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AutoOrdersCancel)));
            // This is the only setting whose change is logged, and it is not logged while
            // LoadFromDB restores it.
            if (!_disableOrderLogging)
                TradeApp.Core.ProgramCore.LogManager.Logging(AppNotification.TradingSettingChanged, [nameof(AutoOrdersCancel), value]);
        }
    }

    public bool CancelOrdersInAltClose
    {
        get;
        set => SetIfChanged(ref field, value, nameof(CancelOrdersInAltClose));
    }

    public bool UseServerStopLoss
    {
        get;
        set => SetIfChanged(ref field, value, nameof(UseServerStopLoss));
    } = true;

    public bool UseServerTakeProfit
    {
        get;
        set => SetIfChanged(ref field, value, nameof(UseServerTakeProfit));
    } = true;

    public string GetPropertyID(params object[] keys)
    {
        // Only the first key is used: GetPropertyID("PnlDisplay") gives
        // "TradingConfig.PnlDisplay". Any further keys are ignored, and an empty array throws
        // IndexOutOfRangeException.
        return $"{nameof(TradingConfig)}.{keys[0]}";
    }

    public void SaveToDB(DbContext context)
    {
        // Rows are only added to the context, not saved; the caller commits them. Enums are
        // written with AsString and booleans with bool.ToString ("True"/"False"), which the
        // bool.TryParse calls in LoadFromDB read back.
        context.AddRange(
            new DBSettingItem(GetPropertyID(nameof(CalculateAveragePrice)), CalculateAveragePrice.AsString()),
            new DBSettingItem(GetPropertyID(nameof(PnlDisplay)), PnlDisplay.AsString()),
            new DBSettingItem(GetPropertyID(nameof(SlTpPnlDisplay)), SlTpPnlDisplay.AsString()),
            new DBSettingItem(GetPropertyID(nameof(ConversionToLots)), ConversionToLots.ToString()),
            new DBSettingItem(GetPropertyID(nameof(AutoOrdersCancel)), AutoOrdersCancel.ToString()),
            new DBSettingItem(GetPropertyID(nameof(ShortenVolumeAfter1K)), ShortenVolumeAfter1K.ToString()),
            new DBSettingItem(GetPropertyID(nameof(CancelOrdersInAltClose)), CancelOrdersInAltClose.ToString()),
            new DBSettingItem(GetPropertyID(nameof(UseServerStopLoss)), UseServerStopLoss.ToString()),
            new DBSettingItem(GetPropertyID(nameof(UseServerTakeProfit)), UseServerTakeProfit.ToString())
        );
    }

    public void LoadFromDB(DbContext context)
    {
        _disableOrderLogging = true;
        // Restored before PnlDisplay, as the setter comment requires. A missing row gives Dynamic;
        // otherwise FromString receives Dynamic as its fallback.
        DBSettingItem? record = context.Find<DBSettingItem>(GetPropertyID(nameof(CalculateAveragePrice)));
        CalculateAveragePrice = record is null ? CalculateAveragePriceType.Dynamic : EnumExtension.FromString(record.Data, CalculateAveragePriceType.Dynamic);

        record = context.Find<DBSettingItem>(GetPropertyID(nameof(PnlDisplay)));
        PnlDisplay = record is null ? PnlDisplayType.Total : EnumExtension.FromString(record.Data, PnlDisplayType.Total);

        record = context.Find<DBSettingItem>(GetPropertyID(nameof(SlTpPnlDisplay)));
        SlTpPnlDisplay = record is null
            ? SlTpPnLDisplayMode.Usdt
            : EnumExtension.FromString(record.Data, SlTpPnLDisplayMode.Usdt);

        record = context.Find<DBSettingItem>(GetPropertyID(nameof(ConversionToLots)));
        // A missing row, or text that bool.TryParse rejects, gives false. TryParse ignores case
        // and surrounding whitespace, so " true " also counts as true.
        ConversionToLots = record is not null && bool.TryParse(record.Data, out bool value) ? value : false;

        record = context.Find<DBSettingItem>(GetPropertyID(nameof(AutoOrdersCancel)));
        // Unlike ConversionToLots, this setting defaults to true. Its setter writes no log entry
        // here because _disableOrderLogging is set.
        AutoOrdersCancel = record is not null && bool.TryParse(record.Data, out value) ? value : true;

        // A row under the key ShortenVolumeAfter10K takes precedence; the ShortenVolumeAfter1K row
        // is read only when that row is absent.
        DBSettingItem? volumeSetting10K = context.Find<DBSettingItem>(GetPropertyID("ShortenVolumeAfter10K"));
        if (volumeSetting10K is null)
        {
            DBSettingItem? volumeSetting1K = context.Find<DBSettingItem>(GetPropertyID(nameof(ShortenVolumeAfter1K)));
            // Unlike the other booleans, this uses an exact ordinal match against "True". So
            // "true", "TRUE" or a missing row all give false.
            ShortenVolumeAfter1K = string.Equals(volumeSetting1K?.Data, bool.TrueString, StringComparison.Ordinal);
        }
        else
        {
            ShortenVolumeAfter1K = string.Equals(volumeSetting10K?.Data, bool.TrueString, StringComparison.Ordinal);
        }

        record = context.Find<DBSettingItem>(GetPropertyID(nameof(CancelOrdersInAltClose)));
        CancelOrdersInAltClose = record is not null && bool.TryParse(record.Data, out value) ? value : false;

        record = context.Find<DBSettingItem>(GetPropertyID(nameof(UseServerStopLoss)));
        UseServerStopLoss = record is not null && bool.TryParse(record.Data, out value) ? value : true;

        record = context.Find<DBSettingItem>(GetPropertyID(nameof(UseServerTakeProfit)));
        UseServerTakeProfit = record is not null && bool.TryParse(record.Data, out value) ? value : true;

        // One summary entry records the loaded AutoOrdersCancel value in place of the per-change
        // entries suppressed above.
        TradeApp.Core.ProgramCore.LogManager.Logging(AppNotification.TradingSettingsLoaded, [nameof(AutoOrdersCancel), AutoOrdersCancel]);
        _disableOrderLogging = false;
    }

    /// <summary>
    /// ORs all selected items together, normalizes the result and rewrites the list in place with
    /// at most Usdt followed by Percent. For example, [Percent, Usdt, Percent] returns Usdt|Percent
    /// and the list becomes [Usdt, Percent]. An empty list returns None and stays empty. The list
    /// must be writable because it is cleared and refilled.
    /// </summary>
    internal static SlTpPnLDisplayMode NormalizeSlTpPnlSelection(IList<SlTpPnLDisplayMode> selected, SlTpPnLDisplayMode? added = null)
    {
        SlTpPnLDisplayMode value = SlTpPnLDisplayMode.None;
        foreach (SlTpPnLDisplayMode item in selected)
            value |= item;

        value = NormalizeSelection(value);
        selected.Clear();
        if (value.HasFlag(SlTpPnLDisplayMode.Usdt))
            selected.Add(SlTpPnLDisplayMode.Usdt);

        if (value.HasFlag(SlTpPnLDisplayMode.Percent))
            selected.Add(SlTpPnLDisplayMode.Percent);

        return value;
    }

    /// <summary>
    /// Applies the same defaults LoadFromDB uses for missing rows, apart from ShortenVolumeAfter1K,
    /// which is left unchanged. Unlike during loading, a change to AutoOrdersCancel made here is
    /// logged.
    /// </summary>
    internal void InitializeDefault()
    {
        CalculateAveragePrice = CalculateAveragePriceType.Dynamic;
        PnlDisplay = PnlDisplayType.Total;
        SlTpPnlDisplay = SlTpPnLDisplayMode.Usdt;
        ConversionToLots = false;
        AutoOrdersCancel = true;
        CancelOrdersInAltClose = false;
        UseServerStopLoss = true;
        UseServerTakeProfit = true;
    }

    /// <summary>
    /// None passes through unchanged. Any other value is masked to Usdt|Percent, and if neither bit
    /// survives the result becomes Usdt. For example, Percent stays Percent, and a value holding
    /// only other bits becomes Usdt.
    /// </summary>
    private static SlTpPnLDisplayMode NormalizeSelection(SlTpPnLDisplayMode value)
    {
        if (value == SlTpPnLDisplayMode.None)
            return value;

        value &= SlTpPnLDisplayMode.Usdt | SlTpPnLDisplayMode.Percent;
        return value == SlTpPnLDisplayMode.None ? SlTpPnLDisplayMode.Usdt : value;
    }

    private void SetIfChanged<T>(ref T field, T value, string propertyName)
    {
        // EqualityComparer<T>.Default compares enums and bools by value, so assigning the current
        // value raises no event.
        if (EqualityComparer<T>.Default.Equals(field, value))
            return;

        field = value;
        OnPropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
