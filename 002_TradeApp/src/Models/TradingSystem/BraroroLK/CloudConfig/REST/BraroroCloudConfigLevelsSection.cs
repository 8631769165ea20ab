/*
 * JSON model for the levels section of the cloud config settings payload: an enabled flag plus an
 * optional version.
 */
using System.Runtime.Serialization;
using SpanJson;
using TradeApp.Core.Converters.JSON;

namespace TradeApp.Models.TradingSystem.BraroroLK.CloudConfig.REST;

public record struct BraroroCloudConfigLevelsSection
{
    [DataMember(Name = "enabled")]
    public bool Enabled { get; set; }

    /// <summary>
    /// Nullable, and read and written through a custom converter instead of the serializer's
    /// default long handling.
    /// </summary>
    [DataMember(Name = "version")]
    [JsonCustomSerializer(typeof(SpanNullableCloudConfigVersionConverter))] 
    public long? Version { get; set; }
}
