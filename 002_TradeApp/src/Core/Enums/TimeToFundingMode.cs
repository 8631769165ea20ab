/*
 * Time-to-funding setting: not set, or fifteen or five minutes before funding.
 */
using System.ComponentModel;

namespace TradeApp.Core.Enums
{
    public enum TimeToFundingMode
    {
        [Description("TimeToFundingNotSet")]
        NotSet,
        [Description("TimeToFunding15Minutes")]
        Before15Minutes,
        [Description("TimeToFunding5Minutes")]
        Before5Minutes
    }
}
