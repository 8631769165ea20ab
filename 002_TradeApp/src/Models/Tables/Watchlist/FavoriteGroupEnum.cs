/*
 * Watchlist favorite groups. None is 0, so it is the type's default value.
 */
namespace TradeApp.Models.Tables.Watchlist;

enum FavoriteGroupEnum
{
    None = 0,
    FirstGroup = 1,
    SecondGroup = 2,
    ThirdGroup = 3,
}
