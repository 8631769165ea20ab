/*
 * Converts chart indicator settings to and from a flat JSON object on the char-based SpanJson
 * path, choosing the concrete settings class by its short type name. Serialize writes a "Type" and
 * a "Version" section, then a fixed sequence of property sections for each supported class.
 * Deserialize reads those sections back strictly by position, so the write order in each Serialize
 * branch must match the read order in the matching Deserialize branch. Values that fail to parse
 * fall back to defaults rather than failing the read.
 */
using System;
using System.Globalization;
using System.Linq;
using SpanJson;
using TradeApp.Core.Utils;
using TradeApp.Models.Configuration.App;
using Braroro.Enums;
using Braroro.Utils;
using SkiaSharp;

namespace TradeApp.Models.Configuration.VChart;

internal sealed class IndicatorSettingsCustomSerializer : ICustomJsonFormatter<IIndicatorSettings>
{
    public static readonly IndicatorSettingsCustomSerializer Default = new();

    /// <summary>
    /// Written as the second section of every object, formatted with the app's default culture.
    /// </summary>
    internal const double Version = 0.1;

    public object? Arguments { get; set; }

    #region IJsonFormatter<byte>

    public void Serialize(ref JsonWriter<byte> writer, IIndicatorSettings? value)
    {
    }

    public IIndicatorSettings Deserialize(ref JsonReader<byte> reader) => null!;

    #endregion

    #region IJsonFormatter<char>

    public void Serialize(ref JsonWriter<char> writer, IIndicatorSettings? value)
    {
        // A null value becomes a JSON null, which Deserialize turns back into null through
        // ReadIsNull.
        if (value is null)
        {
            writer.WriteNull();
            return;
        }

        writer.WriteBeginObject();
        writer.WriteNewLine();

        // The discriminator is the class name without its namespace. Renaming one of these classes
        // stops previously saved objects from matching in Deserialize, which compares names
        // ordinally.
        var typeName = value.GetType().Name;
        writer.WriteSection("Type", typeName);
        // The version is formatted and parsed with the same CultureInfoUtility culture, so its
        // decimal separator round-trips.
        writer.WriteSection("Version", Version.ToString(CultureInfoUtility.DefaultCultureInfo));

        if (string.Equals(typeName, nameof(LazyScalpSettings), StringComparison.Ordinal))
        {
            var q = (LazyScalpSettings)value;
            // Booleans are written as "True" or "False" by bool.ToString, which bool.TryParse
            // reads back.
            writer.WriteSection(nameof(q.ShowTitles), q.ShowTitles.ToString());
            writer.WriteSection(nameof(q.ShowDailyVolume), q.ShowDailyVolume.ToString());
            writer.WriteSection(nameof(q.ShowAverageVolume), q.ShowAverageVolume.ToString());
            writer.WriteSection(nameof(q.ShowNATR), q.ShowNATR.ToString());
            writer.WriteSection(nameof(q.ShowCorrelation), q.ShowCorrelation.ToString());
            // Colors are stored as hex text from ColorsUtility.ToHEX and read back with
            // SKColor.TryParse.
            writer.WriteSection(nameof(q.BackColor), ColorsUtility.ToHEX(q.BackColor));
            writer.WriteSection(nameof(q.TextColor), ColorsUtility.ToHEX(q.TextColor));
            writer.WriteSection(nameof(q.AlertBackColor), ColorsUtility.ToHEX(q.AlertBackColor));
            writer.WriteSection(nameof(q.AlertTextColor), ColorsUtility.ToHEX(q.AlertTextColor));
            // Numbers use the invariant culture on both write and read, so saved files do not
            // depend on the user's locale.
            writer.WriteSection(nameof(q.ThresholdDayVolume), q.ThresholdDayVolume.ToString(CultureInfo.InvariantCulture));
            writer.WriteSection(nameof(q.ThresholdAverageVolume), q.ThresholdAverageVolume.ToString(CultureInfo.InvariantCulture));
            writer.WriteSection(nameof(q.ThresholdNATR), q.ThresholdNATR.ToString(CultureInfo.InvariantCulture));
            writer.WriteSection(nameof(q.LengthAverage), q.LengthAverage.ToString(CultureInfo.InvariantCulture));
            writer.WriteSection(nameof(q.LengthNATR), q.LengthNATR.ToString(CultureInfo.InvariantCulture));
            // Only a hash is stored, never the symbol itself. When SymbolOfCorrelation is null,
            // the hash previously loaded is written again. For example, with no symbol set and
            // LoadedSymbolHash 12345, the section holds "12345". Deserialize puts this value into
            // LoadedSymbolHash.
            var hash = q.SymbolOfCorrelation?.GetHashCode() ?? q.LoadedSymbolHash;
            writer.WriteSection(nameof(q.SymbolOfCorrelation), hash.ToString(CultureInfo.InvariantCulture));
            writer.WriteSection(nameof(q.PeriodOfCorrelation), q.PeriodOfCorrelation.ToString(CultureInfo.InvariantCulture));
            // The final section of each branch is the only one that passes true.
            writer.WriteSection(nameof(q.AverageType), q.AverageType.GetDescription(), true);
        }
        else if (string.Equals(typeName, nameof(VolumeIndicatorSettings), StringComparison.Ordinal))
        {
            var q = (VolumeIndicatorSettings)value;
            writer.WriteSection(nameof(q.UpFillColor), ColorsUtility.ToHEX(q.UpFillColor));
            writer.WriteSection(nameof(q.DownFillColor), ColorsUtility.ToHEX(q.DownFillColor));
            // ShowLabels is read through the type rather than the instance. One saved value
            // therefore covers every volume indicator, and reading any of them overwrites it for
            // all.
            writer.WriteSection(nameof(VolumeIndicatorSettings.ShowLabels), VolumeIndicatorSettings.ShowLabels.ToString(), true);
        }
        else if (string.Equals(typeName, nameof(OpenInterestSettings), StringComparison.Ordinal))
        {
            var q = (OpenInterestSettings)value;
            // Exchanges are joined by description with commas, and Deserialize splits on commas,
            // so a description must not contain a comma. An empty list writes an empty string.
            writer.WriteSection(nameof(q.Exchanges), string.Join(',', q.Exchanges.Select(x => x.GetDescription())));
            writer.WriteSection(nameof(q.MeasureUnit), q.MeasureUnit.GetDescription());
            writer.WriteSection(nameof(q.DisplayMode), q.DisplayMode.GetDescription());
            writer.WriteSection(nameof(q.ShowLabels), q.ShowLabels.ToString());
            writer.WriteSection(nameof(q.ShowOHLC), q.ShowOHLC.ToString());
            writer.WriteSection(nameof(q.UpFillColor), ColorsUtility.ToHEX(q.UpFillColor));
            writer.WriteSection(nameof(q.DownFillColor), ColorsUtility.ToHEX(q.DownFillColor));
            writer.WriteSection(nameof(q.UpBorderColor), ColorsUtility.ToHEX(q.UpBorderColor));
            writer.WriteSection(nameof(q.DownBorderColor), ColorsUtility.ToHEX(q.DownBorderColor));
            writer.WriteSection(nameof(q.UpWickColor), ColorsUtility.ToHEX(q.UpWickColor));
            writer.WriteSection(nameof(q.DownWickColor), ColorsUtility.ToHEX(q.DownWickColor));
            writer.WriteSection(nameof(q.NoData), q.NoData.ToString(), true);
        }
        else
            throw new NotSupportedException();

        writer.WriteEndObject();
    }

