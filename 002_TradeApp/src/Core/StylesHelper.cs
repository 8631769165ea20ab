using System.Linq;
using Avalonia;
using TradeApp.Core.Serialization;

namespace TradeApp.Core;

/// <summary>
/// Makes sure the icon geometries that the views name by key (Path.Data="{StaticResource close-small}")
/// are in the application's resources: the icon dictionary (DefaultAssetResolver) that App.axaml
/// merges, added once when the application does not hold it yet.
/// </summary>
internal static class StylesHelper
{
    internal static void InitializeIconResources()
    {
        if (Application.Current?.Resources is not { } resources) return;
        if (!resources.MergedDictionaries.OfType<DefaultAssetResolver>().Any())
            resources.MergedDictionaries.Add(new DefaultAssetResolver());
    }
}
