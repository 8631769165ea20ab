/*
 * A SymbolLayout that adds a favorite group, which is carried as a trailing "/n" integer segment
 * after the base layout string. The ToString overloads append the group's integer value to the
 * base ToString(name, type, exchange), and the string constructor reads the fourth '/'-separated
 * segment back.
 */
using System.Globalization;
using Braroro.Enums;
using TradeApp.Models.Configuration;
using TradeApp.Models.TradingSystem;

namespace TradeApp.Models.Tables.Watchlist;

internal sealed class WatchlistSymbolLayout : SymbolLayout
{
    public WatchlistSymbolLayout(Symbol symbol)
        : base(symbol)
    {
    }

    public WatchlistSymbolLayout(string layoutString)
        : base(layoutString)
    {
        // Takes the fourth '/'-separated segment; a string with fewer than four segments throws
        // IndexOutOfRangeException.
        var fav = layoutString.Split('/')[3];

        // A segment that does not parse leaves favVal at 0, so the layout falls back to group
        // value 0.
        _ = int.TryParse(fav, CultureInfo.InvariantCulture, out var favVal);

        _favoritesGroup = (FavoriteGroupEnum)favVal;
    }

    public WatchlistSymbolLayout(string name, SymbolType type, ExchangeType exchange) 
        : base(name, type, exchange)
    {
    }

    public WatchlistSymbolLayout(string name, SymbolType type, ExchangeType exchange, FavoriteGroupEnum favorite) 
        : base(name, type, exchange)
    {
        FavoriteGroup = favorite;
    }


    private FavoriteGroupEnum _favoritesGroup;

    public FavoriteGroupEnum FavoriteGroup
    {
        get => _favoritesGroup;
        set => _favoritesGroup = value;
    }


    public static string ToString(WatchlistRecord record)
    {
        return ToString(record.Symbol, record.FavoriteGroup);
    }


    public static string ToString(Symbol symbol, FavoriteGroupEnum favorite)
    {
        return ToString(symbol.Name, symbol.Type, symbol.Exchange, favorite);
    }

    public static string ToString(string name, SymbolType type, ExchangeType exchange, FavoriteGroupEnum favorite)
    {
        // For group value 2 this appends "/2" to the base layout string.
        return $"{ToString(name, type, exchange)}/{(int)favorite}";
    }

    public override string ToString()
    {
        return ToString(Name, Type, Exchange, FavoriteGroup);
    }
}
