/*
 * One cluster row: a price offset with buy and sell volumes. Auto layout lets the runtime order
 * the fields.
 */
using System.Runtime.InteropServices;

namespace TradeApp.Windows.DOM.Elements.Clusters;

[StructLayout(LayoutKind.Auto)]
internal struct ClusterPriceLevel{
	public long PriceOffset;
	public long BuyVolume;
	public long SellVolume;
}
