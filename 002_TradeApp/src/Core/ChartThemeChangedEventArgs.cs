using Avalonia.Controls;
using System;

namespace TradeApp.Core;

/// <summary>
/// Аргументы события на изменение темы оформления у графиков.
/// </summary>
/// <param name="resources"> Коллекция ресурсов. </param>
internal sealed class ChartThemeChangedEventArgs(IThemeVariantProvider resources) : EventArgs
{
    /// <summary>
    /// Коллекция ресурсов.
    /// </summary>
    public IThemeVariantProvider Resources => resources;
}
