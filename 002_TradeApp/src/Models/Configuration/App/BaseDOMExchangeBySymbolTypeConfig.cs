/*
 * Holds DOM settings kept per exchange and symbol type. The constructor fixes the exchange, the
 * symbol type and the lots flag, which MessagePack stores under keys 0 to 2. Subclasses supply the
 * nine effective volume thresholds, the property ID and the database load and save that
 * IDBSettings requires.
 */
using MessagePack;
using Microsoft.EntityFrameworkCore;
using TradeApp.Core.Interfaces;
using Braroro.Enums;

namespace TradeApp.Models.Configuration.App;

[MessagePackObject]
internal abstract class BaseDOMExchangeBySymbolTypeConfig : IDBSettings
{
    /// <summary>
    /// With private setters, the constructor is the only place in this class that assigns these
    /// three values.
    /// </summary>
    [Key(0)]
    internal bool ValuesInLots { get; private set; }

    [Key(1)]
    protected SymbolType SymbolType { get; private set; }

    [Key(2)]
    protected ExchangeType ExchangeType { get; private set; }


    internal abstract decimal EffectiveFullScaleVolume { get; set; }
    internal abstract decimal EffectiveBigVolume1 { get; set; }
    internal abstract decimal EffectiveBigVolume2 { get; set; }
    internal abstract decimal EffectiveMinVolumeToHideDeals { get; set; }
    internal abstract decimal EffectiveMinVolumeToHideVolumes { get; set; }
    internal abstract decimal EffectiveMinVolumeToRemoveDeals { get; set; }
    internal abstract decimal EffectiveFullScaleVolumeByVolume { get; set; }
    internal abstract decimal EffectiveFullScaleVolumeByDelta { get; set; }
    internal abstract decimal EffectiveFullScaleVolumeByBidAsk { get; set; }

    protected BaseDOMExchangeBySymbolTypeConfig(
        ExchangeType exchangeType,
        SymbolType symbolType,
        bool valuesInLots)
    {
        ExchangeType = exchangeType;
        SymbolType = symbolType;
        ValuesInLots = valuesInLots;
    }

    /// <summary>
    /// Subclasses turn any number of keys into one ID string; this class sets no rule on their
    /// count or types.
    /// </summary>
    public abstract string GetPropertyID(params object[] keys);

    public abstract void LoadFromDB(DbContext context);
    public abstract void SaveToDB(DbContext context);
}
