using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace TradeApp.Windows.DOM.Indicators;
/// <summary>
/// View model behind a small order-indicator popup; exactly one of the four state flags is true for
/// Stop, Trigger, SlTp, Close and AltClose, and none for any other state.
/// </summary>
internal sealed class IndicatorWindowViewModel : TradeApp.ViewModels.ViewModelBase
{
    private Avalonia.Media.IImmutableSolidColorBrush _textColor;
    private bool _isSLTP;
    private bool _isClose;
    private bool _isStop;
    private bool _isTrigger;
    private int _height;
    private SizeToContent _sizeToContent;

    /// <summary>
    /// Backing field for <see cref="SLBackground"/>.
    /// </summary>
    private readonly Avalonia.Media.SolidColorBrush _sLBackground;
    /// <summary>
    /// Backing field for <see cref="TPBackground"/>.
    /// </summary>
    private readonly Avalonia.Media.SolidColorBrush _tPBackground;
    /// <summary>
    /// Backing field for <see cref="LimitOrderBackground"/>.
    /// </summary>
    private readonly Avalonia.Media.SolidColorBrush _limitOrderBackground;



    public IndicatorWindowViewModel(IndicatorState indicator)
    {
        // Overwritten on the next line; the constructor leaves all four flags the same as
        // UpdateState would for the same state.
        _isSLTP = true;
        IsSLTP = indicator == IndicatorState.SlTp;
        IsClose = indicator is IndicatorState.Close or IndicatorState.AltClose;
        IsStop = indicator == IndicatorState.Stop;
        IsTrigger = indicator == IndicatorState.Trigger;
        TextColor = Avalonia.Media.Brushes.Black;
        SLBackground = new SolidColorBrush(TradeApp.ViewModels.Docking.Documents.DomViewModel.DefaultSettings.SLIndicatorBackColor);
        TPBackground = new SolidColorBrush(TradeApp.ViewModels.Docking.Documents.DomViewModel.DefaultSettings.TPIndicatorBackColor);
        LimitOrderBackground = new SolidColorBrush(TradeApp.ViewModels.Docking.Documents.DomViewModel.DefaultSettings.LimitIndicatorBackgroundColor);

        // macOS gets a fixed 18 px height and sizes only height to content; elsewhere 20 px and
        // both dimensions follow content.
        if (Core.ProgramCore.IsMacOS)
        {
            Height = 18;
            SizeToContent = SizeToContent.Height;
        }
        else
        {
            Height = 20;
            SizeToContent = SizeToContent.WidthAndHeight;
        }
    }


    /// <summary>
    /// Gets the color of the text.
    /// </summary>
    public Avalonia.Media.IImmutableSolidColorBrush TextColor { get => _textColor; private set => _textColor = value; }


    /// <summary>
    /// Gets a value indicating whether this instance is sltp.
    /// </summary>
    public bool IsSLTP { get => _isSLTP; private set => _isSLTP = value; }


    /// <summary>
    /// Gets a value indicating whether this instance is close.
    /// </summary>
    public bool IsClose { get => _isClose; private set => _isClose = value; }


    /// <summary>
    /// Gets a value indicating whether this instance is stop.
    /// </summary>
    public bool IsStop { get => _isStop; private set => _isStop = value; }
    public bool IsTrigger { get => _isTrigger; private set => _isTrigger = value; }


    /// <summary>
    /// Gets the height.
    /// </summary>
    public int Height { get => _height; private set => _height = value; }


    /// <summary>
    /// Gets how the window sizes to its content.
    /// </summary>
    public SizeToContent SizeToContent { get => _sizeToContent; private set => _sizeToContent = value; }


    /// <summary>
    /// Gets the background of SL.
    /// </summary>
    public Avalonia.Media.SolidColorBrush SLBackground { get => _sLBackground; init => _sLBackground = value; }

    /// <summary>
    /// Gets the background of TP.
    /// </summary>
    public Avalonia.Media.SolidColorBrush TPBackground { get => _tPBackground; init => _tPBackground = value; }

    /// <summary>
    /// Gets the background of the item.
    /// </summary>
    public Avalonia.Media.SolidColorBrush LimitOrderBackground { get => _limitOrderBackground; init => _limitOrderBackground = value; }


    /// <summary>
    /// Gets the limit order text.
    /// </summary>
    public string LimitOrderText
    {
        // Close wins over Trigger, and anything else, including SlTp, reads "STOP"; the text is
        // only meaningful when the limit-order look is shown.
        get
        {
            if (IsClose)
                return "CLOSE";
            else if (IsTrigger)
                return "TRIGGER";
            else
                return "STOP";
        }
    }

    /// <summary>
    /// Setters are private and raise nothing, so every flag change must be followed by an explicit
    /// notification; LimitOrderText is derived and needs its own.
    /// </summary>
    public void UpdateState(IndicatorState indicator)
    {
        this.IsSLTP = indicator == IndicatorState.SlTp;
        this.IsClose = indicator == IndicatorState.Close || indicator == IndicatorState.AltClose;
        this.IsStop = indicator == IndicatorState.Stop;
        this.IsTrigger = indicator == IndicatorState.Trigger;

        this.RaisePropertyChanged(nameof(IsSLTP));
        this.RaisePropertyChanged(nameof(IsClose));
        this.RaisePropertyChanged(nameof(IsStop));
        this.RaisePropertyChanged(nameof(LimitOrderText));
        this.RaisePropertyChanged(nameof(IsTrigger));
    }
}
