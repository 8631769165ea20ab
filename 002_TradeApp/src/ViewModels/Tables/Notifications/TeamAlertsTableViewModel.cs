/*
 * View model for a table of team alerts. It holds the alert records behind a lock, column metadata
 * that drives the per-column visibility properties, and the sort state. Records come from a full
 * reload in InitilizeData or one at a time through Add. Both run on the Avalonia UI thread before
 * touching the list, then raise HasRecords. SaveToDB and LoadFromDB persist sort and column
 * settings per window ID. InitControl must set OwnerControl before OnAttachedToVisualTree applies
 * the stored widths and sorting.
 */
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Threading;
using ReactiveUI;
using System.Diagnostics.CodeAnalysis;
using TradeApp.Core.Configuration.Contexts;
using TradeApp.Controls.Tables.Notifications.Alerts;
using TradeApp.Core.Enums;
using TradeApp.Core.Interfaces;
using TradeApp.Models;
using TradeApp.Models.Configuration;
using TradeApp.Models.TradingSystem.BraroroLK.Teams;
using TradeApp.Models.Tables;
using TradeApp.Models.Tables.Notifications;
using Braroro.Enums;
using Braroro.Utils;

namespace TradeApp.ViewModels.Tables.Notifications;

internal sealed class TeamAlertsTableViewModel : ViewModelBase, ITableViewModel
{
	/// <summary>
	/// Guards TeamAlertsDataSource, which HasRecords reads and the UI-thread callbacks change.
	/// </summary>
	private readonly Lock LockObject = new();

	public bool IsFiltered { get; set; }
	public int TableSortingColumnIndex { get; set; }
	public ListSortDirectionEnum TableSortingMode { get; set; } = ListSortDirectionEnum.Descending;

	public AvaloniaDictionary<string, TableColumnInfo> ColumnsInfo { get; } = [];
	/// <summary>
	/// OnVisibilityChanged raises a change for each name here, and UpdateVisibility searches them
	/// by substring.
	/// </summary>
	public List<string> ColumnsVisibilityPropertiesName { get; } =
	[
		nameof(IsDateVisible), nameof(IsExchangeVisible), nameof(IsContentVisible),
		nameof(IsPriceVolumeVisible), nameof(IsUserUidVisible), nameof(IsTeamTitleVisible),
	];
	public bool HasRecords
	{
		get
		{
			lock (LockObject)
			{
				return TeamAlertsDataSource.Count > 0;
			}
		}
	}
	public List<DataGridFilterInfo> TableFilters { get; } = [];
	public TableVisibilityViewModel TableVisibilityViewModel { get; set; }

	private bool isAttached_;
	public bool IsDateVisible => IsColumnVisible(nameof(TeamAlertRecord.Date));
	public bool IsExchangeVisible => IsColumnVisible(nameof(TeamAlertRecord.Exchange));
	public bool IsContentVisible => IsColumnVisible(nameof(TeamAlertRecord.Content));
	public bool IsPriceVolumeVisible => IsColumnVisible(nameof(TeamAlertRecord.PriceVolumeString));
	public bool IsUserUidVisible => IsColumnVisible(nameof(TeamAlertRecord.UserUid));
	public bool IsTeamTitleVisible => IsColumnVisible(nameof(TeamAlertRecord.TeamTitle));
	internal TeamAlertsTable? OwnerControl { get; set; }
	private AvaloniaList<TeamAlertRecord> TeamAlertsDataSource { get; set; }

	public TeamAlertsTableViewModel()
	{
		lock (LockObject)
		{
			TeamAlertsDataSource = new();
		}

		InitializeColumns();
	}

	public void UpdateVisibility(string columnName)
	{
		// PriceVolumeString is special-cased because IsPriceVolumeVisible does not contain that
		// column name. Other names match by substring, for example "Date" finds IsDateVisible. No
		// match gives null and no event.
		var propertyName = columnName == nameof(TeamAlertRecord.PriceVolumeString)
			? nameof(IsPriceVolumeVisible)
			: ColumnsVisibilityPropertiesName.Find(item => item.Contains(columnName, StringComparison.Ordinal));
		if (propertyName != default)
			RaisePropertyChanged(propertyName);
	}

	/// <summary>
	/// Отвязка от записей предыдущей строки (для отражения смена этих записей в новой строке) <br/>
	/// Без этого на новой строке могут появиться записи с предыдущей строки
	/// </summary>
	public void UnlinkRecordsRow()
	{
		lock (LockObject)
		{
			foreach (var record in TeamAlertsDataSource)
				record.Row = null;
		}
	}

	internal void SaveToDB(LayoutDBContext context, string windowID)
	{
		SaveTableState();

		// Written with the invariant culture so that LoadFromDB's invariant parse reads the value
		// back.
		context.Add(new DBSettingItem(GetWindowSettingName(windowID, nameof(TableSortingColumnIndex)), TableSortingColumnIndex.ToString(System.Globalization.CultureInfo.InvariantCulture)));
		context.Add(new DBSettingItem(GetWindowSettingName(windowID, nameof(TableSortingMode)), TableSortingMode.AsString()));
		context.Add(new DBSettingItem(GetWindowSettingName(windowID, nameof(ColumnsInfo)), DBSettingItemBase.ToString([.. ColumnsInfo.Values])));
	}

