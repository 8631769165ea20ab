/*
 * Mutable holder of two point arrays, both starting empty, and one optional point.
 */
namespace TradeApp.TradingSystem.Exchanges.Hyperliquid.Signing;

internal sealed class Secp256k1WNafPreCompInfo
{
   public Secp256k1Point[] PreComp = Array.Empty<Secp256k1Point>();
   public Secp256k1Point[] PreCompNeg = Array.Empty<Secp256k1Point>();
   public Secp256k1Point? Twice;
}
