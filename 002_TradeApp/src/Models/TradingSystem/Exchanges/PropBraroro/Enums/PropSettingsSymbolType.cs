/*
 * Prop symbol settings kinds, where each Description holds the step size as text, for example
 * "0.05" for Step005; Futures uses "FUT" and Default has no Description.
 */
using System.ComponentModel;

namespace TradeApp.Models.TradingSystem.Exchanges.PropBraroro.Enums;

internal enum PropSettingsSymbolType
{
    Default,
    [Description("0.01")]
    Step001,
    [Description("0.02")]
    Step002,
    [Description("0.05")]
    Step005,
    [Description("0.10")]
    Step010,
    [Description("0.20")]
    Step020,
    [Description("0.50")]
    Step050,
    [Description("1")]
    Step1,
    [Description("2")]
    Step2,
    [Description("5")]
    Step5,
    [Description("10")]
    Step10,
    [Description("20")]
    Step20,
    [Description("50")]
    Step50,
    [Description("FUT")]
    Futures
}
