/*
 * Contract for a table view model with column info, column visibility property names, filters and
 * a filtered flag.
 */
using System.Collections.Generic;
using Avalonia.Collections;
using TradeApp.Models;
using TradeApp.Models.Tables;

namespace TradeApp.Core.Interfaces;

internal interface ITableViewModel
{
	List<string> ColumnsVisibilityPropertiesName { get; }
	List<DataGridFilterInfo> TableFilters { get; }
	AvaloniaDictionary<string, TableColumnInfo> ColumnsInfo { get; }
	bool IsFiltered { get; }

	/// <summary>
	/// Updates the visibility of the column with the given name.
	/// </summary>
	void UpdateVisibility(string columnName);
}
