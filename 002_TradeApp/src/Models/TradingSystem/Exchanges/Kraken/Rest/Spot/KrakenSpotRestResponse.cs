using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization.Json;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Kraken.REST.Spot;

/// <summary>
/// Base class for the Kraken API responses.
/// </summary>
internal class KrakenSpotRestResponse(){    
    /// <summary>
    /// List of error messages
    /// </summary>
    [global::System.Runtime.Serialization.DataMemberAttribute(Name = "error")]
    public string[] Error
    {
        get;
        set;
    } = [];
}

/// <summary>
/// Result of the kraken response.
/// </summary>
internal sealed class KrakenSpotRestResponse<T> : KrakenSpotRestResponse
{
    /// <summary>
    /// Operation result
    /// </summary>
    [global::System.Runtime.Serialization.DataMemberAttribute(Name = "result")]
    public T Result
    {
        get;
        set;
    } = default!;
}
