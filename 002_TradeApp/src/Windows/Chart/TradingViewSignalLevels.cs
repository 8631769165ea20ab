/*
 * Connects a symbol's stored price levels with its TradingView chart drawings. Lookups try
 * symbol.PriceLevels by GUID first, keeping only Simple, Signal and ServerAlert levels. Failing
 * that, they fall back to the symbol's drawings: either a non-chart Simple level at the same
 * price, or a level built from the drawing's stored JSON properties. Type changes use the same
 * lookup chain, and when only a drawing exists they migrate it into a stored level, remove the
 * drawing, then change the type. ToProperties and FromDrawing convert in opposite directions,
 * sharing the line-style codes and the milliseconds-to-seconds time scaling for rays.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia.Media;
using TradeApp.Core.Enums;
using TradeApp.Core.Utils;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.PriceLevels;
using TradeApp.TradingSystem;
using DashStyle = TradeApp.Core.Enums.DashStyle;
using TradeApp.Windows.Chart.Drawings;
using Braroro.Enums;
using static TradeApp.Core.ProgramCore;

namespace TradeApp.Windows.Chart;

internal static class TradingViewSignalLevels
{
    /// <summary>
    /// ServerAlert is the push-enabled form of a signal, as ChangePushAsync shows by switching
    /// between the two.
    /// </summary>
    internal static bool IsSignal(PriceLevel? level)
        => level?.Type is PriceLevelType.Signal or PriceLevelType.ServerAlert;

    internal static bool IsChartLevel(PriceLevel? level)
        => level?.Type is PriceLevelType.Simple or PriceLevelType.Signal or PriceLevelType.ServerAlert;

    /// <summary>
    /// A globalId that is not a GUID yields null, so callers such as GetSignal go on to look the id
    /// up among drawings.
    /// </summary>
    internal static PriceLevel? Find(Symbol symbol, string globalId)
        => Guid.TryParse(globalId, out var id) ? Find(symbol, id) : null;

    internal static PriceLevel? Find(Symbol symbol, Guid id)
    {
        // A missing id and a level of any non-chart type both end up as null, because IsChartLevel
        // accepts a null level.
        var level = symbol.PriceLevels[id];
        return IsChartLevel(level) ? level : null;
    }

    /// <summary>
    /// True only for a level-line drawing that duplicates a chart-sourced Simple level exactly,
    /// matching on integer price, colour, thickness and dash style.
    /// </summary>
    internal static bool IsLegacyChartProjection(Symbol symbol, DrawingObject drawing)
    {
        if (!drawing.IsLevel)
        {
            return false;
        }

        foreach (var level in symbol.PriceLevels)
        {
            if (level.Source == PriceLevelSourceType.Chart &&
                level.Type == PriceLevelType.Simple &&
                level.PriceLong == drawing.PriceLong &&
                level.Color == drawing.Color &&
                level.Thick == drawing.Thick &&
                level.DashStyle == drawing.DashStyle)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Runs only when level translation is enabled in config. It matches on price alone against
    /// Simple levels whose source is not Chart, and the first match in enumeration order wins.
    /// </summary>
    internal static PriceLevel? FindTranslatedLevel(Symbol symbol, DrawingObject drawing)
    {
        if (!ConfigManager.Chart.LevelTranslation || !drawing.IsLevel)
        {
            return null;
        }

        foreach (var level in symbol.PriceLevels)
        {
            if (level.Source != PriceLevelSourceType.Chart &&
                level.Type == PriceLevelType.Simple &&
                level.PriceLong == drawing.PriceLong)
            {
                return level;
            }
        }

        return null;
    }

    internal static async Task<PriceLevel> CreateAsync(
        Symbol symbol,
        decimal price,
        Color? color = null,
        int? thick = null,
        DashStyle? dashStyle = null)
    {
        // Gets a fresh id, the Signal type and the current UTC time, with missing styling taken
        // from the storage defaults. Source Chart marks it as chart-created, the flag that
        // IsLegacyChartProjection and FindTranslatedLevel check.
        var level = new PriceLevel(
            GuidUtility.GenerateNotCryptoQualityGuid(),
            symbol.Name,
            symbol.Exchange,
            symbol.Type,
            PriceLevelType.Signal,
            DateTime.UtcNow,
            price,
            color ?? PriceLevelsStorage.DefaultSignalColor,
            thick ?? PriceLevelsStorage.DefaultThick,
            false,
            false,
            symbol.TickSizeCount,
            dashStyle ?? PriceLevelsStorage.DefaultSignalDashStyle)
        {
            Source = PriceLevelSourceType.Chart
        };

        // ConfigureAwait(true) resumes the caller on the captured synchronization context.
        await symbol.PriceLevels.AddNewLevelAsync(level).ConfigureAwait(true);
        return level;
    }

    internal static PriceLevel? GetSignal(Symbol symbol, string globalId)
    {
        // A stored level wins over a drawing with the same id.
        var level = Find(symbol, globalId);
        if (level is not null)
        {
            return level;
        }

        var drawing = symbol.Drawings.GetDrawing(globalId);
        if (drawing is null)
        {
            return null;
        }

        // The level from FromDrawing is only built, never added to storage. A drawing that is
        // neither a level line nor a Signal gives null.
        return FindTranslatedLevel(symbol, drawing) ?? (drawing.IsLevel || drawing.Type is PriceLevelType.Signal ? FromDrawing(symbol, drawing) : null);
    }

    internal static async Task<bool> ChangePushAsync(
        Symbol symbol,
        string globalId,
        bool enabled,
        Action<int>? onLimitReached)
        => await ChangeTypeAsync(
            symbol,
            globalId,
            enabled ? PriceLevelType.ServerAlert : PriceLevelType.Signal,
            onLimitReached).ConfigureAwait(true);

    internal static async Task<bool> ChangeTypeAsync(
        Symbol symbol,
        string globalId,
        PriceLevelType type,
        Action<int>? onLimitReached = null)
    {
        // Rejects target types outside the three chart types. It also rejects ServerAlert while
        // level push is disabled in the general config, since && binds tighter than ||.
        if (type is not PriceLevelType.Simple and not PriceLevelType.Signal and not PriceLevelType.ServerAlert ||
            type == PriceLevelType.ServerAlert && !ConfigManager.General.IsLevelPushEnabled)
        {
            return false;
        }

        var level = Find(symbol, globalId);
        if (level is not null)
        {
            return await symbol.PriceLevels.ChangeTypeAsync(level, type, onLimitReached).ConfigureAwait(true);
        }

        var drawing = symbol.Drawings.GetDrawing(globalId);
        // The drawing must exist, must be either a level line or Signal-typed, and must have a
        // positive price.
        if (drawing is null || !drawing.IsLevel && drawing.Type != PriceLevelType.Signal || drawing.Price <= 0m)
        {
            return false;
        }

        var translated = FindTranslatedLevel(symbol, drawing);
        if (translated is not null)
        {
            return await symbol.PriceLevels.ChangeTypeAsync(translated, type, onLimitReached).ConfigureAwait(true);
        }

        // If the drawing already has the requested type, there is nothing to migrate, so it
        // reports success.
        if (drawing.Type == type)
        {
            return true;
        }

        // The migrated level keeps the drawing's ID, so the same globalId resolves to it
        // afterwards.
        var migrated = FromDrawing(symbol, drawing);
        TradingCore.BraroroLK.CloudConfig.ApplyLocalLevelChange(() => symbol.PriceLevels.Add(migrated, false, true));
        // Add may not have stored this exact instance, for example when another level already sits
        // under that id. In that case it fails and leaves the drawing in place.
        if (!ReferenceEquals(symbol.PriceLevels[migrated.ID], migrated))
        {
            return false;
        }

        // The drawing is removed only after the level is confirmed stored, so the line is never
        // lost in between.
        symbol.Drawings.Remove(drawing, symbol);
        return await symbol.PriceLevels.ChangeTypeAsync(migrated, type, onLimitReached).ConfigureAwait(true);
    }

    internal static TVProperties ToProperties(PriceLevel level)
    {
        // Only ServerAlert levels show a label, carrying the phone glyph; other levels get no
        // label and empty text.
        var alert = level.Type == PriceLevelType.ServerAlert;
        // linestyle maps Solid to 0, Dash to 2 and every other style to 1, which FromDrawing reads
        // back as Dot.
        var properties = new Dictionary<string, object>(StringComparer.Ordinal)
        {
            ["globalID"] = level.ID.ToString(),
            ["linecolor"] = level.VisibleColor.ToWebHEX(),
            ["linewidth"] = level.Thick,
            ["linestyle"] = level.DashStyle == DashStyle.Solid ? 0 : level.DashStyle == DashStyle.Dash ? 2 : 1,
            ["showPrice"] = false,
            ["showLabel"] = alert,
            ["text"] = alert ? "📱" : string.Empty,
            ["horzLabelsAlign"] = "right"
        };
        // A set TimePoint makes a horizontal ray; otherwise Simple levels become horizontal_line
        // and the rest signal_level. TimePoint is in milliseconds and the point time in seconds,
        // so 5000 becomes 5. Lines without a TimePoint are anchored at the current UTC second.
        return new TVProperties
        {
            ToolName = level.TimePoint > 0 ? "horizontal_ray" : level.Type == PriceLevelType.Simple ? "horizontal_line" : "signal_level",
            GlobalID = level.ID.ToString(),
            Properties = properties,
            JSON = SpanJson.JsonSerializer.Generic.Utf16.Serialize(properties),
            Points = [new DrawingPoint(level.Price, level.TimePoint > 0 ? level.TimePoint / 1000 : DateTimeOffset.UtcNow.ToUnixTimeSeconds())]
        };
    }

    internal static PriceLevel FromDrawing(Symbol symbol, DrawingObject drawing)
    {
        // Malformed JSON is logged and leaves properties null, so every value then comes from the
        // drawing's own fields.
        ChartDrawingProperties? properties = null;
        if (!string.IsNullOrEmpty(drawing.PropertiesJSON))
        {
            try
            {
                properties = SpanJson.JsonSerializer.Generic.Utf16.Deserialize<ChartDrawingProperties?>(drawing.PropertiesJSON);
            }
            catch (Exception ex) when (ex is SpanJson.JsonParserException or FormatException or ArgumentException)
            {
                LogManager.Logging(AppNotification.ChartBrowserError, ex);
            }
        }

        // A fully transparent drawing colour (alpha 0) falls back to the default signal colour. A
        // parseable linecolor property overrides either choice, and an unparseable one is logged
        // and ignored.
        var color = drawing.Color.A == 0 ? PriceLevelsStorage.DefaultSignalColor : drawing.Color;
        if (properties?.Color is { } colorValue)
        {
            if (Color.TryParse(colorValue, out var parsed))
            {
                color = parsed;
            }
            else
            {
                LogManager.Logging(AppNotification.ChartBrowserError, new FormatException("Invalid TradingView level color."));
            }
        }

        // A missing or unknown linestyle code keeps the drawing's own dash style.
        var dashStyle = properties?.LineStyle switch
        {
            0 => DashStyle.Solid,
            1 => DashStyle.Dot,
            2 => DashStyle.Dash,
            _ => drawing.DashStyle
        };
        // Keeps the drawing's ID and type, and a linewidth property overrides its thickness. For a
        // ray, the first point's time in seconds is scaled to milliseconds, so 5 becomes 5000; any
        // other tool gets TimePoint 0.
        return new PriceLevel(
            drawing.ID,
            symbol.Name,
            symbol.Exchange,
            symbol.Type,
            drawing.Type,
            drawing.Timestamp.ToUniversalTime(),
            drawing.Price,
            color,
            properties?.Width ?? drawing.Thick,
            false,
            drawing.IsActivated,
            symbol.TickSizeCount,
            dashStyle)
        {
            Source = PriceLevelSourceType.Chart,
            TimePoint = string.Equals(drawing.ToolName, "horizontal_ray", StringComparison.Ordinal) &&
                drawing.Points.Count > 0 ? drawing.Points[0].Time * 1000 : 0
        };
    }

    /// <summary>
    /// The nullable members let a missing JSON key fall back to the drawing's value instead of
    /// defaulting to zero.
    /// </summary>
    private readonly struct ChartDrawingProperties
    {
        [System.Runtime.Serialization.DataMember(Name = "linecolor")] public string? Color { get; init; }
        [System.Runtime.Serialization.DataMember(Name = "linewidth")] public int? Width { get; init; }
        [System.Runtime.Serialization.DataMember(Name = "linestyle")] public int? LineStyle { get; init; }
    }
}
