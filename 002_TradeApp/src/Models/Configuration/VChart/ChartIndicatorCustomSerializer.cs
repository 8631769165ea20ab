/*
 * Writes a chart indicator as a JSON object with Version, ScaleType, Type and a nested Settings
 * object, and reads it back. The Settings object is handled by IndicatorSettingsCustomSerializer.
 * Sections are matched by position, so any change to the order in Serialize must be mirrored in
 * Deserialize.
 */
using SpanJson;
using System;
using TradeApp.Core.Utils;
using TradeApp.Models.Configuration.App;
using TradeApp.Windows.ChartNew.Elements;
using Braroro.Utils;

namespace TradeApp.Models.Configuration.VChart;

internal sealed class ChartIndicatorCustomSerializer :
	ICustomJsonFormatter<ChartIndicator>,
	IJsonFormatter<ChartIndicator, byte>,
	IJsonFormatter<ChartIndicator, char>
{
	public static readonly ChartIndicatorCustomSerializer Default = new();

	/// <summary>
	/// Written into every object but discarded when reading.
	/// </summary>
	internal static readonly double Version = 0.1;

	private object settingsObj;

	public object Arguments
	{
		get => settingsObj;
		set => settingsObj = value;
	}

    public void Serialize(ref JsonWriter<byte> writer, ChartIndicator value)
	{
	}

	public ChartIndicator Deserialize(ref JsonReader<byte> reader)
	{
		return null;
	}

    public void Serialize(ref JsonWriter<char> writer, ChartIndicator value)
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
			"ScaleType",
			value.ScaleType.ToString(),
			false);

		SpanJsonUtility.WriteSection(
			ref writer,
			"Type",
			value.Type.ToString(),
			false);

		SpanJsonUtility.WriteObject(
			ref writer,
			"Settings",
			value.Settings,
			IndicatorSettingsCustomSerializer.Default,
			true);

		writer.WriteEndObject();
	}

	/// <summary>
	/// Null JSON yields null. The version section is read only to move the reader past it. The
	/// ScaleType and Type texts go through FromString, with IndicatorScaleType.None and
	/// IndicatorType.Volume passed as fallbacks.
	/// </summary>
	public ChartIndicator Deserialize(ref JsonReader<char> reader)
	{
		if (reader.ReadIsNull())
		{
			return null;
		}

		reader.ReadBeginObjectOrThrow();

		_ = SpanJsonUtility.ReadSection(ref reader, true);
		var scaleType = SpanJsonUtility.ReadSection(ref reader, false);
		var type = SpanJsonUtility.ReadSection(ref reader, false);
		var obj = SpanJsonUtility.ReadObject(ref reader, IndicatorSettingsCustomSerializer.Default, false);

		reader.ReadEndObjectOrThrow();

		return new ChartIndicator
		{
			ScaleType = scaleType.FromString(IndicatorScaleType.None),
			Type = type.FromString(IndicatorType.Volume),
			Settings = obj,
		};
	}
}
