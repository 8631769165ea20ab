/*
 * Models a chart drawing that also serves as a price level, keeping a decimal price and a
 * tick-scaled long price in step so either can be set. Constructors either start blank, build a
 * horizontal line whose JSON is serialized from its properties, take a ready tool name and JSON,
 * or restore a saved drawing with its ID and derive the properties dictionary from color, width
 * and dash style. Setters raise change notifications only when the value differs, and a thickness
 * change also becomes the shared default for later blank drawings. Similar compares two drawings
 * field by field, then by point prices, then by their JSON properties.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Avalonia.Media;
using TradeApp.Core;
using TradeApp.Core.Enums;
using TradeApp.Core.Interfaces;
using TradeApp.Models.Notification;
using SpanJson;
using static TradeApp.Core.ProgramCore;
using TradeApp.Core.Utils;
using TradeApp.Models.TradingSystem.PriceLevels;
using TradeApp.Models.TradingSystem;
using TradeApp.ViewModels;
using Braroro.Enums;
using DashStyle = TradeApp.Core.Enums.DashStyle;

namespace TradeApp.Windows.Chart.Drawings;

/// <summary>
/// Type, Source and IsRepeatable are fixed by the class: their getters ignore any assigned value.
/// </summary>
internal class DrawingObject : ViewModelBase, IPriceLevel
{
    /// <summary>
    /// Backing value for Price; the Price and PriceLong setters each update this field and
    /// PriceLongInternal together.
    /// </summary>
    private decimal PriceInternal;
    private long PriceLongInternal;
    private Color ColorInternal;
    private DashStyle DashStyleInternal;
    private bool IsActivatedInternal;

    /// <summary>
    /// Blank drawing with no ID generated; its thickness comes from
    /// PriceLevelsStorage.DefaultThick, which the Thick setter overwrites, so it follows the last
    /// thickness any drawing was set to.
    /// </summary>
    public DrawingObject(byte tickSize)
    {
        SymbolName = string.Empty;
        Properties = new Dictionary<string, object>(StringComparer.Ordinal);
        PropertiesJSON = string.Empty;
        ToolName = string.Empty;
        Points = [];

        ThickInternal = PriceLevelsStorage.DefaultThick;
        TickSize = tickSize;
    }

    /// <summary>
    /// The horizontal line that shows a price level on the chart (as Symbol mirrors its levels),
    /// its JSON properties written from the given ones.
    /// </summary>
    public DrawingObject(decimal price, Color color, int thick, byte tickSize, DashStyle dashStyle,
        List<DrawingPoint> points, Dictionary<string, object> properties)
        : this(price, color, thick, tickSize, dashStyle, points, properties, "horizontal_line",
            JsonSerializer.Generic.Utf16.Serialize(properties))
    {
    }

    /// <summary>
    /// Keeps the given points list and properties dictionary as they are rather than copying them,
    /// and stores propertiesJson as given without relating it to the dictionary. A new random ID is
    /// generated.
    /// </summary>
    public DrawingObject(
        decimal price,
        Color color,
        int thick,
        byte tickSize,
        DashStyle dashStyle,
        List<DrawingPoint> points,
        Dictionary<string, object> properties,
        string toolName,
        string propertiesJson)
    {
        // Each reference property gets a non-null default first, even though several are
        // overwritten below.
        SymbolName = string.Empty;
        Properties = new Dictionary<string, object>(StringComparer.Ordinal);
        PropertiesJSON = string.Empty;
        ToolName = string.Empty;
        Points = [];

        ID = Guid.NewGuid();
        TickSize = tickSize;
        // Going through the Price property instead of the field also fills PriceLongInternal,
        // which is why TickSize must be assigned on the line before.
        Price = price;
        ColorInternal = color;
        ThickInternal = thick;
        DashStyleInternal = dashStyle;

        ToolName = toolName;
        Points = points;
        Properties = properties;
        PropertiesJSON = propertiesJson;
    }

    /// <summary>
    /// Restores a drawing with a known ID. The parameter order puts propertiesJson before toolName,
    /// the reverse of the constructor above.
    /// </summary>
    public DrawingObject(
        Guid id,
        decimal price,
        Color color,
        int thick,
        byte tickSize,
        DashStyle dashStyle,
        List<DrawingPoint> points,
        string propertiesJson,
        string toolName)
    {
        SymbolName = string.Empty;
        Properties = new Dictionary<string, object>(StringComparer.Ordinal);
        PropertiesJSON = string.Empty;
        ToolName = string.Empty;
        Points = [];

        ID = id;
        TickSize = tickSize;
        Price = price;
        ColorInternal = color;
        ThickInternal = thick;
        DashStyleInternal = dashStyle;

        ToolName = toolName;
        Points = points;
        // Properties are rebuilt from color, width and dash style instead of being parsed from
        // propertiesJson; for example DashStyle.Dash gives linestyle 2, Solid gives 0 and any
        // other style gives 1.
        Properties = new Dictionary<string, object>(StringComparer.Ordinal)
        {
            { "linecolor", ColorInternal.ToWebHEX() },
            { "linewidth", ThickInternal },
            {
                "linestyle",
                DashStyleInternal == DashStyle.Solid
                    ? 0
                    : DashStyleInternal == DashStyle.Dash
                        ? 2
                        : 1
            }
        };
        PropertiesJSON = propertiesJson;
    }

    public string SymbolName { get; set; }
    public ExchangeType ExchangeType { get; set; }
    public SymbolType SymbolType { get; set; }

    [NotMapped]
    public Dictionary<string, object> Properties { get; set; }

    public string PropertiesJSON { get; set; }

    public string ToolName { get; init; }

    public bool IsLevel
    {
        // Only these two tool names count as levels; Similar skips the point and JSON checks for
        // them.
        get { return ToolName is "horizontal_line" or "horizontal_ray"; }
    }

    [NotMapped]
    public List<DrawingPoint> Points { get; set; }

    /// <summary>
    /// Derived from ToolName alone: "signal_level" maps to Signal, anything else to Simple.
    /// </summary>
    public PriceLevelType Type
    {
        get
        {
            return string.Equals(ToolName, "signal_level", StringComparison.Ordinal) ? PriceLevelType.Signal : PriceLevelType.Simple;
        }
        set
        {
        }
    }

    public DateTime Timestamp { get; set; }

    public PriceLevelSourceType Source
    {
        get
        {
            return PriceLevelSourceType.Chart;
        }
        set
        {
        }
    }

    /// <summary>
    /// Changing either price form recomputes the other from TickSize and raises notifications for
    /// both, so bindings to Price and PriceLong stay consistent. Setting an equal value returns
    /// early with no notification.
    /// </summary>
    public decimal Price
    {
        get
        {
            return PriceInternal;
        }
        set
        {
            if (PriceInternal == value)
            {
                return;
            }

            PriceInternal = value;
            PriceLongInternal = Symbol.GetLong(value, TickSize);

            RaisePropertyChanged(nameof(Price));
            RaisePropertyChanged(nameof(PriceLong));
        }
    }

    [NotMapped]
    public long PriceLong
    {
        get
        {
            return PriceLongInternal;
        }
        set
        {
            if (PriceLongInternal == value)
            {
                return;
            }

            PriceLongInternal = value;
            PriceInternal = Symbol.GetReal(value, TickSize);

            RaisePropertyChanged(nameof(PriceLong));
            RaisePropertyChanged(nameof(Price));
        }
    }

    public Color Color
    {
        get
        {
            return ColorInternal;
        }
        set
        {
            if (ColorInternal == value)
            {
                return;
            }

            ColorInternal = value;

            RaisePropertyChanged(nameof(Color));
        }
    }

    public Color VisibleColor { get; }

    /// <summary>
    /// A new value is also written to PriceLevelsStorage.DefaultThick, shared state that later
    /// blank DrawingObject instances read in their constructor.
    /// </summary>
    public virtual int Thick
    {
        get
        {
            return ThickInternal;
        }
        set
        {
            if (ThickInternal == value)
            {
                return;
            }

            var newThick = value;
            PriceLevelsStorage.DefaultThick = newThick;
            ThickInternal = newThick;

            RaisePropertyChanged(nameof(Thick));
        }
    }

    public KlineIntervalType TimeFrame { get; set; }
    public long TimePoint { get; set; }

    public bool IsRepeatable
    {
        get
        {
            return false;
        }
        set
        {
        }
    }

    public DashStyle DashStyle
    {
        get
        {
            return DashStyleInternal;
        }
        set
        {
            if (value == DashStyleInternal)
            {
                return;
            }

            DashStyleInternal = value;
            RaisePropertyChanged(nameof(DashStyle));
        }
    }

    public bool IsActivated
    {
        get { return IsActivatedInternal; }
        set
        {
            if (IsActivatedInternal == value)
            {
                return;
            }

            IsActivatedInternal = value;

            RaisePropertyChanged(nameof(IsActivated));
        }
    }

    /// <summary>
    /// Assigned only in the constructors; both price conversions depend on it.
    /// </summary>
    public byte TickSize { get; private set; }
    public Guid ID { get; set; }

    /// <summary>
    /// Writing this directly, as the constructors do, bypasses the shared default update in the
    /// Thick setter.
    /// </summary>
    [NotMapped]
    protected int ThickInternal { get; set; }

    /// <summary>
    /// ID, symbol, timestamp and point times play no part in the comparison.
    /// </summary>
    public bool Similar(DrawingObject drawing)
    {
        // Signal levels that differ in activation state never match, whatever else agrees.
        if (Type == PriceLevelType.Signal && drawing.IsActivated != IsActivated)
        {
            return false;
        }

        var homegeniousness = IsLevel == drawing.IsLevel
                              && PriceLong == drawing.PriceLong
                              && Color.Equals(drawing.Color)
                              && DashStyle == drawing.DashStyle
                              && Thick == drawing.Thick
                              && Points.Count == drawing.Points.Count;

        // Levels, and drawings already unequal, are decided by the fields alone; since IsLevel
        // must match for homegeniousness to hold, checking only the argument's flag is enough.
        if (drawing.IsLevel || !homegeniousness)
        {
            return homegeniousness;
        }

        // Point counts are equal here, so indexing both lists stays in range; only prices are
        // compared.
        for (var i = 0; i < Points.Count; i++)
        {
            if (Points[i].Price != drawing.Points[i].Price)
            {
                return false;
            }
        }

        // A blank JSON on either side counts as a match, as do identical strings.
        if (string.IsNullOrWhiteSpace(PropertiesJSON) ||
            string.IsNullOrWhiteSpace(drawing.PropertiesJSON) ||
            PropertiesJSON.Equals(drawing.PropertiesJSON, StringComparison.Ordinal))
        {
            return true;
        }

        try
        {
            // Each Replace halves runs of doubled backslashes, so applying it twice turns four
            // backslashes into one before parsing.
            var thisDict = JsonSerializer.Generic.Utf16.Deserialize<Dictionary<string, object>>(
                PropertiesJSON.Replace("\\\\", "\\", StringComparison.Ordinal)
                    .Replace("\\\\", "\\", StringComparison.Ordinal));

            var drawingDict = JsonSerializer.Generic.Utf16.Deserialize<Dictionary<string, object>>(
                drawing.PropertiesJSON.Replace("\\\\", "\\", StringComparison.Ordinal)
                    .Replace("\\\\", "\\", StringComparison.Ordinal));

            // Only this drawing's keys are walked: a key found only in the other drawing is never
            // checked, and a blank value on either side acts as a wildcard. Values are compared as
            // text, ignoring case.
            foreach (var thisProp in thisDict)
            {
                var thisValue = thisProp.Value?.ToString();

                if (string.IsNullOrWhiteSpace(thisValue))
                {
                    continue;
                }

                if (!drawingDict.TryGetValue(thisProp.Key, out var drawingValueObj))
                {
                    return false;
                }

                var drawingValue = drawingValueObj?.ToString();

                if (string.IsNullOrWhiteSpace(drawingValue))
                {
                    continue;
                }

                if (!thisValue.Equals(drawingValue, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }
        }
        catch (Exception ex)
        {
            // A parse failure is logged and falls through to return true, so unreadable JSON never
            // makes two drawings differ.
            LogManager.Logging(AppNotification.DrawingObjectJsonException, ex);
        }

        return true;
    }
}
