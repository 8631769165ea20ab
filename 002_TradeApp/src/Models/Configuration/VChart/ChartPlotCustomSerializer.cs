/*
 * Writes a chart plot as a JSON object of positional sections: Version, ID, IsMain, HeightPercent,
 * MinHeightPixels and the list of CustomIndicators. Deserialize reads them back in that order. It
 * uses the stored version to decide which sections exist and how heights are parsed, so plots
 * saved in earlier formats still load.
 */
using SpanJson;
using System;
using System.Globalization;
using TradeApp.Core.Utils;
using TradeApp.Models.Configuration.App;

namespace TradeApp.Models.Configuration.VChart;

internal sealed class ChartPlotCustomSerializer :
	ICustomJsonFormatter<ChartPlot>,
	IJsonFormatter<ChartPlot, byte>,
	IJsonFormatter<ChartPlot, char>
{
	public static readonly ChartPlotCustomSerializer Default = new();

	/// <summary>
	/// Deserialize uses this value to choose which sections it expects, so raising it needs a
	/// matching branch there.
	/// </summary>
	internal static readonly double Version = 0.3;

	private object settingsObj;

	public object Arguments
	{
		get => settingsObj;
		set => settingsObj = value;
	}

    public void Serialize(ref JsonWriter<byte> writer, ChartPlot value)
	{
	}

	public ChartPlot Deserialize(ref JsonReader<byte> reader)
	{
		return null;
	}

    public void Serialize(ref JsonWriter<char> writer, ChartPlot value)
	{
		if (value is null)
		{
			writer.WriteNull();
			return;
		}
		writer.WriteBeginObject();
		writer.WriteNewLine();

		SpanJsonUtility.WriteSection(
			ref writer,
			"Version",
			Version.ToString(CultureInfoUtility.DefaultCultureInfo),
			false);

		SpanJsonUtility.WriteSection(
			ref writer,
			"ID",
			value.ToString(),
			false);

		SpanJsonUtility.WriteSection(
			ref writer,
			"IsMain",
			value.IsMain.ToString(),
			false);

		SpanJsonUtility.WriteSection(
			ref writer,
			"HeightPercent",
			value.HeightPercent.ToString(CultureInfo.InvariantCulture),
			false);

		SpanJsonUtility.WriteSection(
			ref writer,
			"MinHeightPixels",
			value.MinHeightPixels.ToString(CultureInfo.InvariantCulture),
			false);

		SpanJsonUtility.WriteListObjects(
			ref writer,
			"CustomIndicators",
			value.CustomIndicators,
			ChartIndicatorCustomSerializer.Default,
			true);

		writer.WriteEndObject();
	}

	public ChartPlot Deserialize(ref JsonReader<char> reader)
	{
		if (reader.ReadIsNull())
		{
			return null;
		}

		reader.ReadBeginObjectOrThrow();
		// Version text that cannot be parsed counts as 0.0, the oldest format, which has no ID
		// section.
		if (!double.TryParse(SpanJsonUtility.ReadSection(ref reader, true), NumberStyles.Any, CultureInfoUtility.DefaultCultureInfo, out var ver))
		{
			ver = 0.0;
		}

		var result = new ChartPlot();
		// The && short-circuits: below version 0.2 the ID section is not read at all, because such
		// data has none. At 0.2 or above the section is always consumed, and a GUID that fails to
		// parse leaves ID at its default.
		if (ver >= 0.2 && Guid.TryParse(SpanJsonUtility.ReadSection(ref reader, false), out var newGuid))
		{
			result.ID = newGuid;
		}

		// Missing or non-boolean text loads as false.
		result.IsMain = bool.TryParse(SpanJsonUtility.ReadSection(ref reader, false), out var mainResult) && mainResult;
		// From version 0.3 the height is read with the invariant culture, as Serialize writes it.
		// Older data first passes through CultureInfoUtility.ToCulteredNumberStr. For example,
		// height text from version 0.2 goes through that step, while text from 0.3 does not.
		if (ver >= 0.3)
		{
			result.HeightPercent = float.TryParse(SpanJsonUtility.ReadSection(ref reader, false), CultureInfo.InvariantCulture, out var percent) ? percent : 0.0f;
			result.MinHeightPixels = int.TryParse(SpanJsonUtility.ReadSection(ref reader, false), CultureInfo.InvariantCulture, out var minPixels) ? minPixels : 0;
		}
		else
		{
			result.HeightPercent = float.TryParse(CultureInfoUtility.ToCulteredNumberStr(SpanJsonUtility.ReadSection(ref reader, false)), CultureInfo.InvariantCulture, out var percent) ? percent : 0.0f;
			result.MinHeightPixels = int.TryParse(SpanJsonUtility.ReadSection(ref reader, false), CultureInfo.InvariantCulture, out var minPixels) ? minPixels : 0;
		}

		result.CustomIndicators = SpanJsonUtility.ReadListObject(
			ref reader,
			ChartIndicatorCustomSerializer.Default,
			false);
		
		reader.ReadEndObjectOrThrow();

		return result;
	}
}
