/*
 * How a user connects: by API key (0) or by public wallet (1).
 */
using System.ComponentModel;

namespace TradeApp.Models.TradingSystem.Enums;

enum UserConnectionType
{
    [Description("API")]
    ApiKey = 0,
    [Description("ByPublicWallet")]
    Wallet = 1,
}
