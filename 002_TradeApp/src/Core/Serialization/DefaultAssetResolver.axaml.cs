using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace TradeApp.Core.Serialization;

/// <summary>The icon geometries, by key (DefaultAssetResolver.axaml).</summary>
public partial class DefaultAssetResolver : ResourceDictionary
{
    public DefaultAssetResolver()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
