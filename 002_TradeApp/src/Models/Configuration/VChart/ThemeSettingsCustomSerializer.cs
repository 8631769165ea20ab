/*
 * Turns a chart ThemeSettings object into a flat JSON object of string values and reads it back,
 * for both UTF-8 (byte) and UTF-16 (char) SpanJson readers and writers. The public overloads
 * forward to one generic Serialize and one generic Deserialize, so both encodings share the same
 * layout. Serialize writes a version number, the title, the creation ticks and then every colour
 * as an uppercase hex string, in a fixed order. Deserialize reads the sections back purely by
 * position and uses the stored version to decide which sections exist. Any change to the write
 * order must be matched in the read order, with a new version gate.
 */
using Avalonia.Media;
using SkiaSharp;
using SpanJson;
using System;
using System.Globalization;
using TradeApp.Core;
using TradeApp.Core.Utils;
using TradeApp.Windows.ChartNew.Settings;
using TradeApp.Windows.ChartNew.Settings.Theme;

namespace TradeApp.Models.Configuration.VChart;

/// <summary>
/// Stateless apart from the Arguments slot, so the shared Default instance can be reused for every
/// theme.
/// </summary>
public sealed class ThemeSettingsCustomSerializer : ICustomJsonFormatter<ThemeSettings>
{
    /// <summary>
    /// Written as the first section of every theme. Deserialize compares it against 0.1, 0.2 and
    /// 0.3 to pick the layout, so adding or reordering a section means raising this value and
    /// adding a matching branch in Deserialize.
    /// </summary>
    internal const Double Version = 0.4;

    private Object _arguments;

    public Object Arguments
    {
        get => _arguments;
        set => _arguments = value;
    }

    public static readonly ThemeSettingsCustomSerializer Default = new ThemeSettingsCustomSerializer();


    /// <summary>
    /// Each interface overload just picks the generic type argument, so byte and char output are
    /// identical apart from their encoding.
    /// </summary>
    public void Serialize(ref JsonWriter<byte> writer, ThemeSettings value) => Serialize<byte>(ref writer, value);

    public ThemeSettings Deserialize(ref JsonReader<byte> reader) => Deserialize<byte>(ref reader);

    public void Serialize(ref JsonWriter<char> writer, ThemeSettings value) => Serialize<char>(ref writer, value);

    public ThemeSettings Deserialize(ref JsonReader<char> reader) => Deserialize<char>(ref reader);


