using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Markup.Xaml;
using TradeApp.ViewModels.Controls.DOM.Settings;

namespace TradeApp;

public class ThemeWindow : Window
{
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.3.0")]
    internal Grid DOMSettings;

    public ThemeWindow()
    {
        InitializeComponent();

        DataContext = new ThemeWindowViewModel();
    }

    private void OnBorderDOMSettingsPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        BeginMoveDrag(e);
    }
    [ExcludeFromCodeCoverage]
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.3.0")]
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
            AvaloniaXamlLoader.Load(this);
        var nameScope = this.FindNameScope();
        DOMSettings = nameScope?.Find<Grid>("DOMSettings");
    }
}
