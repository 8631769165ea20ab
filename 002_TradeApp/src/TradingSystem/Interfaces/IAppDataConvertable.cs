namespace TradeApp.TradingSystem.Interfaces;

/// <summary>
/// Defines a converter.
/// </summary>
/// <typeparam name="T">The converted type.</typeparam>
internal interface IAppDataConvertable<out T>
{
    /// <summary>
    /// Converts the implemented object to the <typeparamref name="T"/> instance.
    /// </summary>
    /// <returns>An converted instance to <typeparamref name="T"/>.</returns>
    T Convert();
}

/// <summary>
/// Defines a converter to the application's data type (like <see cref="Symbol"/> or <see cref="Asset"/>) by using
/// <see cref="IExchange"/> with specific type (e.g. <see cref="SymbolType"/>).
/// </summary>
/// <typeparam name="T">The converted type.</typeparam>
internal interface IAppDataExchangeConvertable<out T>
{
    /// <summary>
    /// Converts the implemented object to the <typeparamref name="T"/> instance.
    /// </summary>
    /// <param name="exchange">
    /// The <see cref="IExchange"/> instance to get additional information required to convert.
    /// </param>
    /// <returns>An converted instance to <typeparamref name="T"/>.</returns>
    T Convert(IExchange exchange);
}
