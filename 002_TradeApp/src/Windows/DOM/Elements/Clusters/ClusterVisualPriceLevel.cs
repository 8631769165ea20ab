/*
 * Holds the buy and sell volume at one price. GetSum returns their total.
 */
using System.Runtime.InteropServices;

namespace TradeApp.Windows.DOM.Elements.Clusters
{
    /// <summary>
    /// Auto layout lets the runtime choose the field order.
    /// </summary>
    [StructLayout(LayoutKind.Auto)]
    internal struct ClusterVisualPriceLevel
    {
        public long Price;
        public long BuyVolume;
        public long SellVolume;

        public readonly long GetSum()
        {
            return BuyVolume + SellVolume;
        }
    }
}
