using Braroro.Enums;

namespace TradeApp.TradingSystem.Interfaces;

/// <summary>
/// Defines a converter to the application's data.
/// </summary>
/// <typeparam name="T">The converted type from.</typeparam>
internal interface IAppDataAssetByTypeConvertable<out T>
{
    /// <summary>
    /// Converts the implemented object to the <typeparamref name="T"/> instance.
    /// </summary>
    /// <param name="type">The type of asset.</param>
    /// <returns>An converted instance to <typeparamref name="T"/>.</returns>
    T Convert(IExchange exchange, AssetType type);
}
