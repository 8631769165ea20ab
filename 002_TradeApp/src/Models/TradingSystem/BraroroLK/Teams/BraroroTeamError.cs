/*
 * Data-contract error returned for team operations, carrying a message, an optional block time and
 * optional team UUIDs. Uuid and Content start empty, so they are not null when absent.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.BraroroLK.Teams
{
    #nullable enable

    [DataContract]
    internal sealed record class BraroroTeamError
    {
        [DataMember(Name = "uuid")]         public string   Uuid        { get; set; }
        [DataMember(Name = "content")]      public string   Content     { get; set; }
        [DataMember(Name = "block_time")]   public int?     BlockTime   { get; set; }
        [DataMember(Name = "team_uuids")]   public IEnumerable<string>? Teams { get; set; }


        public BraroroTeamError()
        {
            Uuid    = string.Empty;
            Content = string.Empty;
        }


        public override string ToString()
        {
            // The block time is appended only when it is positive: content "Blocked" with 30 gives
            // "Blocked (30s)", while null or 0 gives just the content.
            if (BlockTime.HasValue && BlockTime.Value > 0)
            {
                return $"{Content} ({BlockTime.Value}s)";
            }

            return Content;
        }
    }
}
