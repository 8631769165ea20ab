using Avalonia;
using ReactiveUI;

namespace TradeApp.Windows;

/// <summary>
/// A themed window that hosts a view model: ViewModel and DataContext follow each other, as in
/// ReactiveUI's ReactiveWindow.
/// </summary>
public class TradeAppBaseHostWindow<TViewModel> : BaseWindow, IViewFor<TViewModel> where TViewModel : class
{
    public static readonly StyledProperty<TViewModel?> ViewModelProperty =
        AvaloniaProperty.Register<TradeAppBaseHostWindow<TViewModel>, TViewModel?>(nameof(ViewModel));

    public TradeAppBaseHostWindow()
    {
        // A view model set in either place shows in the other.
        this.GetObservable(DataContextProperty).Subscribe(value => ViewModel = value as TViewModel);
        this.GetObservable(ViewModelProperty).Subscribe(value =>
        {
            if (value is not null && !ReferenceEquals(DataContext, value))
                DataContext = value;
        });
    }

    public TViewModel? ViewModel
    {
        get => GetValue(ViewModelProperty);
        set => SetValue(ViewModelProperty, value);
    }

    object? IViewFor.ViewModel
    {
        get => ViewModel;
        set => ViewModel = (TViewModel?)value;
    }
}
