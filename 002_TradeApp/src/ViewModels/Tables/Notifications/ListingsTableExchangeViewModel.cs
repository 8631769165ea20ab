/*
 * Backs one checkbox in a listings table's exchange filter. A single-exchange entry adds or
 * removes itself from the shared ListingsExchangesFilter set. An entry with no exchange fills that
 * set with every ExchangeType or clears it. Changing IsChecked writes the filter and, unless the
 * owner is initializing, resyncs the owner's other checkboxes and reloads its data. Every open
 * listing table is then refreshed.
 */
using System;
using ReactiveUI;
using TradeApp.Core;
using Braroro.Enums;

namespace TradeApp.ViewModels.Tables.Notifications;

internal sealed class ListingsTableExchangeViewModel : ViewModelBase
{
	private ListingsTableViewModel ownerViewModel;

	/// <summary>
	/// Set only inside UpdateThreeState; while true, IsChecked may hold null and the no-exchange
	/// entry leaves the filter alone.
	/// </summary>
	private bool _isBlockThreeState;

	private bool? isChecked;

	private bool isBraroroConnection;

	private Avalonia.Svg.Skia.SvgImage? exchangeIcon;
	public ReactiveCommand<Unit, Unit> ToggleCheckCommand { get; }

	public string Name { get; init; }

	public bool IsThreeState { get; init; }

	public bool? IsChecked
	{
		get
		{
			return isChecked;
		}
		set
		{
			if (isChecked == value)
			{
				return;
			}
			// Null becomes false unless UpdateThreeState is running, so outside the constructor
			// only the owner can set the indeterminate state.
			isChecked = ((!value.HasValue && !_isBlockThreeState) ? new bool?(false) : value);
			// While the owner initializes, sibling sync and data reload are skipped, but the
			// filter is still written.
			if (!ownerViewModel.IsInternalInit)
			{
				SetIsCheckedState();
			}
			ChangeFilterValue();
			if (!ownerViewModel.IsInternalInit)
			{
				ownerViewModel.InitializeData();
			}
			RaisePropertyChanged("IsChecked");
		}
	}

	internal ExchangeType? Exchange { get; private set; }

	internal bool IsBraroroConnection
	{
		get
		{
			return isBraroroConnection;
		}
		set
		{
			this.RaiseAndSetIfChanged(ref isBraroroConnection, value, "IsBraroroConnection");
		}
	}

	internal Avalonia.Svg.Skia.SvgImage? ExchangeIcon
	{
		get
		{
			return exchangeIcon;
		}
		set
		{
			this.RaiseAndSetIfChanged(ref exchangeIcon, value, "ExchangeIcon");
		}
	}

	public ListingsTableExchangeViewModel(ListingsTableViewModel ownerViewModel, string name, bool? isChecked, bool isThreeState)
	{
		Name = name;
		IsThreeState = isThreeState;
		this.isChecked = isChecked;
		this.ownerViewModel = ownerViewModel;
		// A null canExecute keeps the command always enabled.
		ToggleCheckCommand = ReactiveCommand.Create((Action)ToggleCheckState, (IObservable<bool>)null);
	}

	/// <summary>
	/// One exchange's entry, shown with the exchange's title and icon.
	/// </summary>
	public ListingsTableExchangeViewModel(ListingsTableViewModel ownerViewModel, ExchangeType exchange, bool? isChecked, bool isThreeState)
		: this(ownerViewModel, TradeApp.TradingSystem.TradingCore.ExchangeStorage[exchange].Title, isChecked, isThreeState)
	{
		Exchange = exchange;
		ExchangeIcon = TradeApp.TradingSystem.TradingCore.ExchangeStorage[exchange].Icon;
		IsBraroroConnection = TradeApp.TradingSystem.TradingCore.ExchangeStorage[exchange].IsBraroro;
	}

	internal void UpdateThreeState(bool? value)
	{
		// Lets the owner push a computed state, including null, without it becoming false.
		_isBlockThreeState = true;
		IsChecked = value;
		_isBlockThreeState = false;
	}

	private void SetIsCheckedState()
	{
		if (IsThreeState)
		{
			UpdateAllSingleExchangesState();
		}
		else
		{
			ownerViewModel.UpdateAllExchangesState();
		}
	}

	private void UpdateAllSingleExchangesState()
	{
		ownerViewModel.UpdateAllSingleExchangesState(IsChecked);
		// Checked selects every exchange; false or null empties the shared filter.
		if (IsChecked ?? false)
		{
			ProgramCore.ConfigManager.General.ListingsExchangesFilter = new global::System.Collections.Generic.HashSet<ExchangeType>(EnumsNET.Enums.GetValues<ExchangeType>((EnumsNET.EnumMemberSelection)0));
		}
		else
		{
			ProgramCore.ConfigManager.General.ListingsExchangesFilter.Clear();
		}
		foreach (ListingsTableViewModel listingTable in ProgramCore.DockingManager.GetListingTables())
		{
			// The owner re-reads its own checkboxes; other tables get a global update for the
			// shared filter.
			if (listingTable == ownerViewModel)
			{
				listingTable.UpdateExchangesFiltersState();
			}
			else
			{
				listingTable.GlobalExchangesStateUpdate();
			}
		}
	}

	private void ChangeFilterValue()
	{
		if (!Exchange.HasValue)
		{
			// Null or owner-pushed states only mirror the single entries, so the filter is not
			// rewritten.
			if (!isChecked.HasValue || _isBlockThreeState)
			{
				return;
			}
			if (isChecked.Value)
			{
				ProgramCore.ConfigManager.General.ListingsExchangesFilter = new global::System.Collections.Generic.HashSet<ExchangeType>(EnumsNET.Enums.GetValues<ExchangeType>((EnumsNET.EnumMemberSelection)0));
			}
			else
			{
				ProgramCore.ConfigManager.General.ListingsExchangesFilter.Clear();
			}
		}
		else
		{
			// Null counts as unchecked; HashSet Add and Remove ignore duplicates and missing
			// items.
			if (!(isChecked ?? false))
			{
				ProgramCore.ConfigManager.General.ListingsExchangesFilter.Remove(Exchange.Value);
			}
			else
			{
				ProgramCore.ConfigManager.General.ListingsExchangesFilter.Add(Exchange.Value);
			}
			foreach (ListingsTableViewModel listingTable in ProgramCore.DockingManager.GetListingTables())
			{
				if (listingTable == ownerViewModel)
				{
					listingTable.UpdateExchangesFiltersState();
				}
				else
				{
					listingTable.GlobalExchangesStateUpdate();
				}
			}
		}
	}

	private void ToggleCheckState()
	{
		// Null becomes false, otherwise the value is negated, so a toggle never yields null.
		IsChecked = ((!IsChecked.HasValue) ? new bool?(false) : new bool?(!IsChecked.Value));
	}
}
