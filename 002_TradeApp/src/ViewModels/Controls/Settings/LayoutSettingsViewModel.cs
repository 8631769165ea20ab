/*
 * Binds the autosave option straight to the config setting and keeps no local copy; the setter
 * writes through and raises a change only when the value differs.
 */
using TradeApp.Core;

namespace TradeApp.ViewModels.Controls.Settings;

internal sealed class LayoutSettingsViewModel : ViewModelBase
{
    public bool AutoSave
    {
        get => ProgramCore.ConfigManager.Settings.IsAutosaveEnabled;
        set
        {
            if(value == ProgramCore.ConfigManager.Settings.IsAutosaveEnabled)
            {
                return;
            }

            ProgramCore.ConfigManager.Settings.IsAutosaveEnabled = value;
            RaisePropertyChanged(nameof(AutoSave));
        }
    }
}
