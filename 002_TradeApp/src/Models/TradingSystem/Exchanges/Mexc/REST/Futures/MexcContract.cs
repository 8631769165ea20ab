using System.Runtime.Serialization;
using SpanJson;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Mexc.REST.Futures;

/// <summary>
/// One contract of the contract detail reply (/api/v1/contract/detail); quantities are in
/// contracts of ContractSize base units, and the state is a MexcContractStatus code.
/// </summary>
internal sealed record MexcContract
{
    [DataMember(Name = "symbol")]
    [JsonCustomSerializer(typeof(SpanStringPoolConverter))]
    public string Symbol { get; set; } = string.Empty;

    [DataMember(Name = "baseCoin")]
    public string BaseAsset { get; set; } = string.Empty;

    [DataMember(Name = "quoteCoin")]
    public string QuoteAsset { get; set; } = string.Empty;

    [DataMember(Name = "contractSize")]
    public decimal ContractSize { get; set; }

    [DataMember(Name = "priceUnit")]
    public decimal PriceStep { get; set; }

    [DataMember(Name = "volUnit")]
    public decimal VolumeStep { get; set; }

    [DataMember(Name = "minVol")]
    public decimal MinQuantity { get; set; }

    [DataMember(Name = "maxVol")]
    public decimal MaxQuantity { get; set; }

    [DataMember(Name = "state")]
    public int Status { get; set; }

    [DataMember(Name = "isHidden")]
    public bool IsHidden { get; set; }

    [DataMember(Name = "openingTime")]
    public long? OpeningTime { get; set; }
}