    public IIndicatorSettings? Deserialize(ref JsonReader<char> reader)
    {
        // A JSON null returns null before any object syntax is expected.
        if (reader.ReadIsNull())
            return null;

        reader.ReadBeginObjectOrThrow();

        // The first two sections are always the type name and the version, in that order, matching
        // Serialize.
        var type = reader.ReadSection(isFirst: true);
        // A missing or unparsable version becomes 0.
        if (!double.TryParse(reader.ReadSection(), NumberStyles.Any, CultureInfoUtility.DefaultCultureInfo, out var version))
            version = 0;

        IIndicatorSettings? args = null;
        // An unrecognised type name throws NotSupportedException after the type and version
        // sections have been consumed.
        if (string.Equals(type, nameof(LazyScalpSettings), StringComparison.Ordinal))
        {
            // Each ReadSection consumes the next section, and object initializers run in textual
            // order, so this list must follow the Serialize order exactly. On parse failure,
            // booleans become false, colors white, decimals and ints zero, and the enum takes its
            // default value.
            args = new LazyScalpSettings(check: true)
            {
                ShowTitles = bool.TryParse(reader.ReadSection(), out var z) && z,
                ShowDailyVolume = bool.TryParse(reader.ReadSection(), out z) && z,
                ShowAverageVolume = bool.TryParse(reader.ReadSection(), out z) && z,
                ShowNATR = bool.TryParse(reader.ReadSection(), out z) && z,
                ShowCorrelation = bool.TryParse(reader.ReadSection(), out z) && z,
                BackColor = SKColor.TryParse(reader.ReadSection(), out var x) ? x : SKColors.White,
                TextColor = SKColor.TryParse(reader.ReadSection(), out x) ? x : SKColors.White,
                AlertBackColor = SKColor.TryParse(reader.ReadSection(), out x) ? x : SKColors.White,
                AlertTextColor = SKColor.TryParse(reader.ReadSection(), out x) ? x : SKColors.White,
                ThresholdDayVolume = decimal.TryParse(reader.ReadSection(), CultureInfo.InvariantCulture, out var g) ? g : decimal.Zero,
                ThresholdAverageVolume = decimal.TryParse(reader.ReadSection(), CultureInfo.InvariantCulture, out g) ? g : decimal.Zero,
                ThresholdNATR = decimal.TryParse(reader.ReadSection(), CultureInfo.InvariantCulture, out g) ? g : decimal.Zero,
                LengthAverage = int.TryParse(reader.ReadSection(), CultureInfo.InvariantCulture, out var i) ? i : 0,
                LengthNATR = int.TryParse(reader.ReadSection(), CultureInfo.InvariantCulture, out i) ? i : 0,
                LoadedSymbolHash = int.TryParse(reader.ReadSection(), CultureInfo.InvariantCulture, out i) ? i : 0,
                PeriodOfCorrelation = int.TryParse(reader.ReadSection(), CultureInfo.InvariantCulture, out i) ? i : 0,
                AverageType = reader.ReadSection().FromDescription<AverageType>().GetValueOrDefault()
            };
        }
        else if (string.Equals(type, nameof(VolumeIndicatorSettings), StringComparison.Ordinal))
        {
            // Unparsable colors fall back to white here, unlike OpenInterestSettings, which falls
            // back to its own defaults.
            var q = new VolumeIndicatorSettings
            {
                UpFillColor = SKColor.TryParse(reader.ReadSection(), out var x) ? x : SKColors.White,
                DownFillColor = SKColor.TryParse(reader.ReadSection(), out x) ? x : SKColors.White
            };
            // This assigns the static flag, so it affects every VolumeIndicatorSettings instance,
            // not just q.
            VolumeIndicatorSettings.ShowLabels = bool.TryParse(reader.ReadSection(), out var z) && z;
            args = q;
        }
        else if (string.Equals(type, nameof(OpenInterestSettings), StringComparison.Ordinal))
        {
            var q = new OpenInterestSettings(check: false);
            var exchanges = reader.ReadSection();
            // A null or empty section yields an empty array. An entry whose description is not
            // recognised becomes the default ExchangeType rather than being dropped, so one bad
            // entry still adds one element.
            q.Exchanges = !string.IsNullOrEmpty(exchanges) ? exchanges.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(x => x.FromDescription<ExchangeType>().GetValueOrDefault()).ToArray() : Array.Empty<ExchangeType>();
            // Unknown descriptions for MeasureUnit and DisplayMode become their enum defaults
            // through GetValueOrDefault.
            q.MeasureUnit = reader.ReadSection().FromDescription<Measure>().GetValueOrDefault();
            q.DisplayMode = reader.ReadSection().FromDescription<IndicatorDisplayMode>().GetValueOrDefault();
            q.ShowLabels = bool.TryParse(reader.ReadSection(), out var z) && z;
            q.ShowOHLC = bool.TryParse(reader.ReadSection(), out z) && z;
            // Each color falls back to the matching OpenInterestSettings default.
            q.UpFillColor = SKColor.TryParse(reader.ReadSection(), out var x) ? x : OpenInterestSettings.DefaultUpFillColor;
            q.DownFillColor = SKColor.TryParse(reader.ReadSection(), out x) ? x : OpenInterestSettings.DefaultDownFillColor;
            q.UpBorderColor = SKColor.TryParse(reader.ReadSection(), out x) ? x : OpenInterestSettings.DefaultUpBorderColor;
            q.DownBorderColor = SKColor.TryParse(reader.ReadSection(), out x) ? x : OpenInterestSettings.DefaultDownBorderColor;
            q.UpWickColor = SKColor.TryParse(reader.ReadSection(), out x) ? x : OpenInterestSettings.DefaultUpWickColor;
            q.DownWickColor = SKColor.TryParse(reader.ReadSection(), out x) ? x : OpenInterestSettings.DefaultDownWickColor;
            q.NoData = bool.TryParse(reader.ReadSection(), out z) && z;
            args = q;
        }
        else
            throw new NotSupportedException();

        // The object must close right after the last section read, so the section count written
        // and read must agree.
        reader.ReadEndObjectOrThrow();

        return args;
    }

    #endregion
}
