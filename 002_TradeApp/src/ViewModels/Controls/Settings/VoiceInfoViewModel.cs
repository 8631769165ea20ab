/*
 * Holds one voice entry's name, add-trigger flag and the commands its creator assigns; `Name`
 * starts as an empty string.
 */
namespace TradeApp.ViewModels.Controls.Settings;

using System.Windows.Input;
using ReactiveUI;

public sealed class VoiceInfoViewModel
{
    public string Name { get; init; }
    public bool IsAddTrigger { get; init; }

    public ReactiveCommand<Unit, Unit> AddTriggerCommand { get; set; }

    public ICommand PlayCommand { get; set; }

    public VoiceInfoViewModel()
    {
        Name = string.Empty;
    }
}
