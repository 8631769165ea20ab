/*
 * Prop variant of TeamAlertButton with no overrides of its own.
 */
using SkiaSharp;

using TradeApp.Windows.DOM.Elements.Deals.Buttons.Crypto;

namespace TradeApp.Windows.DOM.Elements.Deals.Buttons.Prop;

internal sealed class PropTeamAlertButton(DealsArea parent) : TeamAlertButton(parent);