    /// <summary>
    /// Writes the sections in the exact order that Deserialize consumes them. The JSON keys are
    /// written, but the reader never checks them.
    /// </summary>
    private static void Serialize<T>(ref JsonWriter<T> writer, ThemeSettings value) where T : struct
    {
        // A null theme becomes a JSON null. On reading, a null comes back as a fresh ThemeSettings
        // rather than null.
        if (value == null)
        {
            writer.WriteNull();
            return;
        }

        writer.WriteBeginObject();
        writer.WriteNewLine();

        // The version is formatted with the same culture that Deserialize uses to parse it, so a
        // decimal separator such as the one in 0.4 reads back correctly.
        writer.WriteSection(nameof(Version), Version.ToString(CultureInfoUtility.DefaultCultureInfo));
        writer.WriteSection(nameof(ThemeSettings.Title), value.Title);
        // CreationDate is stored as raw ticks in invariant culture. This keeps the full precision
        // and makes the value independent of culture and date formats.
        writer.WriteSection(nameof(ThemeSettings.CreationDate), value.CreationDate.Ticks.ToString(CultureInfo.InvariantCulture));
        // Every colour is written as its hex text in upper case. Deserialize turns each one back
        // into a colour with SKColor.TryParse.
        writer.WriteSection(nameof(ThemeSettings.Global.BackColor), value.Global.BackColor.ToHEX().ToUpperInvariant());
        // This key differs from the property name Global.ForeColor. Since reading is positional,
        // only the position matters when loading, not the key.
        writer.WriteSection("Fore01Color", value.Global.ForeColor.ToHEX().ToUpperInvariant());
        writer.WriteSection(nameof(ThemeSettings.Global.GridColor), value.Global.GridColor.ToHEX().ToUpperInvariant());
        writer.WriteSection(nameof(ThemeSettings.Global.RulerColor), value.Global.RulerColor.ToHEX().ToUpperInvariant());
        writer.WriteSection(nameof(ThemeSettings.Global.RulerTextColor), value.Global.RulerTextColor.ToHEX().ToUpperInvariant());
        writer.WriteSection(nameof(ThemeSettings.Global.ControlButtonActiveBackgroundColor), value.Global.ControlButtonActiveBackgroundColor.ToHEX().ToUpperInvariant());
        writer.WriteSection(nameof(ThemeSettings.Global.ControlButtonBackgroundColor), value.Global.ControlButtonBackgroundColor.ToHEX().ToUpperInvariant());
        writer.WriteSection(nameof(ThemeSettings.Global.HoveredControlButtonBackgroundColor), value.Global.HoveredControlButtonBackgroundColor.ToHEX().ToUpperInvariant());
        writer.WriteSection(nameof(ThemeSettings.Global.IconColor), value.Global.IconColor.ToHEX().ToUpperInvariant());
        writer.WriteSection(nameof(ThemeSettings.Global.IconActiveColor), value.Global.IconActiveColor.ToHEX().ToUpperInvariant());
        // Axis colours get an "Axis" prefix in their keys. Without it, BackColor and ForeColor
        // would share key names with the Global entries.
        writer.WriteSection("AxisScaleColor", value.Axis.ScaleColor.ToHEX().ToUpperInvariant());
        writer.WriteSection("AxisCrossColor", value.Axis.CrossColor.ToHEX().ToUpperInvariant());
        writer.WriteSection("AxisCrossTextColor", value.Axis.CrossTextColor.ToHEX().ToUpperInvariant());
        writer.WriteSection("AxisBackColor", value.Axis.BackColor.ToHEX().ToUpperInvariant());
        writer.WriteSection("AxisForeColor", value.Axis.ForeColor.ToHEX().ToUpperInvariant());
        writer.WriteSection(nameof(ThemeSettings.Candles.DownFill), value.Candles.DownFill.ToHEX().ToUpperInvariant());
        writer.WriteSection(nameof(ThemeSettings.Candles.DownBorder), value.Candles.DownBorder.ToHEX().ToUpperInvariant());
        writer.WriteSection(nameof(ThemeSettings.Candles.DownWick), value.Candles.DownWick.ToHEX().ToUpperInvariant());
        writer.WriteSection(nameof(ThemeSettings.Candles.UpFill), value.Candles.UpFill.ToHEX().ToUpperInvariant());
        writer.WriteSection(nameof(ThemeSettings.Candles.UpBorder), value.Candles.UpBorder.ToHEX().ToUpperInvariant());
        writer.WriteSection(nameof(ThemeSettings.Candles.UpWick), value.Candles.UpWick.ToHEX().ToUpperInvariant());
        writer.WriteSection(nameof(ThemeSettings.Bars.LongColor), value.Bars.LongColor.ToHEX().ToUpperInvariant());
        writer.WriteSection(nameof(ThemeSettings.Bars.ShortColor), value.Bars.ShortColor.ToHEX().ToUpperInvariant());
        writer.WriteSection("IndicatorsBackColor", value.Indicators.BackColor.ToHEX().ToUpperInvariant());
        writer.WriteSection(nameof(ThemeSettings.Trading.ShortLimitOrderColor), value.Trading.ShortLimitOrderColor.ToHEX().ToUpperInvariant());
        writer.WriteSection(nameof(ThemeSettings.Trading.LongLimitOrderColor), value.Trading.LongLimitOrderColor.ToHEX().ToUpperInvariant());
        writer.WriteSection(nameof(ThemeSettings.Trading.StopOrderColor), value.Trading.StopOrderColor.ToHEX().ToUpperInvariant());
        writer.WriteSection(nameof(ThemeSettings.Trading.SLOrderColor), value.Trading.SLOrderColor.ToHEX().ToUpperInvariant());
        writer.WriteSection(nameof(ThemeSettings.Trading.TPOrderColor), value.Trading.TPOrderColor.ToHEX().ToUpperInvariant());
        writer.WriteSection(nameof(ThemeSettings.Trading.ForeLimitColor), value.Trading.ForeLimitColor.ToHEX().ToUpperInvariant());
        writer.WriteSection(nameof(ThemeSettings.Trading.ForeStrategicColor), value.Trading.ForeStrategicColor.ToHEX().ToUpperInvariant());
        writer.WriteSection(nameof(ThemeSettings.Trading.BackPositionPositiveColor), value.Trading.BackPositionPositiveColor.ToHEX().ToUpperInvariant());
        writer.WriteSection(nameof(ThemeSettings.Trading.BackPositionNegativeColor), value.Trading.BackPositionNegativeColor.ToHEX().ToUpperInvariant());
        writer.WriteSection(nameof(ThemeSettings.Trading.ForePositionColor), value.Trading.ForePositionColor.ToHEX().ToUpperInvariant());
        writer.WriteSection(nameof(ThemeSettings.Trading.BackPnlPositiveColor), value.Trading.BackPnlPositiveColor.ToHEX().ToUpperInvariant());
        writer.WriteSection(nameof(ThemeSettings.Trading.BackPnlNegativeColor), value.Trading.BackPnlNegativeColor.ToHEX().ToUpperInvariant());
        // The key becomes "ForePositionColor2" and holds Trading.ForePositionColor2.
        writer.WriteSection(nameof(ThemeSettings.Trading.ForePositionColor) + "2", value.Trading.ForePositionColor2.ToHEX().ToUpperInvariant());
        // These two entries were added after version 0.1. Deserialize reads them only when the
        // stored version is above 0.1.
        writer.WriteSection(nameof(ThemeSettings.Global.BackMenuColor), value.Global.BackMenuColor.ToHEX().ToUpperInvariant());
        writer.WriteSection(nameof(ThemeSettings.Global.BorderColor), value.Global.BorderColor.ToHEX().ToUpperInvariant());
        // These four axis entries exist only from version 0.3 onward. For older files, Deserialize
        // fills them from candle colours instead.
        writer.WriteSection("AxisUpBackColor", value.Axis.UpBackColor.ToHEX().ToUpperInvariant());
        writer.WriteSection("AxisUpTextColor", value.Axis.UpTextColor.ToHEX().ToUpperInvariant());
        writer.WriteSection("AxisDownBackColor", value.Axis.DownBackColor.ToHEX().ToUpperInvariant());
        writer.WriteSection("AxisDownTextColor", value.Axis.DownTextColor.ToHEX().ToUpperInvariant());
        // Only this last entry passes the extra true argument. Any entry added after it must take
        // over that argument.
        writer.WriteSection(nameof(ThemeSettings.Global.SessionStartLineColor), value.Global.SessionStartLineColor.ToHEX().ToUpperInvariant(), true);

        writer.WriteEndObject();
    }

