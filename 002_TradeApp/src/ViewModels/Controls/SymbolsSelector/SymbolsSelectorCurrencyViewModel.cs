/*
 * Backs one checkable currency entry in the symbols selector, either a plain entry or a
 * three-state "all" entry. Every change goes through the IsChecked setter, which, unless the owner
 * reports an internal init, tells the owner to recompute quote states and the quotes filter and
 * marks the selector configuration as changed. A three-state entry passes its own state to the
 * owner and resets the saved quotes filter, while a plain entry asks the owner to recompute the
 * aggregate state. The owner can set the indeterminate null state only through UpdateThreeState.
 */
using ReactiveUI;
using TradeApp.Core;
using TradeApp.Core.Utils;

namespace TradeApp.ViewModels.Controls.SymbolsSelector;

internal sealed class SymbolsSelectorCurrencyViewModel : ViewModelBase
{
    private readonly SymbolsSelectorViewModel _ownerViewModel;

    /// <summary>
    /// True only while UpdateThreeState runs; lets the IsChecked setter store null instead of
    /// coercing it to false.
    /// </summary>
    private bool _internalThreeStateInit;
    private bool? _isChecked;

    private readonly ReactiveCommand<Unit, Unit> _toggleCheckCommand;

    private readonly string _name;
    private readonly bool _isThreeState;

    public SymbolsSelectorCurrencyViewModel(SymbolsSelectorViewModel ownerViewModel, string name, bool? isChecked, bool isThreeState = false)
    {
        _ownerViewModel = ownerViewModel;
        Name = name;
        IsThreeState = isThreeState;
        _isChecked = isChecked;

        _toggleCheckCommand = ReactiveCommand.Create(OnToggleCheck);
    }

    public ReactiveCommand<Unit, Unit> ToggleCheckCommand => _toggleCheckCommand;

    public string Name 
    {
        get => _name; 
        init => _name = value; 
    }

    public bool IsThreeState
    {
        get => _isThreeState;
        init => _isThreeState = value;
    }

    public bool? IsChecked
    {
        get => _isChecked;
        set
        {
            if (_isChecked == value)
                return;

            // Outside UpdateThreeState a null is stored as false, so a user action can never leave
            // the entry indeterminate.
            _isChecked = !value.HasValue && !_internalThreeStateInit ? false : value;

            // Skipped while the owner is initialising, so restoring states doesn't trigger filter
            // updates or mark the configuration as changed.
            if (!_ownerViewModel.IsInternalInit)
                OnCurrencyCheckChanged();

            RaisePropertyChanged(nameof(IsChecked));
        }
    }

    /// <summary>
    /// The flag is cleared again right after the set, so later setter calls coerce null again; an
    /// equal value returns early without notifying.
    /// </summary>
    internal void UpdateThreeState(bool? value)
    {
        _internalThreeStateInit = true;
        IsChecked = value;
        _internalThreeStateInit = false;
    }

    private void OnCurrencyCheckChanged()
    {
        if (IsThreeState)
            UpdateAllCurrency();
        else _ownerViewModel.UpdateAllQuotesState();

        _ownerViewModel.UpdateQuotesFilter();
        ProgramCore.ConfigManager.General.SymbolsSelectorWasChanged = true;
    }

    private void UpdateAllCurrency()
    {
        _ownerViewModel.UpdateAllSingleQuoteState(_isChecked);

        // Checked stores a single localized "AllQuotes" entry as the filter; unchecked or null
        // clears the list.
        if (_isChecked.GetValueOrDefault(false))
            ProgramCore.ConfigManager.General.SymbolsSelectorQuotesFilter = [ProgramCore.Localizer["AllQuotes"]];
        else ProgramCore.ConfigManager.General.SymbolsSelectorQuotesFilter.Clear();
        
        ProgramCore.ConfigManager.General.SymbolsSelectorWasChanged = true;
    }

    private void OnToggleCheck()
    {
        // Toggling maps true to false, false to true, and the indeterminate null to false.
        IsChecked = IsChecked switch
        {
            true => false,
            false => true,
            _ => false
        };
    }
}
