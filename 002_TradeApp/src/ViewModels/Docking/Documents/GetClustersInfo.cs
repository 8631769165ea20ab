/*
 * Carries the inputs for a cluster request: the cluster elements, symbol, time frame, price scale,
 * and whether volume is counted in dollars.
 */
#region Using directives

using TradeApp.Core.Enums;
using TradeApp.TradingSystem.Interfaces.Data;
using TradeApp.Windows.DOM.Elements.Clusters;

#endregion

namespace TradeApp.ViewModels.Docking.Documents
{
    internal class GetClustersInfo
    {
        #region Properties

        internal AllClusters ClustersElements { get; set; }

        internal ISymbol Symbol { get; set; }

        internal TimeFrame Frame { get; set; }

        internal int ScalePrice { get; set; }

        internal bool VolumeInDollars { get; set; }

        #endregion

        #region Implementation

        /// <summary>
        /// Copies each argument into its property as given, with no checks. Every property stays
        /// settable afterwards, so a holder can change any one of them later.
        /// </summary>
        internal GetClustersInfo(AllClusters clustersElements, ISymbol symbol, TimeFrame frame, int scalePrice, bool volumeInDollars)
        {
            ClustersElements = clustersElements;
            Symbol = symbol;
            Frame = frame;
            ScalePrice = scalePrice;
            VolumeInDollars = volumeInDollars;
        }

        #endregion
    }
}
