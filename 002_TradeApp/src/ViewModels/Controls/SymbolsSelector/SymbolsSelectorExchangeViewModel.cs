/*
 * A view model for one checkbox entry in the symbols selector, standing for either a single
 * exchange or, when built without an exchange type, all exchanges at once. Setting IsChecked
 * writes the choice into the shared general config filter list and marks it as changed. Unless the
 * owner is in internal init, it also asks the owner to resync the other entries' checkboxes and to
 * refilter the symbols. UpdateThreeState lets the owner push a state, including null, without it
 * being turned into false.
 */
using System.Linq;
using System.Reactive.Linq;
using Avalonia.Svg.Skia;
using EnumsNET;
using ReactiveUI;
using TradeApp.Core;
using Braroro.Enums;

namespace TradeApp.ViewModels.Controls.SymbolsSelector;

internal sealed class SymbolsSelectorExchangeViewModel : ViewModelBase
{
    /// <summary>
    /// Assigns the field directly rather than IsChecked, so building an entry never touches the
    /// config or the owner. Entries built here keep _exchangeType null and act as the all-exchanges
    /// entry.
    /// </summary>
    public SymbolsSelectorExchangeViewModel(SymbolsSelectorViewModel ownerViewModel, string name, bool? isChecked, bool isThreeState)
    {
        Name = name;
        IsThreeState = isThreeState;
        _isChecked = isChecked;
        _ownerViewModel = ownerViewModel;

        ToggleCheckCommand = ReactiveCommand.Create(ExecuteToggleCheckCommand);
    }

    /// <summary>
    /// One exchange's entry, shown with the exchange's title and icon.
    /// </summary>
    public SymbolsSelectorExchangeViewModel(SymbolsSelectorViewModel ownerViewModel, ExchangeType exchangeType, bool? isChecked, bool isThreeState = false)
        : this(ownerViewModel, TradeApp.TradingSystem.TradingCore.ExchangeStorage[exchangeType].Title, isChecked, isThreeState)
    {
        // A non-null exchange type makes UpdateExchangesFilterState add or remove just this
        // exchange instead of rewriting the whole list.
        _exchangeType = exchangeType;
        ExchangeIcon = TradeApp.TradingSystem.TradingCore.ExchangeStorage[exchangeType].Icon;
        IsBraroroConnection = TradeApp.TradingSystem.TradingCore.ExchangeStorage[exchangeType].IsBraroro;
    }

    public ReactiveCommand<Unit, Unit> ToggleCheckCommand { get; }

    public string Name { get; init; }

    public bool IsThreeState { get; init; }

    public bool? IsChecked
    {
        get => _isChecked;
        set
        {
            if (_isChecked == value)
            {
                return;
            }
            // CheckBox internally updates its value to true after the checked state changes
            _isChecked = value is null && !_threeStateChanged ? false : value;
            
            // During the owner's internal init, only the config list is updated; the sibling
            // resync and the symbol refiltering are skipped.
            if (_ownerViewModel.IsInternalInit is false)
            {
                UpdateFilterExchanges();
            }
            
            UpdateExchangesFilterState();
            
            if (_ownerViewModel.IsInternalInit is false)
            {
                _ownerViewModel.FilterSymbols();
            }
            
            RaisePropertyChanged(nameof(IsChecked));
        }
    }
    
    internal bool IsBraroroConnection
    {
        get => _isBraroroConnection;
        set => this.RaiseAndSetIfChanged(ref _isBraroroConnection, value);
    }
    
    internal SvgImage ExchangeIcon
    {
        get => _exchangeIcon;
        set => this.RaiseAndSetIfChanged(ref _exchangeIcon, value);
    }

    /// <summary>
    /// The flag is raised only for this one assignment, so a null value stays null instead of
    /// becoming false. It also keeps UpdateExchangesFilterState from rewriting the whole filter
    /// list.
    /// </summary>
    internal void UpdateThreeState(bool? value)
    {
        _threeStateChanged = true;
        IsChecked = value;
        _threeStateChanged = false;
    }
    
    private void UpdateFilterExchanges()
    {
        if (IsThreeState)
        {
            UpdateAllConnectionExchangesState();
        }
        else
        {
            _ownerViewModel.UpdateAllExchangesState();
        }
    }
    
    /// <summary>
    /// Used by the three-state entry: it pushes its value to every single-exchange entry first,
    /// then sets the filter list to every ExchangeType value when checked and empties it otherwise.
    /// </summary>
    private void UpdateAllConnectionExchangesState()
    {
        _ownerViewModel.UpdateAllSingleExchangesState(_isChecked);
        
        if (_isChecked == true)
        {
            ProgramCore.ConfigManager.General.SymbolsSelectorExchangesFilter = EnumsNET.Enums.GetValues<ExchangeType>().ToList();
        }
        else
        {
            ProgramCore.ConfigManager.General.SymbolsSelectorExchangesFilter.Clear();
        }
        
        ProgramCore.ConfigManager.General.SymbolsSelectorWasChanged = true;
        _ownerViewModel.UpdateExchangesFiltersState();
    }
    
    private void UpdateExchangesFilterState()
    {
        // With no exchange type, a definite user choice replaces the whole list. A null value, or
        // one pushed through UpdateThreeState, leaves the list unchanged.
        if (_exchangeType is null)
        {
            
            // Update all exchanges states
            if (_isChecked is not null && _threeStateChanged is false)
            {
                if (_isChecked.Value)
                {
                    ProgramCore.ConfigManager.General.SymbolsSelectorExchangesFilter = EnumsNET.Enums.GetValues<ExchangeType>().ToList();
                }
                else
                {
                    ProgramCore.ConfigManager.General.SymbolsSelectorExchangesFilter.Clear();
                }
                
                ProgramCore.ConfigManager.General.SymbolsSelectorWasChanged = true;
            }
            
            return;
        }

        // Both false and null remove the exchange, since anything that is not true counts as
        // unchecked here.
        if (_isChecked == true)
        {
            ProgramCore.ConfigManager.General.SymbolsSelectorExchangesFilter.Add(_exchangeType.Value);
        }
        else
        {
            ProgramCore.ConfigManager.General.SymbolsSelectorExchangesFilter.Remove(_exchangeType.Value);
        }

        ProgramCore.ConfigManager.General.SymbolsSelectorWasChanged = true;
        _ownerViewModel.UpdateExchangesFiltersState();
    }

    /// <summary>
    /// Null (indeterminate) goes to false, so a click on a partly checked entry clears it rather
    /// than selecting everything.
    /// </summary>
    private void ExecuteToggleCheckCommand() => IsChecked = IsChecked switch
    {
        true => false,
        false => true,
        _ => false,
    };

    private SymbolsSelectorViewModel _ownerViewModel;
    private ExchangeType? _exchangeType;
    private bool? _isChecked;
    private bool _threeStateChanged;
    private bool _isBraroroConnection;
    private SvgImage _exchangeIcon;
}
