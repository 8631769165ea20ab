/*
 * Prop variant of RefreshButton with no overrides of its own.
 */
using SkiaSharp;

using TradeApp.Windows.DOM.Elements.Deals.Buttons.Crypto;

namespace TradeApp.Windows.DOM.Elements.Deals.Buttons.Prop;

internal sealed class PropRefreshButton(DealsArea parent) : RefreshButton(parent);
