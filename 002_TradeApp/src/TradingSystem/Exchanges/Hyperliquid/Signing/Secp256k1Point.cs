/*
 * Holds a secp256k1 point as three BigInteger coordinates X, Y and Z, which stay settable after
 * construction, and a shared static Infinity value built from Secp256k1ZCalculator._q.
 */
using System.Numerics;

namespace TradeApp.TradingSystem.Exchanges.Hyperliquid.Signing;

/// <summary>
/// Structure that represents a secp256k1 point.
/// </summary>
internal partial record struct Secp256k1Point(BigInteger X, BigInteger Y, BigInteger Z)
{
    public BigInteger X { get; set; } = X;
    public BigInteger Y { get; set; } = Y;
    public BigInteger Z { get; set; } = Z;

    public static Secp256k1Point Infinity = new(Secp256k1ZCalculator._q, Secp256k1ZCalculator._q);
}
