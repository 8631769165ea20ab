/*
 * Wraps a single numeric time value from a cloud config response.
 */
using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.BraroroLK.CloudConfig.REST;

public record struct BraroroCloudConfigTimeResponse
{
    [DataMember(Name = "time")]
    public long Time { get; set; }
}
