namespace Braroro;

/// <summary>
/// A number kept as the exchange wrote it: an integer mantissa and the count of its fractional
/// digits, so "12.345" is 12345 with 3 decimals (see SpanRawDecimalConverter.Parse).
/// </summary>
public readonly struct RawDecimal(long value, byte decimals)
{
    public long Value { get; } = value;

    public byte Decimals { get; } = decimals;
}
