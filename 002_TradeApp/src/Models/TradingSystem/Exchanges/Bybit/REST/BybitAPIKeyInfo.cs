/*
 * Describes one API key record by mapping the JSON fields id, apiKey, permissions and readOnly
 * onto properties.
 */
namespace TradeApp.Models.TradingSystem.Exchanges.Bybit.REST;

using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;

[SuppressMessage( "ReSharper", "ClassCanBeSealed.Local" )]
internal sealed record BybitAPIKeyInfo
{
    [DataMember( Name = "id" )]
    public string Id { get; set; } = string.Empty;
    
    [DataMember(Name = "apiKey")]
    public string ApiKey { get; set; } = string.Empty;
    
    [DataMember( Name = "permissions" )]
    public BybitPermissions? Permissions { get; set; }
    /// <summary>
    /// Kept as the raw integer from the response, since nothing here converts it to a boolean.
    /// </summary>
    [DataMember( Name = "readOnly" )]
    public int ReadOnly { get; set; }
}
