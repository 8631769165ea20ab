/*
 * Two ticker kinds, Ticker and BookTicker, with default values 0 and 1.
 */
namespace Braroro.Enums;

enum TickerType
{
    Ticker,
    BookTicker
}
