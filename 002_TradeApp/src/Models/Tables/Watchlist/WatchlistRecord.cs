/*
 * One row of a watchlist grid bound to a Symbol. The constructor computes the key, the funding
 * countdown, the type label and the exchange name, icon and flag from TradingCore.ExchangeStorage.
 * Later market updates arrive through property setters that raise change notifications for the
 * view; LastPriceLong is converted to LastPrice through Symbol.GetRealPrice, and each
 * ChangePercent change recolors ChangePercentBrush. Funding values are read straight from Symbol,
 * so RaiseFundingInfoChanged has to be called after the symbol's funding data moves.
 * UpdateFundingTimeLeft can be called repeatedly and returns whether it raised a change for the
 * countdown text.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Media;
using TradeApp.Core.Utils;
using TradeApp.TradingSystem;
using TradeApp.TradingSystem.Extensions;
using TradeApp.Models.TradingSystem;
using TradeApp.ViewModels;
using Braroro.Enums;
using Braroro.Utils;

namespace TradeApp.Models.Tables.Watchlist;

internal sealed class WatchlistRecord : ViewModelBase
{
    private bool _favorite;
    private decimal? _changePercent;
    private long? _lastPriceLong;
    private decimal? _lastPrice;
    private string _exchangeName;
    private object? _exchangeIconPath;
    private long? _dealsCount;
    private decimal? _turnover;
    private DataGridRow _row;
    private SolidColorBrush _changePercentBrush;
    private string _symbolTypeTitle;
    private FavoriteGroupEnum _favoriteGroup;
    private decimal? _spreadPercent;
    private readonly bool _isBraroro;

    public WatchlistRecord(Symbol symbol)
    {
        _exchangeName = string.Empty;
        _changePercentBrush = ColorsUtility.ZeroValueBrush;
        _symbolTypeTitle = string.Empty;
        _fundingTimeLeftStr = string.Empty;

        Symbol = symbol;

        // Computed once; the key combines exchange, type and name, so it stays fixed while the row
        // lives.
        Key = GetKey(symbol);

        // Needs Symbol already assigned, since it reads NextFundingTime.
        UpdateFundingTimeLeft();

        SymbolTypeTitle = Symbol.Type.GetLabel();

        var exchange = TradingCore.ExchangeStorage[Symbol.Exchange];

        ExchangeType = exchange.Type;
        _exchangeName = exchange.Title;
        ExchangeIconPath = exchange.Icon;
        _isBraroro = exchange.IsBraroro;
    }

    public string Key { get; init; }

    public Symbol Symbol { get; }

    public int SymbolHash => Symbol.GetHashCode();

    public bool Favorite
    {
        get => _favorite;
        set => RaiseAndSetIfChanged(ref _favorite, value);
    }

    public string SymbolName => Symbol.Title;

    public string TickSizeFormat => Symbol.TickSizeFormatSeparated;

    public decimal? ChangePercent
    {
        get => _changePercent;
        set
        {
            // Returning early skips both the notification and the brush update when the value is
            // unchanged.
            if (_changePercent == value)
            {
                return;
            }

            _changePercent = value;
            RaisePropertyChanged(nameof(ChangePercent));
            // The brush is recomputed from the new value, so it always follows ChangePercent.
            UpdateChangePercentBrush();
        }
    }

    public long? LastPriceLong
    {
        get => _lastPriceLong;
        set
        {
            if (_lastPriceLong == value)
            {
                return;
            }

            _lastPriceLong = value;
            // Only the raw integer is compared; LastPriceLong raises no notification itself, while
            // the LastPrice setter does, and null clears LastPrice.
            LastPrice = _lastPriceLong == null ? null : Symbol.GetRealPrice(_lastPriceLong.Value);
        }
    }

    public decimal? LastPrice
    {
        get => _lastPrice;
        set => RaiseAndSetIfChanged(ref _lastPrice, value);
    }

    public string ExchangeName => _exchangeName;

    [NotMapped]
    public object? ExchangeIconPath
    {
        get => _exchangeIconPath;
        set => RaiseAndSetIfChanged(ref _exchangeIconPath, value);
    }

    [NotMapped] public bool IsBraroro => _isBraroro;

    public long? DealsCount
    {
        get => _dealsCount;
        set => RaiseAndSetIfChanged(ref _dealsCount, value);
    }

    public decimal? Turnover
    {
        get => _turnover;
        set => RaiseAndSetIfChanged(ref _turnover, value);
    }

    public DataGridRow Row
    {
        get => _row;
        set => _row = value;
    }

    public SolidColorBrush ChangePercentBrush
    {
        get => _changePercentBrush;
        set => RaiseAndSetIfChanged(ref _changePercentBrush, value);
    }

    public string SymbolTypeTitle
    {
        get => _symbolTypeTitle;
        set => RaiseAndSetIfChanged(ref _symbolTypeTitle, value);
    }

    public FavoriteGroupEnum FavoriteGroup
    {
        get => _favoriteGroup;
        set => RaiseAndSetIfChanged(ref _favoriteGroup, value);
    }

    public DefaultColor Color
    {
        // Both directions use the position in ColorsUtility.FavoriteGroupColorList, so group value
        // n pairs with the list's nth color.
        get => ColorsUtility.FavoriteGroupColorList[(int)_favoriteGroup];
        set => FavoriteGroup = (FavoriteGroupEnum)ColorsUtility.FavoriteGroupColorList.IndexOf(value);
    }

    public decimal? FundingPercent
    {
        get
        {
            const int percentMultiplier = 100;

            // Spot symbols show no funding value, while other types without a rate show 0; a rate
            // of 0.0001 gives 0.01.
            if (Symbol.Type == SymbolType.Spot)
            {
                return null;
            }

            return Symbol.FundingRate.HasValue
                ? Symbol.FundingRate * percentMultiplier
                : 0m;
        }
    }

    public long? FundingDate => Symbol.NextFundingTime;

    public decimal? SpreadPercent
    {
        get => _spreadPercent;
        set => RaiseAndSetIfChanged(ref _spreadPercent, value);
    }

    public string FundingTimeLeftStr
    {
        get => _fundingTimeLeftStr;
        // The private setter raises nothing; UpdateFundingTimeLeft raises the change itself after
        // each assignment.
        private set => _fundingTimeLeftStr = value;
    }

    public bool IsSubscribed { get; set; }

    public bool IsEmpty
    {
        get
        {
            // Checks exactly the four fields Clear resets; LastPrice and SpreadPercent are not
            // part of the test.
            return ChangePercent is null
                   && LastPriceLong is null
                   && DealsCount is null
                   && Turnover is null;
        }
    }

    internal ExchangeType ExchangeType { get; init; }

    internal static string GetKey(Symbol symbol) => GetKey(symbol.Exchange, symbol.Type, symbol.Name);

    /// <summary>
    /// Builds "&lt;exchange display name&gt;.&lt;symbol type&gt;.&lt;name&gt;", with the symbol
    /// type written by its enum ToString.
    /// </summary>
    internal static string GetKey(ExchangeType type, SymbolType sType, string symbolName) =>
        $"{type.GetDisplayName()}.{sType}.{symbolName}";

    internal void RaiseFundingInfoChanged()
    {
        RaisePropertyChanged(nameof(FundingPercent));
        RaisePropertyChanged(nameof(FundingDate));
        // The countdown is recomputed at once, because the next funding time may have changed.
        UpdateFundingTimeLeft();
    }

    internal void Clear()
    {
        ChangePercent = null;
        LastPriceLong = null;
        DealsCount = null;
        Turnover = null;
    }

    internal void UpdateChangePercentBrush()
    {
        // Null counts as sign 0, so it gets the same brush as a zero change.
        var sign = ChangePercent == null ? 0 : Math.Sign(ChangePercent.Value);
        ChangePercentBrush = sign switch
        {
            1 => ColorsUtility.PositiveValueBrush,
            -1 => ColorsUtility.NegativeValueBrush,
            _ => ColorsUtility.ZeroValueBrush
        };
    }

    /// <summary>
    /// Last minute count written to the countdown; it starts at 0.
    /// </summary>
    private long _prevFundingMins;
    private string _fundingTimeLeftStr;

    internal bool UpdateFundingTimeLeft()
    {
        if (!Symbol.NextFundingTime.HasValue)
        {
            // With no funding time the placeholder is set and raised on every call, which always
            // returns true.
            FundingTimeLeftStr = " — ";
            RaisePropertyChanged(nameof(FundingTimeLeftStr));
            return true;
        }

        var nowMs = TradingCore.GetFastUnixTimeMs();
        var ftTimeLeft = Symbol.NextFundingTime.Value - nowMs;

        // Past the funding time the text is cleared once; while it stays empty, later calls return
        // false without raising.
        if (ftTimeLeft <= 0)
        {
            if (string.IsNullOrWhiteSpace(_fundingTimeLeftStr))
            {
                return false;
            }

            FundingTimeLeftStr = string.Empty;
            RaisePropertyChanged(nameof(FundingTimeLeftStr));
            return true;
        }

        // Integer minutes plus one: 90_000 ms gives 1, then 2, and 30_000 ms gives 0, then 1, so a
        // remaining partial minute never shows as 00:00.
        ftTimeLeft /= 60_000;
        ftTimeLeft++;

        // Rebuilding only when the minute count moves limits notifications to about one per
        // minute.
        if (_prevFundingMins != ftTimeLeft)
        {
            _prevFundingMins = ftTimeLeft;
            // 125 minutes gives "02:05"; hh is the hours component only, so from 24 hours on the
            // days part is not shown.
            FundingTimeLeftStr = TimeSpan.FromMinutes(ftTimeLeft).ToString(@"hh\:mm", CultureInfo.InvariantCulture);
            RaisePropertyChanged(nameof(FundingTimeLeftStr));
            return true;
        }

        return false;
    }
}
