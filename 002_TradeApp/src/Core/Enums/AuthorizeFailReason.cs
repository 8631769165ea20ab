/*
 * Reasons an authorization attempt can fail. Each is tagged through System.ComponentModel's
 * DescriptionAttribute with a string that other code can read by reflection.
 */
using System.ComponentModel;

namespace TradeApp.Core.Enums
{
    internal enum AuthorizeFailReason
    {
        [Description("AuthWrongUsernamePasswordText")]
        WrongUsernamePassword,
        [Description("AuthServerNotAvailableText")]
        ServerNotAvailable,
        [Description("AuthServerNotAvailableText")]
        ServerTimeout,
        [Description("AuthServerTimeoutText")]
        Exception,
        [Description("AuthServerTooManyRequestsText")]
        TooManyRequests,
        [Description("")]
        ServerMessage
    }
}
