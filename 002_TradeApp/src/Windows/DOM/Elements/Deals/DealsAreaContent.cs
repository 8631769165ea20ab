/*
 * Value snapshot of order, last-deal, position and trade-count figures for a deals area. Being a
 * record struct, two snapshots compare equal only when every field matches.
 */
namespace TradeApp.Windows.DOM.Elements.Deals;

using Models.TradingSystem;

internal readonly record struct DealsAreaContent(long VisualOrdersSignature, long LastDealQuantity, long LastDealMinPrice, long LastDealMaxPrice, Position? Position, int TradesCount, long PositionQuantity);