	internal void LoadFromDB(LayoutDBContext context, string windowID)
	{
		var tableSortingColumnIndex = context.Find<DBSettingItem>(GetWindowSettingName(windowID, nameof(TableSortingColumnIndex)));
		// A missing or unparsable value becomes -1, the "no sort column" sentinel.
		TableSortingColumnIndex = tableSortingColumnIndex != null && int.TryParse(tableSortingColumnIndex.Data, System.Globalization.CultureInfo.InvariantCulture, out var index) ? index : -1;

		var tableSortingMode = context.Find<DBSettingItem>(GetWindowSettingName(windowID, nameof(TableSortingMode)));
		TableSortingMode = tableSortingMode != null ? EnumExtension.FromString<ListSortDirectionEnum>(tableSortingMode.Data, ListSortDirectionEnum.None) : ListSortDirectionEnum.None;

		var columnsInfo = context.Find<DBSettingItem>(GetWindowSettingName(windowID, nameof(ColumnsInfo)));
		// Without a saved entry, the defaults from InitializeColumns stay. Saved entries overwrite
		// the defaults by column name.
		var columnsInfoCollection = columnsInfo != null ? TableColumnInfo.FromListString(columnsInfo.Data) : new List<TableColumnInfo>(5);

		foreach (var item in columnsInfoCollection)
			ColumnsInfo[item.Name] = item;

		// Reinitialized after ColumnsInfo changes so the visibility view model sees the loaded
		// columns.
		TableVisibilityViewModel.Initialize(this);
	}

	internal void SaveTableState(TeamAlertsTable? table = null)
	{
		table ??= OwnerControl;
		if (table == null)
			return;

		// -1 when no column is sorted, which OnSortingChanged maps back to null.
		TableSortingColumnIndex = table.LastSortingColumn == null ? -1 : table.DataGrid.Columns.IndexOf(table.LastSortingColumn);
		TableSortingMode = table.CurrentSortDirection;
	}

	internal void OnLoaded()
	{
		OwnerControl?.RestoreSorting();
	}

	internal void OnAttachedToVisualTree()
	{
		// Enables one OnSortingChanged pass, which clears the flag again, so sorting is applied
		// once per attach.
		isAttached_ = true;
		BaseTableViewModel.LoadWidthFromColumnsInfo(ColumnsInfo.Values.ToList(), OwnerControl?.DataGrid);
		OnSortingChanged();
	}

	internal void InitControl(TeamAlertsTable ownerControl) => OwnerControl = ownerControl;

	internal void InitilizeData()
	{
		var alerts = TradeApp.TradingSystem.TradingCore.BraroroLK.BraroroTeams.GetAlerts();
		// An empty result leaves the existing records untouched rather than clearing them.
		if (alerts.Count == 0)
			return;

		var newDataSource = new List<TeamAlertRecord>();
		foreach (var alert in alerts)
			newDataSource.Add(new(alert));

		// Post is asynchronous, so records appear after this method returns. Add uses Invoke and
		// waits for the UI thread instead.
		Dispatcher.UIThread.Post(() =>
		{
			lock (LockObject)
			{
				TeamAlertsDataSource.Clear();
				foreach (var r in newDataSource)
					TeamAlertsDataSource.Add(r);
			}
			RaisePropertyChanged(nameof(HasRecords));
		});
	}

	internal void Add(BraroroTeamAppAlert alert)
	{
		Dispatcher.UIThread.Invoke(() =>
		{
			lock (LockObject)
			{
				TeamAlertsDataSource.Add(new(alert));
			}
			RaisePropertyChanged(nameof(HasRecords));
		});
	}

	/// <summary>
	/// Lets the compiler treat TableVisibilityViewModel as set once the constructor calls this
	/// method.
	/// </summary>
	[MemberNotNull(nameof(TableVisibilityViewModel))]
	private void InitializeColumns()
	{
		AddColumnInfo(nameof(TeamAlertRecord.Date), 0);
		AddColumnInfo(nameof(TeamAlertRecord.Exchange), 1);
		AddColumnInfo(nameof(TeamAlertRecord.Content), 2);
		AddColumnInfo(nameof(TeamAlertRecord.PriceVolumeString), 3);
		AddColumnInfo(nameof(TeamAlertRecord.UserUid), 4);
		AddColumnInfo(nameof(TeamAlertRecord.TeamTitle), 5);

		TableVisibilityViewModel = new();
		TableVisibilityViewModel.Initialize(this);
	}

	private void AddColumnInfo(string name, byte displayIndex)
	{
		// TryAdd keeps any existing entry for the name.
		ColumnsInfo.TryAdd(name, new(name, displayIndex));
	}

	private void OnSortingChanged()
	{
		if (!isAttached_ || OwnerControl == null)
			return;

		isAttached_ = false;
		// The stored index must be valid for the grid's current Columns collection.
		OwnerControl.LastSortingColumn = TableSortingColumnIndex == -1 ? null : OwnerControl.DataGrid.Columns[TableSortingColumnIndex];
		OwnerControl.CurrentSortDirection = TableSortingMode;
		OnVisibilityChanged();
		OwnerControl.Refresh();
	}

	private void OnVisibilityChanged()
	{
		foreach (var columnName in ColumnsVisibilityPropertiesName)
			RaisePropertyChanged(columnName);
	}

	/// <summary>
	/// Example: windowID "W1" and name "TableSortingMode" give
	/// "TeamAlertsTableViewModel.W1.Team.TableSortingMode".
	/// </summary>
	private string GetWindowSettingName(string windowID, string name) => $"{GetType().Name}.{windowID}.Team.{name}";

	/// <summary>
	/// A column with no entry in ColumnsInfo counts as hidden.
	/// </summary>
	private bool IsColumnVisible(string columnName) => ColumnsInfo != null && ColumnsInfo.TryGetValue(columnName, out TableColumnInfo? value) && value.IsVisible;
}
