using Avalonia.Controls;

namespace TradeApp.Controls.Settings;

public class ExchangeGlobalAutoTakeStopControl : UserControl
{
    public ExchangeGlobalAutoTakeStopControl()
    {
        InitializeComponent();
    }

	[System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.14.0")]
	[System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
	public void InitializeComponent(bool loadXaml = true)
	{
		if (loadXaml)
		{
			global::Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
			return;
		}
	}
}
