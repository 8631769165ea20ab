/*
 * Holds one tradable symbol's identity (name, exchange and type codes) and its trading rules
 * (price, quantity, leverage and fee limits), with a title and a hash that are each computed once
 * on first read and then cached. The typed constructor fills defaults and computes the hash at
 * once, while the parameterless one leaves everything to setters and defers the hash to the first
 * HashCode read. IsEquals compares only the trading parameters, Clone copies every property into a
 * new instance with a given ModifyState, and ToProtoSymbol maps the symbol onto the Symbol
 * message.
 */
using TradeApp.Models.TradingSystem;
using Braroro.Enums;

namespace Braroro;

public class LightSymbol
{
    /// <summary>
    /// Zero means "not yet computed", so a combined hash that really is zero gets recomputed on
    /// every read.
    /// </summary>
    private int _hashCode;
    /// <summary>
    /// Stays null until Title is first read or set; the getter then fills it.
    /// </summary>
    private string? _title;

    public LightSymbol(
        string name,
        ExchangeType exchange,
        SymbolType type)
    {
        // The parameterless path skips these defaults, so a deserialized symbol starts with
        // ContractValue null and all leverage values at 0 unless they are set.
        ContractValue = 0;
        MinLeverage = -1;
        MaxLeverage = -1;
        LeverageStep = 1;
        Name = name;
        // Enums are kept as raw uint codes; Title only checks whether Type equals 0.
        Exchange = (uint)exchange;
        Type = (uint)type;
        TranslatedBaseAsset = string.Empty;
        IsBrowserOnly = false;
        // Name, Exchange and Type are all set above, so the hash reflects them; setting them later
        // does not refresh the cached hash.
        UpdateHashCode();
    }

    public LightSymbol()
    {
        //used for serialization
    }

    public string Title
    {
        // Example: with Type 0, BaseAsset "BTC" and QuoteAsset "USDT" this yields "BTC/USDT", and
        // any other Type yields "BTCUSDT". A null asset interpolates as empty, and the result is
        // cached, so later asset changes do not show unless Title is set.
        get => _title ??= Type == 0 ? $"{BaseAsset}/{QuoteAsset}" : $"{BaseAsset}{QuoteAsset}";
        set => _title = value;
    }

    public int HashCode
    {
        get
        {
            if (_hashCode == 0) UpdateHashCode();
            return _hashCode;
        }
    }

    public string Name { get; set; } = string.Empty;
    public uint Exchange { get; set; }
    public uint Type { get; set; }
    public uint AssetType { get; set; }
    public uint MarketRegion { get; set; }
    public bool IsRWA { get; set; }
    public uint ContractType { get; set; }

    public string? BaseAsset { get; set; } = string.Empty;

    public string? QuoteAsset { get; set; } = string.Empty;

    public ulong AllowedOrderTypes { get; set; }
    public decimal TickSize { get; set; }
    public decimal MaxPrice { get; set; }
    public decimal MinPrice { get; set; }
    public decimal StepSize { get; set; }
    public decimal MaxQuantity { get; set; }
    public decimal MinQuantity { get; set; }
    public decimal MarketMaxQuantity { get; set; }
    public decimal MultiplierDown { get; set; }
    public decimal MultiplierUp { get; set; }
    public decimal MinNotional { get; set; }
    public uint ExchangeState { get; set; }
    public int ModifyState { get; set; }
    public long ListingTime { get; set; }
    public decimal? ContractValue { get; set; }
    public decimal MinLeverage { get; set; }
    public decimal MaxLeverage { get; set; }
    public decimal LeverageStep { get; set; }
    public decimal FundingRate { get; set; }
    public decimal TakerFeeRate { get; set; }
    public long FundingInterval { get; set; }
    public decimal KCoef { get; set; }
    public bool IsBrowserOnly { get; set; }
    public int Index { get; set; }
    public string TranslatedBaseAsset { get; set; } = string.Empty;
    
