using System.Globalization;
using System.Runtime.Serialization;
using System.Text;
using Avalonia.Media;
using Braroro;
using Braroro.JSON;
using SpanJson;

namespace TradeApp.Tests.BraroroJson;

/// <summary>
/// The converters of Braroro/JSON as the exchange models use them: named by [JsonCustomSerializer]
/// on a member and run by the serializer.
/// </summary>
public class JsonConvertersTests
{
    public enum Side { Buy, Sell }

    /// <summary>
    /// One member per converter, each read from the JSON name shown.
    /// </summary>
    internal sealed class Fill
    {
        [DataMember(Name = "p"), JsonCustomSerializer(typeof(SpanDecimalConverter))]
        public decimal Price { get; set; }

        [DataMember(Name = "q"), JsonCustomSerializer(typeof(SpanNullableDecimalConverter))]
        public decimal? Quantity { get; set; }

        [DataMember(Name = "r"), JsonCustomSerializer(typeof(SpanRawDecimalConverter))]
        public RawDecimal RawPrice { get; set; }

        [DataMember(Name = "pct"), JsonCustomSerializer(typeof(SpanPercentageDecimalConverter))]
        public decimal Change { get; set; }

        /// <summary>
        /// Enum names match ignoring case: "sell" and "BUY".
        /// </summary>
        [DataMember(Name = "S"), JsonCustomSerializer(typeof(SpanEnumFromStringConverter<Side>))]
        public Side Side { get; set; }

        [DataMember(Name = "side"), JsonCustomSerializer(typeof(SpanNullableEnumFromStringConverter<Side?>))]
        public Side? OptionalSide { get; set; }

        /// <summary>
        /// This reads the enum's number: 1 is Sell.
        /// </summary>
        [DataMember(Name = "dir"), JsonCustomSerializer(typeof(SpanNullableEnumFromIntConverter<Side>))]
        public Side Direction { get; set; }

        [DataMember(Name = "id"), JsonCustomSerializer(typeof(SpanGuidFromStringConverter))]
        public Guid Id { get; set; }

        [DataMember(Name = "c"), JsonCustomSerializer(typeof(SpanColorFromStringConverter))]
        public Color Color { get; set; }

        [DataMember(Name = "n"), JsonCustomSerializer(typeof(SpanIntFromStringConverter))]
        public int Count { get; set; }

        [DataMember(Name = "b"), JsonCustomSerializer(typeof(SpanNullableBoolFromStringConverter))]
        public bool? Flag { get; set; }
    }

    /// <summary>
    /// Only converters that also write are used here.
    /// </summary>
    internal sealed class Quote
    {
        [DataMember(Name = "p"), JsonCustomSerializer(typeof(SpanDecimalConverter))]
        public decimal Price { get; set; }

        [DataMember(Name = "q"), JsonCustomSerializer(typeof(SpanNullableDecimalConverter))]
        public decimal? Quantity { get; set; }

        [DataMember(Name = "c"), JsonCustomSerializer(typeof(SpanColorFromStringConverter))]
        public Color Color { get; set; }
    }

    private static T Read<T>(string json) => JsonSerializer.Generic.Utf8.Deserialize<T>(Encoding.UTF8.GetBytes(json));

    [Fact]
    public void AnExchangeFillIsReadThroughEveryConverter()
    {
        var fill = Read<Fill>("""
            {"p":"27123.45","q":0.015,"r":"12.345","pct":"-1.25%","S":"sell","side":"BUY","dir":1,
             "id":"d9b2d63d-a233-4123-847a-7c2ba0c55c1b","c":"#80FF0000","n":"42","b":" true "}
            """);

        Assert.Equal(27123.45m, fill.Price);
        Assert.Equal(0.015m, fill.Quantity);
        // "12.345" keeps its digits as 12345 with 3 decimals.
        Assert.Equal(12345, fill.RawPrice.Value);
        Assert.Equal(3, fill.RawPrice.Decimals);
        Assert.Equal(-1.25m, fill.Change);
        Assert.Equal(Side.Sell, fill.Side);
        Assert.Equal(Side.Buy, fill.OptionalSide);
        Assert.Equal(Side.Sell, fill.Direction);
        Assert.Equal(Guid.Parse("d9b2d63d-a233-4123-847a-7c2ba0c55c1b"), fill.Id);
        // Hex colour text is ARGB, alpha first.
        Assert.Equal(Color.FromArgb(0x80, 0xFF, 0, 0), fill.Color);
        Assert.Equal(42, fill.Count);
        // The text is trimmed before being read as a bool.
        Assert.True(fill.Flag);
    }

    [Fact]
    public void NumbersInExponentFormAndNullsAreRead()
    {
        // An empty percentage reads as 0, and whitespace for the bool reads as null.
        var fill = Read<Fill>("""{"p":1.5E-3,"q":null,"r":"7","pct":"","b":"  "}""");

        Assert.Equal(0.0015m, fill.Price);
        Assert.Null(fill.Quantity);
        Assert.Equal(7, fill.RawPrice.Value);
        Assert.Equal(0, fill.RawPrice.Decimals);
        Assert.Equal(0m, fill.Change);
        Assert.Null(fill.Flag);
    }

    [Fact]
    public void UnknownOrMalformedValuesFallBackWhereTheConverterSaysSo()
    {
        // Each fallback is the default: Buy for an unknown name or number, Transparent for a
        // colour name, 0 for "n/a" and "12a".
        var fill = Read<Fill>("""{"p":"n/a","S":"SETTLE","side":"","dir":7,"c":"red","n":"12a"}""");

        Assert.Equal(0m, fill.Price);
        Assert.Equal(Side.Buy, fill.Side);
        Assert.Null(fill.OptionalSide);
        Assert.Equal(Side.Buy, fill.Direction);
        Assert.Equal(Colors.Transparent, fill.Color);
        Assert.Equal(0, fill.Count);
    }

    [Fact]
    public void MalformedGuidsAndBrokenJsonAreRefused()
    {
        // Unlike the other string converters, a bad Guid throws instead of falling back.
        Assert.Throws<FormatException>(() => Read<Fill>("""{"id":"d9b2d63d-a233-4123-847a-7c2ba0c55c1bXX"}"""));
        // The string converters take strings only: a bare number is not a Guid or an enum name.
        Assert.Throws<JsonParserException>(() => Read<Fill>("""{"S":1}"""));
        Assert.Throws<JsonParserException>(() => Read<Fill>("""{"p":"1.5","q":}"""));
    }

    [Fact]
    public void DecimalsAndColoursAreWrittenInInvariantForm()
    {
        var culture = CultureInfo.CurrentCulture;
        // ru-RU writes 1,5 with a comma; the output must still be "1.5".
        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("ru-RU");
        try
        {
            var json = JsonSerializer.Generic.Utf16.Serialize(new Quote { Price = 1.5m, Quantity = null, Color = Color.FromArgb(0x80, 0x12, 0xAB, 0xFF) });

            // Decimals are written as quoted strings, and a null decimal as "".
            Assert.Equal("""{"p":"1.5","q":"","c":"#8012ABFF"}""", json);
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }
}
