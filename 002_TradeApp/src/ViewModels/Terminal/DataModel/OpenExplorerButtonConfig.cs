using Avalonia;

namespace TradeApp.ViewModels.Terminal.DataModel;

/// <summary>The parameter of the chart window's open button: the view model of the chart it opens for.</summary>
public class OpenExplorerButtonConfig : AvaloniaObject
{
    public static readonly StyledProperty<object?> ViewModelProperty =
        AvaloniaProperty.Register<OpenExplorerButtonConfig, object?>(nameof(ViewModel));

    public object? ViewModel
    {
        get => GetValue(ViewModelProperty);
        set => SetValue(ViewModelProperty, value);
    }
}
