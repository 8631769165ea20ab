/*
 * Data-contract wrapper for the "teams" array, which starts empty rather than null so callers can
 * enumerate it safely.
 */
using System;
using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.BraroroLK.Teams
{
    #nullable enable

    [DataContract]
    internal sealed record class BraroroTeamsData
    {
        [DataMember(Name = "teams")] public BraroroTeam[] Teams { get; set; }


        public BraroroTeamsData()
        {
            Teams = Array.Empty<BraroroTeam>();
        }
    }
}
