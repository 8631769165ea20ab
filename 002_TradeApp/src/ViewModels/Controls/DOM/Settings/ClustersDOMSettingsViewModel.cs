/*
 * Backs the cluster DOM settings window by building one ClustersByTypeDOMSettingsViewModel per
 * cluster type (volume, delta, bid/ask), each bound to the matching config in the owning DOM's
 * user settings. InitializeDefault fans out to the three editors. Global-settings changes re-raise
 * the editor properties and the auto-populate flag so bound views refresh.
 */
using System;
using TradeApp.ViewModels.Docking.Documents;
using TradeApp.Windows.DOM;

namespace TradeApp.ViewModels.Controls.DOM.Settings;

/// <summary>
/// View model for the cluster DOM settings window.
/// </summary>
internal sealed class ClustersDOMSettingsViewModel : ViewModelBase
{
    private readonly DOMWindow _owner;
    private readonly DomViewModel _domViewModel;

    /// <summary>Constructor.</summary>
    /// <param name="owner">The DOM window whose cluster settings are edited.</param>
    public ClustersDOMSettingsViewModel(DOMWindow owner)
    {
        _owner = owner;
        // A DOM window without a view model is rejected here, so the later members use
        // _domViewModel without a null check.
        _domViewModel = owner.ViewModel
            ?? throw new InvalidOperationException("The DOM must have a view model before opening cluster settings.");

        if (_domViewModel != null)
        {
            // Each editor wraps the config object itself, so its edits land in the DOM's user
            // settings.
            ClustersByVolumeViewModel = new ClustersByTypeDOMSettingsViewModel(_domViewModel, _domViewModel.UserSettings.ClustersByVolumeConfig);
            ClustersByDeltaViewModel = new ClustersByTypeDOMSettingsViewModel(_domViewModel, _domViewModel.UserSettings.ClustersByDeltaConfig);
            ClustersByBidAskViewModel = new ClustersByTypeDOMSettingsViewModel(_domViewModel, _domViewModel.UserSettings.ClustersByBidAskConfig);
        }

        var config = _domViewModel.UserSettings;
        // These are the same four events the child editors subscribe to; this handler re-announces
        // the child editor properties as changed.
        config.GeneralConfig.OnGlobalSettingsChanged += HandlleGlobalSettingChanged;
        config.ClustersByBidAskConfig.OnGlobalSettingsChanged += HandlleGlobalSettingChanged;
        config.ClustersByDeltaConfig.OnGlobalSettingsChanged += HandlleGlobalSettingChanged;
        config.ClustersByVolumeConfig.OnGlobalSettingsChanged += HandlleGlobalSettingChanged;
    }

    public bool IsAutoPopulateVolumesDisabled => !_domViewModel.UserSettings.GeneralConfig.AutoPopulateVolumes;
    public ClustersByTypeDOMSettingsViewModel ClustersByVolumeViewModel { get; private set; }
    public ClustersByTypeDOMSettingsViewModel ClustersByDeltaViewModel { get; private set; }
    public ClustersByTypeDOMSettingsViewModel ClustersByBidAskViewModel { get; private set; }

    internal void InitializeDefault()
    {
        // Checks the window's current view model, so defaults are not applied once the window no
        // longer has one.
        if (_owner.ViewModel == null)
            return;

        ClustersByVolumeViewModel?.InitializeDefault();
        ClustersByDeltaViewModel?.InitializeDefault();
        ClustersByBidAskViewModel?.InitializeDefault();
    }

    private void HandlleGlobalSettingChanged(object sender, EventArgs a)
    {
        RaisePropertyChanged(nameof(ClustersByVolumeViewModel));
        RaisePropertyChanged(nameof(ClustersByDeltaViewModel));
        RaisePropertyChanged(nameof(ClustersByBidAskViewModel));
        RaisePropertyChanged(nameof(IsAutoPopulateVolumesDisabled));
    }
}
