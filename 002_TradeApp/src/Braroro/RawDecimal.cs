namespace Braroro;

/// <summary>
/// A decimal number as the exchange sent it: an integer mantissa and the count of its fractional
/// digits. "12.345" is Value 12345 with Decimals 3.
/// </summary>
public readonly struct RawDecimal(long value, byte decimals)
{
    public long Value { get; } = value;

    public byte Decimals { get; } = decimals;
}
