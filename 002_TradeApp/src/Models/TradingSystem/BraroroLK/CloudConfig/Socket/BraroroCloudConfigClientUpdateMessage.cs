/*
 * Carries the version pair for a client config update, serialized as prev_version and new_version,
 * where only the new version may be null.
 */
using TradeApp.Core;
using TradeApp.Core.Converters.JSON;
using SpanJson;
using System;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;


namespace TradeApp.Models.TradingSystem.BraroroLK.CloudConfig.Socket;

[Serializable]
public record struct BraroroCloudConfigClientUpdateMessage
{
    [DataMember(Name = "prev_version")]
    public long PrevVersion { readonly get; set; }

    [DataMember(Name = "new_version")]
    public long? NewVersion { readonly get; set; }
}
