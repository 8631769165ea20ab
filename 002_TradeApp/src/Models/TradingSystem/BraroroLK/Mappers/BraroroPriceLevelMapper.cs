/*
 * Converts a cloud level config into a PriceLevel for the given symbol. It returns null for the
 * balloon, lock icon and vertical line drawing types and for levels without trigger prices. Only
 * the first trigger price is used as the level price and, for HORRAY levels, as the expiry source.
 */
using System;
using Braroro.Enums;
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.Models.TradingSystem.PriceLevels;
using TradeApp.Models.TradingSystem.BraroroLK.CloudConfig;

namespace TradeApp.Models.TradingSystem.BraroroLK.Mappers;
internal static class BraroroPriceLevelMapper
{
    public static PriceLevel? ToPriceLevel(Symbol symbol, BraroroPriceLevelConfig braroroLevel)
    {
        if (braroroLevel.DrawingType is BraroroDrawingType.BALLOON or BraroroDrawingType.LOCK_ICON or
                BraroroDrawingType.VERTICAL_LINE || braroroLevel.TriggerPrices == null ||
            braroroLevel.TriggerPrices.Length == 0)
        {
            return null;
        }

        // Uses the millisecond Unix timestamp when it is positive, and LevelDate otherwise.
        DateTime created = braroroLevel.Timestamp > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(braroroLevel.Timestamp).UtcDateTime : braroroLevel.LevelDate;

        long timePoint = 0;

        // Only HORRAY levels get an expiry time point; all other levels keep zero.
        if (braroroLevel.DrawingType == BraroroDrawingType.HORRAY)
        {
            // Uses the first trigger's date when it is after the Unix epoch, and the creation time
            // otherwise.
            DateTime expiresAt = braroroLevel.TriggerPrices[0].Date > DateTime.UnixEpoch ? braroroLevel.TriggerPrices[0].Date : created;

            // Local times are converted to UTC, while Unspecified kinds are relabelled as UTC
            // without shifting.
            DateTime utc = expiresAt.Kind is DateTimeKind.Local ? expiresAt.ToUniversalTime() : DateTime.SpecifyKind(expiresAt, DateTimeKind.Utc);

            // Clamped to at least 1, so a HORRAY level never has a zero time point. An expiry
            // exactly at the epoch gives 0 ms and becomes 1.
            timePoint = Math.Max(1, new DateTimeOffset(utc).ToUnixTimeMilliseconds());
        }
        
        return new PriceLevel(braroroLevel.Id, symbol.Name, symbol.Exchange, symbol.Type, BraroroEnumConverters.ConvertPriceLevelType(braroroLevel.LevelType),
            created, braroroLevel.TriggerPrices[0].Price, braroroLevel.Color, braroroLevel.Width, braroroLevel.Repeatable, braroroLevel.Triggered,
            symbol.TickSizeCount, BraroroEnumConverters.ConvertDashStyle(braroroLevel.LineType))
        {
            Source = braroroLevel.DrawingType == BraroroDrawingType.HORRAY ? PriceLevelSourceType.HorrayScreener : PriceLevelSourceType.User,
            TimePoint = timePoint,
            HasCloudDrawingType = braroroLevel.DrawingType.HasValue,
            SourceId = braroroLevel.Id
        };
    }
}
