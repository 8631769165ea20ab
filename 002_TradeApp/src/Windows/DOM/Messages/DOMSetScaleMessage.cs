using System.Globalization;
using TradeApp.Models.Configuration.App.Enums;
using TradeApp.ViewModels;
using TradeApp.ViewModels.Docking.Documents;

namespace TradeApp.Windows.DOM.Messages
{
    /// <summary>
    /// Request to set the given scale to all visible DOM views.
    /// </summary>
    internal readonly struct DOMSetScaleMessage
    {
        #region Fields

        /// <summary>
        /// Typed as object, so the receiver has to interpret the value itself.
        /// </summary>
        internal readonly object ScalePrice;
        internal readonly DOMScalesViewMode ScaleMode;
        internal readonly string SymbolHash;

        #endregion

        #region .ctor

        public DOMSetScaleMessage(object scalePrice, DOMScalesViewMode scaleMode)
        {
            // This constructor sets no symbol hash.
            SymbolHash = string.Empty;

            ScalePrice = scalePrice;
            ScaleMode = scaleMode;
        }

        public DOMSetScaleMessage(object scalePrice, DOMScalesViewMode scaleMode, int symbolHash)
            : this(scalePrice, scaleMode)
        {
            // Matched against DOMUserConfig.OwnerIdentifier, which is the symbol's hash code as
            // invariant text.
            SymbolHash = symbolHash.ToString(CultureInfo.InvariantCulture);
        }

        #endregion
    }
}
