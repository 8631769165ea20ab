/*
 * Kind of recorded order-book entry, stored as one byte: order book data or an auction price.
 */
namespace TradeApp.TradingSystem.Recording;

internal enum OrderBookRecordEntryKind : byte{
	OrderBook = 0,
	AuctionPrice = 1
}