    /// <summary>
    /// Name, Exchange, Type, the asset strings, Title, FundingRate, ModifyState and
    /// TranslatedBaseAsset are not compared. Decimals compare by value, so 1.0 equals 1.00.
    /// ListingTime only matters when either ExchangeState is 0, and a null compared throws.
    /// </summary>
    public bool IsEquals(LightSymbol compared) =>
        ContractType == compared.ContractType &&
        AssetType == compared.AssetType &&
        MarketRegion == compared.MarketRegion &&
        IsRWA == compared.IsRWA &&
        ExchangeState == compared.ExchangeState &&
        AllowedOrderTypes == compared.AllowedOrderTypes &&
        MarketMaxQuantity == compared.MarketMaxQuantity &&
        MaxPrice == compared.MaxPrice &&
        MaxQuantity == compared.MaxQuantity &&
        MinNotional == compared.MinNotional &&
        MinPrice == compared.MinPrice &&
        MinQuantity == compared.MinQuantity &&
        MultiplierDown == compared.MultiplierDown &&
        MultiplierUp == compared.MultiplierUp &&
        StepSize == compared.StepSize &&
        TickSize == compared.TickSize &&
        ContractValue == compared.ContractValue &&
        MinLeverage == compared.MinLeverage &&
        MaxLeverage == compared.MaxLeverage &&
        LeverageStep == compared.LeverageStep &&
        TakerFeeRate == compared.TakerFeeRate &&
        FundingInterval == compared.FundingInterval &&
        KCoef == compared.KCoef &&
        (ListingTime == compared.ListingTime || ExchangeState != 0 && compared.ExchangeState != 0) &&
        IsBrowserOnly == compared.IsBrowserOnly &&
        Index == compared.Index;

    /// <summary>
    /// Title is read through its getter, so an uncomputed title is built and cached on the source
    /// and then copied as a fixed value. The clone's hash is not copied; it is rebuilt lazily from
    /// the same Name, Exchange and Type, giving the same value within the process.
    /// </summary>
    internal LightSymbol Clone(int modifyState) =>
        new()
        {
            ModifyState = modifyState,
            AllowedOrderTypes = AllowedOrderTypes,
            Type = Type,
            Exchange = Exchange,
            Name = Name,
            BaseAsset = BaseAsset,
            ContractType = ContractType,
            AssetType = AssetType,
            MarketRegion = MarketRegion,
            IsRWA = IsRWA,
            ExchangeState = ExchangeState,
            MarketMaxQuantity = MarketMaxQuantity,
            MaxPrice = MaxPrice,
            MaxQuantity = MaxQuantity,
            MinNotional = MinNotional,
            MinPrice = MinPrice,
            MinQuantity = MinQuantity,
            MultiplierDown = MultiplierDown,
            MultiplierUp = MultiplierUp,
            QuoteAsset = QuoteAsset,
            StepSize = StepSize,
            TickSize = TickSize,
            ListingTime = ListingTime,
            Title = Title,
            ContractValue = ContractValue,
            MinLeverage = MinLeverage,
            MaxLeverage = MaxLeverage,
            LeverageStep = LeverageStep,
            FundingRate = FundingRate,
            TakerFeeRate = TakerFeeRate,
            FundingInterval = FundingInterval,
            KCoef = KCoef,
            IsBrowserOnly = IsBrowserOnly,
            Index = Index,
            TranslatedBaseAsset = TranslatedBaseAsset
        };

    /// <summary>
    /// In the default unchecked context a negative ModifyState wraps when cast, so -1 becomes
    /// 4294967295. Null strings become empty and a null ContractValue becomes 0.
    /// </summary>
    internal Symbol ToProtoSymbol() => new()
    {
        ModifyState = (uint)ModifyState,
        AllowedOrderTypes = AllowedOrderTypes,
        Type = Type,
        Exchange = Exchange,
        Name = Name ?? string.Empty,
        BaseAsset = BaseAsset ?? string.Empty,
        QuoteAsset = QuoteAsset ?? string.Empty,
        Title = Title ?? string.Empty,
        ContractType = ContractType,
        AssetType = AssetType,
        MarketRegion = MarketRegion,
        IsRWA = IsRWA,
        ExchangeState = ExchangeState,
        MarketMaxQuantity = MarketMaxQuantity,
        MaxPrice = MaxPrice,
        MaxQuantity = MaxQuantity,
        MinNotional = MinNotional,
        MinPrice = MinPrice,
        MinQuantity = MinQuantity,
        MultiplierDown = MultiplierDown,
        MultiplierUp = MultiplierUp,
        StepSize = StepSize,
        TickSize = TickSize,
        ListingTime = ListingTime,
        ContractValue = ContractValue ?? 0,
        MinLeverage = MinLeverage,
        MaxLeverage = MaxLeverage,
        LeverageStep = LeverageStep,
        FundingRate = FundingRate,
        TakerFeeRate = TakerFeeRate,
        FundingInterval = FundingInterval,
        KCoef = KCoef,
        IsBrowserOnly = IsBrowserOnly,
        Index = Index,
        TranslatedBaseAsset = TranslatedBaseAsset ?? string.Empty
    };

    /// <summary>
    /// The type is fully qualified because inside this class the name HashCode refers to the
    /// property. String hashing is randomized per process, so this value is not stable across runs.
    /// </summary>
    private void UpdateHashCode() =>
        _hashCode = System.HashCode.Combine(Name, Exchange, Type);
}
