/*
 * Three-state answer to whether a key belongs to the authenticated user. Unknown (0) is the
 * default.
 */
namespace TradeApp.Models.TradingSystem.Enums;

enum KeyBelongsToAuthUserEnum
{
    Unknown = 0,
    IsBelongs = 1,
    NotBelongs = 2,
}
