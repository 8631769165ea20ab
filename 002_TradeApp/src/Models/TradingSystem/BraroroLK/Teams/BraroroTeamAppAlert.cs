/*
 * Turns a received team alert into a display-ready record by copying its identifiers, text and
 * values, looking up the team title and trading symbol in the shared TradingCore stores, and
 * pre-formatting price and volume text. All of this runs once in the constructor, so TeamTitle and
 * the formatted strings stay as they were when the record was built.
 */
using System;
using Braroro.Enums;
using Braroro.Utils;
using TradeApp.Core.Utils;
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.TradingSystem;

namespace TradeApp.Models.TradingSystem.BraroroLK.Teams
{
    #nullable enable

    internal sealed record class BraroroTeamAppAlert
    {
        public DateTime Date { get; init; }
        public string Uuid { get; init; }
        public string UserUuid { get; init; }
        public string TeamUuid { get; init; }
        public string TeamTitle { get; init; }

        public string Content { get; init; }
        public Symbol? Symbol { get; init; }
        public string Timeframe { get; init; }
        public BraroroTeamAlertType Type { get; init; }
        public decimal? Price { get; init; }
        public decimal? Volume { get; init; }
        public string? PriceString { get; init; }
        public string? VolumeString { get; init; }
        public bool VolumeUsd { get; init; }
        public bool Self { get; init; }


        public BraroroTeamAppAlert(BraroroTeamAlert braroroAlert)
        {
            Uuid            = string.Empty;
            UserUuid        = string.Empty;
            TeamUuid        = string.Empty;
            TeamTitle       = string.Empty;
            Content         = string.Empty;

            Content         = braroroAlert.Content;
            Uuid            = braroroAlert.Uuid;
            UserUuid        = braroroAlert.SenderId;
            TeamUuid        = braroroAlert.TeamUuid;

            var team        = TradingCore.BraroroLK.BraroroTeams.GetTeam(braroroAlert.TeamUuid);

            // If the team lookup returns null, the title falls back to the raw team UUID.
            TeamTitle       = team?.Title ?? braroroAlert.TeamUuid;

            // A missing alert type counts as REGULAR, and a missing USD flag below counts as
            // false.
            Type            = braroroAlert.Type ?? BraroroTeamAlertType.REGULAR;
            Date            = braroroAlert.Date;

            Timeframe       = braroroAlert.Timeframe;
            Price           = braroroAlert.Price;
            Volume          = braroroAlert.Volume;
            VolumeUsd       = braroroAlert.VolumeUsd ?? false;

            // With no exchange given, Symbol, PriceString and VolumeString all stay null.
            if (!string.IsNullOrEmpty(braroroAlert.Exchange))
            {
                var exchangeType    = ExchangeTypeUtility.FromLK(braroroAlert.Exchange);
                // Only the exact lowercase "spot" selects Spot; any other section, including
                // "Spot" or null, maps to Future.
                var symbolType      = string.Equals(braroroAlert.Section, "spot", StringComparison.Ordinal) ? SymbolType.Spot : SymbolType.Future;

                Symbol              = TradingCore.ExchangeStorage[exchangeType].SymbolStorage[braroroAlert.SymbolName, symbolType];

                if (Symbol != null)
                {
                    // Both values are needed for the text, so if either is null both strings stay
                    // null even when the symbol was found.
                    if (Price != null && Volume != null)
                    {
                        PriceString     = TextUtility.ValueToText(Symbol.GetLongPrice(Price.Value), Symbol.TickSizeCount, false, Symbol.TickSizeCount, true);
                        var qtyStr      = TextUtility.ValueToText(Symbol.GetLongQuantity(Volume.Value), Symbol.StepSizeCount, true, 1);

                        // For a USD volume, a quantity text of "10" becomes "$ 10".
                        VolumeString    = VolumeUsd ? $"$ {qtyStr}" : qtyStr;
                    }
                }
            }

            Self            = braroroAlert.Self;
        }
    }
}