    /// <summary>
    /// Reads back the flat object produced by Serialize. The order of ReadSection calls must mirror
    /// the write order exactly, because skipping or adding one call shifts every later value into
    /// the wrong property.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private static ThemeSettings Deserialize<T>(ref JsonReader<T> reader) where T : struct
    {
        // A JSON null gives a default-constructed theme, so callers never get null from this
        // method.
        if (reader.ReadIsNull())
            return new ThemeSettings();

        // Anything other than null or an object start stops here with an exception, before any
        // section is consumed.
        reader.ReadBeginObjectOrThrow();

        // The version must be read first, because it decides how many sections follow and in what
        // order.
        var versionText = reader.ReadSection(true);
        // An unreadable version becomes 0, so the file is treated as the oldest layout. That means
        // the two extra axis sections are read and the menu, border and session colours are not.
        if (!Double.TryParse(versionText, NumberStyles.Any, CultureInfoUtility.DefaultCultureInfo, out var version))
            version = 0;

        // A missing or malformed creation date falls back to the current time instead of failing
        // the load.
        var result = new ThemeSettings
        {
            Title = reader.ReadSection(),
            CreationDate = Int64.TryParse(reader.ReadSection(), CultureInfo.InvariantCulture, out var date)
                ? new DateTime(date)
                : DateTime.Now
        };
        // Every colour that fails to parse falls back to white, so a damaged file still produces a
        // complete theme.
        result.Global.BackColor = SKColor.TryParse(reader.ReadSection(), out var color) ? color : SKColors.White;
        result.Global.ForeColor = SKColor.TryParse(reader.ReadSection(), out color) ? color : SKColors.White;
        // ForeBrush is not stored in the JSON. It is rebuilt here from the colour just read, so it
        // always matches ForeColor.
        result.Global.ForeBrush = new SolidColorBrush(result.Global.ForeColor.ToColor());
        result.Global.GridColor = SKColor.TryParse(reader.ReadSection(), out color) ? color : SKColors.White;
        result.Global.RulerColor = SKColor.TryParse(reader.ReadSection(), out color) ? color : SKColors.White;
        result.Global.RulerTextColor = SKColor.TryParse(reader.ReadSection(), out color) ? color : SKColors.White;
        result.Global.ControlButtonActiveBackgroundColor = SKColor.TryParse(reader.ReadSection(), out color) ? color : SKColors.White;
        result.Global.ControlButtonBackgroundColor = SKColor.TryParse(reader.ReadSection(), out color) ? color : SKColors.White;
        result.Global.HoveredControlButtonBackgroundColor = SKColor.TryParse(reader.ReadSection(), out color) ? color : SKColors.White;
        result.Global.IconColor = SKColor.TryParse(reader.ReadSection(), out color) ? color : SKColors.White;
        result.Global.IconActiveColor = SKColor.TryParse(reader.ReadSection(), out color) ? color : SKColors.White;
        result.Axis.ScaleColor = SKColor.TryParse(reader.ReadSection(), out color) ? color : SKColors.White;
        result.Axis.CrossColor = SKColor.TryParse(reader.ReadSection(), out color) ? color : SKColors.White;
        result.Axis.CrossTextColor = SKColor.TryParse(reader.ReadSection(), out color) ? color : SKColors.White;
        // Stays white unless the file is version 0.2 or older. Only those files hold a separate
        // axis fore colour, which is later reused for the up and down axis text.
        var foreAxisColor = SKColors.White;
        // In files of version 0.2 or older, one section sits before Axis.BackColor. For example,
        // with version 0.2 the order is scale, cross, cross text, this extra colour, then back and
        // fore.
        if (version <= 0.2)
        {
            foreAxisColor = SKColor.TryParse(reader.ReadSection(), out color) ? color : SKColors.White;
        }
        result.Axis.BackColor = SKColor.TryParse(reader.ReadSection(), out color) ? color : SKColors.White;
        result.Axis.ForeColor = SKColor.TryParse(reader.ReadSection(), out color) ? color : SKColors.White;
        // Old layouts also have one more section after Axis.ForeColor. It is read and discarded
        // only to keep the following candle colours aligned.
        if (version <= 0.2)
        {
            _ = reader.ReadSection();
        }
        result.Candles.DownFill = SKColor.TryParse(reader.ReadSection(), out color) ? color : SKColors.White;
        result.Candles.DownBorder = SKColor.TryParse(reader.ReadSection(), out color) ? color : SKColors.White;
        result.Candles.DownWick = SKColor.TryParse(reader.ReadSection(), out color) ? color : SKColors.White;
        result.Candles.UpFill = SKColor.TryParse(reader.ReadSection(), out color) ? color : SKColors.White;
        result.Candles.UpBorder = SKColor.TryParse(reader.ReadSection(), out color) ? color : SKColors.White;
        result.Candles.UpWick = SKColor.TryParse(reader.ReadSection(), out color) ? color : SKColors.White;
        result.Bars.LongColor = SKColor.TryParse(reader.ReadSection(), out color) ? color : SKColors.White;
        result.Bars.ShortColor = SKColor.TryParse(reader.ReadSection(), out color) ? color : SKColors.White;
        result.Indicators.BackColor = SKColor.TryParse(reader.ReadSection(), out color) ? color : SKColors.White;

        result.Trading.ShortLimitOrderColor = SKColor.TryParse(reader.ReadSection(), out color) ? color : SKColors.White;
        result.Trading.LongLimitOrderColor = SKColor.TryParse(reader.ReadSection(), out color) ? color : SKColors.White;
        result.Trading.StopOrderColor = SKColor.TryParse(reader.ReadSection(), out color) ? color : SKColors.White;
        result.Trading.SLOrderColor = SKColor.TryParse(reader.ReadSection(), out color) ? color : SKColors.White;
        result.Trading.TPOrderColor = SKColor.TryParse(reader.ReadSection(), out color) ? color : SKColors.White;
        result.Trading.ForeLimitColor = SKColor.TryParse(reader.ReadSection(), out color) ? color : SKColors.White;
        result.Trading.ForeStrategicColor = SKColor.TryParse(reader.ReadSection(), out color) ? color : SKColors.White;
        result.Trading.BackPositionPositiveColor = SKColor.TryParse(reader.ReadSection(), out color) ? color : SKColors.White;
        result.Trading.BackPositionNegativeColor = SKColor.TryParse(reader.ReadSection(), out color) ? color : SKColors.White;
        result.Trading.ForePositionColor = SKColor.TryParse(reader.ReadSection(), out color) ? color : SKColors.White;
        result.Trading.BackPnlPositiveColor = SKColor.TryParse(reader.ReadSection(), out color) ? color : SKColors.White;
        result.Trading.BackPnlNegativeColor = SKColor.TryParse(reader.ReadSection(), out color) ? color : SKColors.White;
        result.Trading.ForePositionColor2 = SKColor.TryParse(reader.ReadSection(), out color) ? color : SKColors.White;

        // Files of version 0.1 or older stop after ForePositionColor2. Reading further would run
        // past their last section.
        if (version > 0.1)
        {
            result.Global.BackMenuColor = SKColor.TryParse(reader.ReadSection(), out color) ? color : SKColors.White;
            result.Global.BorderColor = SKColor.TryParse(reader.ReadSection(), out color) ? color : SKColors.White;
        }

        // From version 0.3 the four axis up and down colours are stored. If a value fails to
        // parse, it falls back to the candle fill or to foreAxisColor, which is white at this
        // point because that section is only read for version 0.2 or older.
        if (version > 0.2)
        {
            result.Axis.UpBackColor = SKColor.TryParse(reader.ReadSection(), out color) ? color : result.Candles.UpFill;
            result.Axis.UpTextColor = SKColor.TryParse(reader.ReadSection(), out color) ? color : foreAxisColor;
            result.Axis.DownBackColor = SKColor.TryParse(reader.ReadSection(), out color) ? color : result.Candles.DownFill;
            result.Axis.DownTextColor = SKColor.TryParse(reader.ReadSection(), out color) ? color : foreAxisColor;
        }
        else
        {
            // for compatibility
            result.Axis.UpBackColor = result.Candles.UpFill;
            // For old files the axis text uses the separate fore colour read above. For example, a
            // version 0.2 file whose extra section held black gets black up and down text.
            result.Axis.UpTextColor = foreAxisColor;
            result.Axis.DownBackColor = result.Candles.DownFill;
            result.Axis.DownTextColor = foreAxisColor;
        }

        // The session start line colour exists only from version 0.4. Older files leave the
        // property as the new ThemeSettings set it.
        if (version > 0.3)
        {
            // Here the fallback is the global default session line colour rather than white.
            result.Global.SessionStartLineColor = SKColor.TryParse(reader.ReadSection(), out color) ? color : GlobalSettings.DefaultSessionStartLineColor;
        }
        return result;
    }
}
