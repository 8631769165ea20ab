/*
 * Prop variant of the leverage button; it adds nothing to the base LeverageButton behaviour.
 */
namespace TradeApp.Windows.DOM.Elements.Deals.Buttons.Prop;

using Crypto;

internal sealed class PropLeverageButton(DealsArea parent) : LeverageButton(parent)
{
}
