/*
 * Checks the numeric helpers that read exchange decimals from JSON, scale prices to whole ticks
 * and build display formats from a tick size.
 */
using System.Text;
using Braroro;
using Braroro.Utils;
using SpanJson;
using TradeApp.Core.Utils;

namespace TradeApp.Tests.Core;

public class NumericUtilityTests
{
    [Fact]
    public void ExchangeDecimalsReadQuotedBareOrEmpty()
    {
        var reader = new JsonReader<byte>(Encoding.UTF8.GetBytes("""["0.0123", 45.6e-1, ""]"""));
        reader.ReadBeginArrayOrThrow();
        var count = 0;
        var values = new List<decimal>();
        // The count passed by reference lets the reader expect a separator before every element
        // after the first, so the loop stops at the closing bracket.
        while (!reader.TryReadIsEndArrayOrValueSeparator(ref count))
            values.Add(NumericUtility.ParseDecimal(ref reader));

        Assert.Equal([0.0123m, 4.56m, 0m], values);
    }

    [Fact]
    public void PricesScaleToWholeTicksFromAnyNumberOfSentDecimals()
    {
        // 1234500 with four decimals is 123.45, which at two decimals is 12345 ticks; 123 with one
        // decimal is 12.3, or 1230.
        Assert.Equal(12345, NumericUtility.ToScaled(new RawDecimal(1234500, 4), 2));
        Assert.Equal(1230, NumericUtility.ToScaled(new RawDecimal(123, 1), 2));
        Assert.Equal(1230, NumericUtility.ToScaled(12.3m, 2));
    }

    [Fact]
    public void ScaledLongKeepsItsSign()
    {
        // -12.34 drops to -12 at no decimals and grows to -12340 at three.
        Assert.Equal((-12L, -12340L), (LongUtility.ScaleValue(-1234L, 2, 0), LongUtility.ScaleValue(-1234L, 2, 3)));
    }

    [Fact]
    public void TickSizeGivesTheFormatOfItsDecimals()
    {
        Assert.Equal("0.00", 0.0100m.GetNumericFormatByTickSize());
        Assert.Equal("#,0", 5m.GetNumericFormatByTickSize(true));
        Assert.Equal("#,0.###", 0.001m.GetNumericFormatByTickSize(true, false));
    }
}
