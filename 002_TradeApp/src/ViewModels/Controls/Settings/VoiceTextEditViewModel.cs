/*
 * Holds the text being edited for a voice entry, with a header panel and an applied-changes flag.
 */
namespace TradeApp.ViewModels.Controls.Settings;

internal sealed class VoiceTextEditViewModel : ViewModelBase
{
    private HeaderPanelViewModel _header;
    private string _text;
    private bool _areChangeApplied;

    public VoiceTextEditViewModel()
    {
        HeaderViewModel = new HeaderPanelViewModel(true, false, false);
    }

    /// <summary>
    /// Unlike `Text`, this property and `AreChangeApplied` raise no change notification when set.
    /// </summary>
    public HeaderPanelViewModel HeaderViewModel
    {
        get => _header;
        set => _header = value;
    }

    public bool AreChangeApplied
    {
        get => _areChangeApplied;
        set => _areChangeApplied = value;
    }

    public string Text
    {
        get => _text;
        set => RaiseAndSetIfChanged(ref _text, value);
    }
}
