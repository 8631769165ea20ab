/*
 * Referral state. Unknown is 0 and the default; otherwise IsReferral or NotReferral.
 */
namespace TradeApp.Models.TradingSystem.Enums;

enum UserReferralStatus
{
    Unknown = 0,
    IsReferral = 1,
    NotReferral = 2,
}
