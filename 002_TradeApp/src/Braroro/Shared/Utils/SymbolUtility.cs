using System.Globalization;
using Braroro.Enums;

namespace Braroro.Shared.Utils;

/// <summary>
/// Symbol rules shared by the exchange mappers and the symbol search: contract sizes, quote order
/// and the asset type of a symbol type.
/// </summary>
internal static class SymbolUtility
{
    private static readonly string[] PreferredQuotes = ["USDT", "USDC", "USD"];

    /// <summary>
    /// The decimal separator of the current culture, for text that decimal.Parse reads in it.
    /// </summary>
    public static string NumberDecimalSeparator => CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;

    /// <summary>
    /// A quantity in contracts as a quantity of the base asset; without a contract value it stays as it is.
    /// </summary>
    public static decimal ApplyContractValue(this decimal quantity, decimal? contractValue)
        => contractValue is > 0 ? quantity * contractValue.Value : quantity;

    /// <summary>
    /// Lower comes first: the dollar quotes in their order, then every other quote.
    /// </summary>
    public static int GetQuotePriority(string? quote)
    {
        int index = Array.FindIndex(PreferredQuotes, item => string.Equals(item, quote, StringComparison.OrdinalIgnoreCase));
        return index < 0 ? PreferredQuotes.Length : index;
    }

    /// <summary>
    /// True where the symbol type and the asset type name the same market (spot, futures, unified).
    /// </summary>
    public static bool AssetTypeEqual(SymbolType symbolType, AssetType assetType)
        => symbolType switch
        {
            SymbolType.Spot => assetType == AssetType.Spot,
            SymbolType.Future => assetType == AssetType.Future,
            SymbolType.Unified => assetType == AssetType.Unified,
            _ => false
        };
}
