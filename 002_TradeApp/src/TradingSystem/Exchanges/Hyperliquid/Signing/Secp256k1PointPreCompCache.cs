/*
 * Maps points to precomputed data; Get returns null for points not yet stored, and Set replaces
 * any existing entry.
 */
using System.Collections.Generic;

namespace TradeApp.TradingSystem.Exchanges.Hyperliquid.Signing;

internal sealed class Secp256k1PointPreCompCache
{
   private Dictionary<Secp256k1Point, Secp256k1WNafPreCompInfo> _pointData = new();


   public Secp256k1WNafPreCompInfo? Get(Secp256k1Point point)
      => _pointData.TryGetValue(point, out var info) ? info : null;


   public void Set(Secp256k1Point point, Secp256k1WNafPreCompInfo info)
      => _pointData[point] = info;
}
