/*
 * Writes a chart layout as a JSON object holding a Version and its list of plots, each plot
 * handled by ChartPlotCustomSerializer, and reads both back by position in the same order.
 */
using SpanJson;
using System;
using System.Globalization;
using TradeApp.Core.Utils;
using TradeApp.Models.Configuration.App;

namespace TradeApp.Models.Configuration.VChart;

internal sealed class ChartLayoutCustomSerializer :
	ICustomJsonFormatter<ChartLayout>,
	IJsonFormatter<ChartLayout, byte>,
	IJsonFormatter<ChartLayout, char>
{
	public static readonly ChartLayoutCustomSerializer Default = new();

	internal const double Version = 0.1;

	private object settingsObj;

	public object Arguments
	{
		get => settingsObj;
		set => settingsObj = value;
	}

    public void Serialize(ref JsonWriter<byte> writer, ChartLayout value)
	{
	}

	public ChartLayout Deserialize(ref JsonReader<byte> reader)
	{
		return null;
	}

    public void Serialize(ref JsonWriter<char> writer, ChartLayout value)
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

		SpanJsonUtility.WriteListObjects(
			ref writer,
			"Plots",
			value.Plots,
			ChartPlotCustomSerializer.Default,
			true);

		writer.WriteEndObject();
	}

	public ChartLayout Deserialize(ref JsonReader<char> reader)
	{
		// Unlike the plot and indicator serializers, null JSON gives an empty ChartLayout instead
		// of null, so the caller still gets an object.
		if (reader.ReadIsNull())
		{
			return new ChartLayout();
		}

		reader.ReadBeginObjectOrThrow();
		// The version is parsed only so that its section is consumed; both the parsed value and
		// the success flag are thrown away.
		_ = double.TryParse(SpanJsonUtility.ReadSection(ref reader, true), NumberStyles.Any, CultureInfoUtility.DefaultCultureInfo, out var _);
		var result = new ChartLayout
		{
			Plots = SpanJsonUtility.ReadListObject(
				ref reader,
				ChartPlotCustomSerializer.Default,
				false),
		};

		reader.ReadEndObjectOrThrow();

		return result;
	}
}
