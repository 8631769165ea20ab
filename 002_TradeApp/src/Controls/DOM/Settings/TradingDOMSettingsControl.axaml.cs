using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using TradeApp.Core.Localization;
using TradeApp.Windows.DOM;
using TradeApp.ViewModels.Controls.DOM.Settings;

namespace TradeApp.Controls.DOM.Settings;

internal sealed class TradingDOMSettingsControl : TradeAppReactiveUserControl<TradingDOMSettingsViewModel>
{
    private DOMWindow owner = null!;

    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.3.0")]
    internal Grid AutoStopSettings;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.3.0")]
    internal NumericUpDownExtended AutoStopNud;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.3.0")]
    internal Grid AutoTakeSettings;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.3.0")]
    internal NumericUpDownExtended AutoTakeNud;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.3.0")]
    internal NumericUpDownExtended TriggerOrderSlippageNud;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.3.0")]
    internal NumericUpDownHintable LimitOrderRangeNud;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.3.0")]
    internal NumericUpDownExtended StopOrderSlippageNud;

    public TradingDOMSettingsControl()
    {
        InitializeComponent();
    }

    internal DOMWindow Owner
    {
        get => owner;
        set
        {
            if (value == null || (owner != null && owner.Equals(value)))
                return;

            DataContext = value.ViewModel == null ? null : new TradingDOMSettingsViewModel(value.ViewModel.UserSettings.TradingConfig, value.ViewModel.Symbol);

            owner = value;
        }
    }
    private void OnUnitToggleChanged(object sender, RoutedEventArgs e)
    {
        if (!(sender is ToggleButton toggleButton) || Owner == null)
            return;

        string? content = (toggleButton.Content as TextBlock)?.Text;
        var isPercent = content is "%" or "$";

        if (toggleButton.Tag is NumericUpDownHintable numericUpDownHintable)
        {
            if (isPercent)
            {
                numericUpDownHintable.Increment = .1m;
                numericUpDownHintable.ParsingNumberStyle = NumberStyles.Any;
                var num = numericUpDownHintable.Number ?? 0;

                if (!numericUpDownHintable.Number.HasValue)
                    numericUpDownHintable.Number = num;
            }
            else
            {
                numericUpDownHintable.Increment = 1;
                numericUpDownHintable.ParsingNumberStyle = NumberStyles.Integer;
                numericUpDownHintable.Number = (long)(numericUpDownHintable.Number ?? 0);
            }
        }
        else if (toggleButton.Tag is NumericUpDownExtended numericUpDownExtended)
        {
            if (isPercent)
            {
                numericUpDownExtended.Increment = .1m;
                numericUpDownExtended.ParsingNumberStyle = NumberStyles.Any;
                var num = numericUpDownExtended.Value ?? 0;

                if (!numericUpDownExtended.Value.HasValue)
                    numericUpDownExtended.Value = num;
            }
            else
            {
                numericUpDownExtended.Increment = 1;
                numericUpDownExtended.ParsingNumberStyle = NumberStyles.Integer;
                numericUpDownExtended.Value = (long)(numericUpDownExtended.Value ?? 0);
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.3.0")]
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    public void InitializeComponent([global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("Trimming", "IL2026:Members annotated with 'RequiresUnreferencedCodeAttribute' require dynamic access otherwise can break functionality when trimming application code", Justification = "Anything that is urooted by ResourceInclude is by definition unrooted since it's a markup markup file.")]global::System.Boolean loadXaml = true)
    {
        if (loadXaml)
        {
            AvaloniaXamlLoader.Load(this);
        }
        var nameScope = Avalonia.Controls.NameScopeExtensions.FindNameScope(this);
        AutoStopSettings = nameScope?.Find<Avalonia.Controls.Grid>("AutoStopSettings");
        AutoStopNud = nameScope?.Find<NumericUpDownExtended>("AutoStopNud");
        AutoTakeSettings = nameScope?.Find<Avalonia.Controls.Grid>("AutoTakeSettings");
        AutoTakeNud = nameScope?.Find<NumericUpDownExtended>("AutoTakeNud");
        TriggerOrderSlippageNud = nameScope?.Find<NumericUpDownExtended>("TriggerOrderSlippageNud");
        LimitOrderRangeNud = nameScope?.Find<NumericUpDownHintable>("LimitOrderRangeNud");
        StopOrderSlippageNud = nameScope?.Find<NumericUpDownExtended>("StopOrderSlippageNud");
    }
}
