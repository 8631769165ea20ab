/*
 * Extends the Avalonia DataGrid through attached properties. Setting a data source wraps it in a
 * DataGridCollectionView before it becomes ItemsSource, a class string is applied to every column
 * header, and a row-type change refreshes each column's value accessor; two flags control filter
 * display and loading. The static constructor wires the change handlers for these properties once,
 * before any member of the type is first used. CreateFilter rebuilds one combined predicate on the
 * collection view from each column's accessor and its header filter text. Header and column
 * handlers, attached by SubscribeColumnsEvents, push filter text, numeric comparison mode and
 * column widths into an ITableViewModel, and a helper flashes a copied row's background.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Styling;
using TradeApp.Core;
using TradeApp.Core.Enums;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Utils;
using TradeApp.Models.Tables;
using Braroro.Utils;

namespace TradeApp.Controls.DataGrid;

internal sealed class DataGridExtension
{
    public const string IsFilterableStr = "IsFilterable";
    public const string IsNonFilterableStr = "IsNonFilterable";

    /// <summary>
    /// Each new value replaces ItemsSource with a fresh DataGridCollectionView over it, which
    /// CreateFilter relies on when it casts ItemsSource back.
    /// </summary>
    public static readonly AttachedProperty<IEnumerable?> DataSourceProperty =
        AvaloniaProperty
            .RegisterAttached<Avalonia.Controls.DataGrid, Avalonia.Controls.DataGrid, IEnumerable?>("DataSource");

    /// <summary>
    /// Space-separated class names applied to every column header of the grid.
    /// </summary>
    public static readonly AttachedProperty<string?> ColumnHeaderClassesProperty =
        AvaloniaProperty
            .RegisterAttached<Avalonia.Controls.DataGrid, Avalonia.Controls.DataGrid, string?>("ColumnHeaderClasses");

    /// <summary>
    /// Only a change of this value matters: it triggers a refresh of every column's value accessor
    /// from its filter data source, and the stored Type is not read here.
    /// </summary>
    public static readonly AttachedProperty<Type?> RowDataTypeProperty =
        AvaloniaProperty
            .RegisterAttached<Avalonia.Controls.DataGrid, Avalonia.Controls.DataGrid, Type?>("RowDataType");

    /// <summary>
    /// When true, header filter text changes are also written into the view model's TableFilters;
    /// numeric mode changes are written regardless of this flag.
    /// </summary>
    public static readonly AttachedProperty<bool> HasFiltersProperty =
        AvaloniaProperty
            .RegisterAttached<Avalonia.Controls.DataGrid, Avalonia.Controls.DataGrid, bool>("HasFilters");

    /// <summary>
    /// While true, header filter text and numeric mode changes are ignored entirely, so filters can
    /// be restored without being reapplied or written back.
    /// </summary>
    public static readonly AttachedProperty<bool> IsFilterLoadingProperty =
        AvaloniaProperty
            .RegisterAttached<Avalonia.Controls.DataGrid, Avalonia.Controls.DataGrid, bool>("IsFilterLoading");

    internal static readonly char[] ClassesSeparator = [' '];

    static DataGridExtension()
    {
        // подписка на событие изменение значения
        ColumnHeaderClassesProperty.Changed.Subscribe(static args =>
        {
            // A null value leaves existing header classes untouched; a blank or whitespace-only
            // string clears them instead.
            if (args.NewValue.Value == null)
                return;

            var sender = (Avalonia.Controls.DataGrid)args.Sender;
            foreach (var column in sender.Columns)
            {
                var columnHeader = DataGridColumnExtension.GetColumnHeader(column);
                // Links the header back to its column so later header events can find the column
                // through GetColumn.
                columnHeader.SetColumn(column);

                // на каждый заголовок колонки назначаем классы
                var classes = GetColumnHeaderClasses(sender);

                // если пустые
                if (string.IsNullOrWhiteSpace(classes))
                {
                    columnHeader.Classes.Clear();
                }
                else
                {
                    // For example "grid-header bold" yields "grid-header" and "bold"; they are
                    // added on top of whatever classes the header already has, and only a blank
                    // value clears them.
                    var classesVal = classes.Split(ClassesSeparator, StringSplitOptions.RemoveEmptyEntries);
                    columnHeader.Classes.AddRange(classesVal);
                }
            }
        });

        RowDataTypeProperty.Changed.Subscribe(static args =>
        {
            // обновляем источник в колонках фильтрации
            var sender = (Avalonia.Controls.DataGrid)args.Sender;
            // Every change of RowDataType attaches one more handler; columns added later get their
            // accessor set from their filter data source, while removed columns are not handled.
            sender.Columns.CollectionChanged += static (_, args) =>
            {
                if (args.NewItems != null)
                    foreach (var col in args.NewItems.Cast<DataGridColumn>())
                        DataGridColumnExtension.SetColumnValue(col, DataGridColumnExtension.GetFilterDataSource(col));
            };
            // Columns already present are refreshed immediately, since the handler above only
            // covers future additions.
            foreach (var col in sender.Columns)
                DataGridColumnExtension.SetColumnValue(col, DataGridColumnExtension.GetFilterDataSource(col));
        });

        // подписка на событие изменение значения
        DataSourceProperty
            .Changed
            .Subscribe(static args =>
            {
                var dataGrid = (Avalonia.Controls.DataGrid)args.Sender;
                // A new view is built on each change, so any filter set on the previous view is
                // gone until CreateFilter runs again.
                dataGrid.ItemsSource = args.NewValue.Value != null
                    ? new DataGridCollectionView(args.NewValue.Value)
                    : null;
            });
    }

    public static IEnumerable? GetDataSource(Avalonia.Controls.DataGrid obj) => obj.GetValue(DataSourceProperty);

    public static void SetDataSource(
        Avalonia.Controls.DataGrid obj,
        IEnumerable? value) => obj.SetValue(DataSourceProperty, value);

    public static string? GetColumnHeaderClasses(Avalonia.Controls.DataGrid obj) => obj.GetValue(ColumnHeaderClassesProperty);

    public static void SetColumnHeaderClasses(Avalonia.Controls.DataGrid obj, string? value) =>
        obj.SetValue(ColumnHeaderClassesProperty, value);

    public static Type? GetRowDataType(Avalonia.Controls.DataGrid obj) => obj.GetValue(RowDataTypeProperty);

    public static void SetRowDataType(Avalonia.Controls.DataGrid obj, Type? value) => obj.SetValue(RowDataTypeProperty, value);

    public static bool GetHasFilters(Avalonia.Controls.DataGrid obj) => obj.GetValue(HasFiltersProperty);
    public static void SetHasFilters(Avalonia.Controls.DataGrid obj, bool value) => obj.SetValue(HasFiltersProperty, value);

    public static bool GetIsFilterLoading(Avalonia.Controls.DataGrid obj) => obj.GetValue(IsFilterLoadingProperty);
    public static void SetIsFilterLoading(Avalonia.Controls.DataGrid obj, bool value) => obj.SetValue(IsFilterLoadingProperty, value);

    /// <summary>
    /// Builds one predicate per column that has a value accessor and non-empty header filter text,
    /// then installs a filter that keeps a row only when every predicate accepts it. With no
    /// predicates the filter is cleared. Example: a String filter "ab" on one column and a Numeric
    /// filter "10" with LessOrEqual on another keeps only rows whose text contains "ab" and whose
    /// number is at most 10.
    /// </summary>
    public static void CreateFilter(Avalonia.Controls.DataGrid dataGrid)
    {
        // ItemsSource must be null or a DataGridCollectionView, as set through DataSource; any
        // other type makes this cast throw.
        var dataCollectionView = (DataGridCollectionView?)dataGrid.ItemsSource;
        var funcs = new List<Func<object, bool>>();
        // каждую колонку наполняеи фильтром
        foreach (var column in dataGrid.Columns)
        {
            // Accessor that maps a row object to this column's cell value; columns without one are
            // never filtered.
            var val = DataGridColumnExtension.GetColumnValue(column);

            if (val == null)
                continue;

            // получаем заголовок
            var columnHeader = DataGridColumnExtension.GetColumnHeader(column);

            // получаем значение фильтра
            var filterText = columnHeader.GetColumnFilterText();

            // если есть фильтр
            if (!string.IsNullOrEmpty(filterText))
            {
                // применяем в сортировку
                if (column.CustomSortComparer is IFilterableComparer filterableComparer)
                    filterableComparer.Filter = filterText;

                // Stays null for None and for a numeric filter that does not parse, so that column
                // then filters nothing.
                Func<object, bool>? func = null;

                var filterDataType = DataGridColumnExtension.GetFilterType(column);
                switch (filterDataType)
                {
                    case DataGridColumnFilterType.String:
                        // A null cell becomes an empty string, which never contains the non-empty
                        // filter text; matching ignores case, so "ab" matches "CAB".
                        func = obj =>
                        {
                            // получаем значение для ячейки в колонке
                            var valueText = val(obj)?.ToString() ?? string.Empty;

                            // проверяем совпадение
                            return valueText.Contains(filterText, StringComparison.OrdinalIgnoreCase);
                        };
                        break;
                    case DataGridColumnFilterType.Numeric:
                    {
                        // проверяем, возможно ли конвертировать в число
                        if (decimal.TryParse(CultureInfoUtility.ToCulteredNumberStr(filterText),
                                NumberStyles.Any, CultureInfoUtility.DefaultCultureInfo, out var filterValue))
                        {
                            // The comparison mode is captured when the predicate is built, which
                            // is why a mode change must call CreateFilter again.
                            var numFilterType = columnHeader.GetColumnNumberFilterType();
                            // A cell that is null or not parsable as a number excludes the row.
                            func = obj =>
                            {
                                // получаем значение для ячейки в колонке
                                var valueText = val(obj)?.ToString() is { } cellText
                                    ? CultureInfoUtility.ToCulteredNumberStr(cellText)
                                    : string.Empty;

                                // проверяем, возможно ли конвертировать в число
                                return decimal.TryParse(valueText,
                                           NumberStyles.Any, CultureInfoUtility.DefaultCultureInfo, out var numValue) &&
                                       CheckNumeric(numValue, filterValue, numFilterType);
                            };
                        }

                        break;
                    }
                    case DataGridColumnFilterType.Enum:
                    {
                        // Matches against the localized description of the enum value rather than
                        // its name, so the cell value must be an Enum.
                        func = obj =>
                        {
                            // получаем значение для ячейки в колонке
                            var valueText = ProgramCore.Localizer[((Enum)val(obj)!).GetDescription()];

                            // проверяем совпадение
                            return valueText.Contains(filterText, StringComparison.OrdinalIgnoreCase);
                        };
                        break;
                    }
                    case DataGridColumnFilterType.None:
                        break;
                }

                if (func != null)
                {
                    // добавляем в список фильтров
                    funcs.Add(func);
                }
            }
        }

        // устанавливаем фильтр если есть
        if (dataCollectionView != null)
            dataCollectionView.Filter = funcs.Count == 0 ? null : obj => funcs.TrueForAll(f => f(obj));
    }

    /// <summary>
    /// Every selected item must be of type T; otherwise the cast throws while the list is built.
    /// </summary>
    internal static List<T> GetSelectedRecords<T>(Avalonia.Controls.DataGrid dataGrid) =>
        dataGrid.SelectedItems.Cast<T>().ToList();

    /// <summary>
    /// Анимация копирования строки
    /// </summary>
    internal static async Task AnimateRowCopying(DataGridRow? row)
    {
        // A null row is a no-op, and the returned task completes immediately.
        if (row != null)
        {
            // получаем цвет из текущего бэка строки
            var srcBack = row.Background;

            // создаем анимацию
            var animation = new Animation
            {
                // длительность
                Duration = TimeSpan.FromSeconds(0.4),
                // кол-во проигрываний анимации
                IterationCount = new IterationCount(1),
                // сохраняем состояние после окончания
                FillMode = FillMode.Forward,
                // добавляем изменение фона
                Children =
                {
                    new KeyFrame
                    {
                        // The first keyframe starts at the copy brush and the last ends at the
                        // background captured before the run; FillMode.Forward keeps that final
                        // background after the animation ends.
                        Setters =
                        {
                            new Setter
                            {
                                Property = TemplatedControl.BackgroundProperty,
                                Value = ColorsUtility.GetBrush("tiker_cell_copy_bg_brush")
                            }
                        },
                        Cue = new Cue(0)
                    },

                    new KeyFrame
                    {
                        Setters =
                        {
                            new Setter
                            {
                                Property = TemplatedControl.BackgroundProperty,
                                Value = srcBack
                            }
                        },
                        Cue = new Cue(1)
                    }
                }
            };

            // запускаем анимацию
            await animation.RunAsync(row);
        }
    }

    #region Event handlers

    /// <summary>
    /// Подписка на события
    /// </summary>
    /// <param name="dataGrid"></param>
    /// <param name="columnHeaderChangedEventHandler"></param>
    /// <param name="columnChangedEventHandler"></param>
    internal static void SubscribeColumnsEvents(
        Avalonia.Controls.DataGrid dataGrid,
        EventHandler<AvaloniaPropertyChangedEventArgs> columnHeaderChangedEventHandler,
        EventHandler<AvaloniaPropertyChangedEventArgs> columnChangedEventHandler)
    {
        // Only columns present now get handlers, and the same delegate instances must be passed to
        // UnsubscribeColumnsEvents to detach them.
        foreach (var column in dataGrid.Columns)
        {
            DataGridColumnExtension.GetColumnHeader(column)
                .PropertyChanged += columnHeaderChangedEventHandler;
            column.PropertyChanged += columnChangedEventHandler;
        }
    }

    /// <summary>
    /// Отмена подписки на события
    /// </summary>
    /// <param name="dataGrid"></param>
    /// <param name="columnHeaderChangedEventHandler"></param>
    /// <param name="columnChangedEventHandler"></param>
    internal static void UnsubscribeColumnsEvents(Avalonia.Controls.DataGrid? dataGrid,
        EventHandler<AvaloniaPropertyChangedEventArgs> columnHeaderChangedEventHandler,
        EventHandler<AvaloniaPropertyChangedEventArgs> columnChangedEventHandler)
    {
        // A null grid is ignored, so this can be called before a grid is attached.
        if (dataGrid == null)
            return;

        foreach (var column in dataGrid.Columns)
        {
            DataGridColumnExtension.GetColumnHeader(column)
                .PropertyChanged -= columnHeaderChangedEventHandler;
            column.PropertyChanged -= columnChangedEventHandler;
        }
    }

    /// <summary>
    /// Reacts to two header properties: filter text, which is applied directly, and numeric filter
    /// mode, which rebuilds the whole filter. Each change is mirrored into the view model's
    /// TableFilters at the column's index.
    /// </summary>
    internal static void OnColumnHeaderPropertyChanged(
        Avalonia.Controls.DataGrid dataGrid,
        DataGridColumnHeader columnHeader,
        ITableViewModel viewModel,
        AvaloniaPropertyChangedEventArgs args)
    {
        if (args.Property == DataGridColumnHeaderExtension.ColumnFilterTextProperty)
        {
            if (GetIsFilterLoading(dataGrid))
                return;

            var filter = args.NewValue as string ?? string.Empty;

            // проверяем нужна ли транслитерация
            var needTransliterate = TransliterationUtility.NeedTransliterate(filter);
            // When NeedTransliterate reports true, Cyrillic input is converted to Latin, and that
            // flag is passed on to ApplyTextFilter.
            if (needTransliterate)
                filter = TransliterationUtility.CyrillicToLatin(filter);

            // получаем колонку из заголовка и проверяем сортировку
            var column = columnHeader.GetColumn();
            // The sort comparer receives the transliterated text here, while CreateFilter passes
            // it the raw header text.
            if (column != null)
            {
                // применяем к сортировке
                if (column.CustomSortComparer is IFilterableComparer filterableComparer)
                    filterableComparer.Filter = filter;
            }

            // применяем к списку
            dataGrid.ApplyTextFilter(columnHeader, filter, needTransliterate);

            // если нужно отображать фильтры
            if (viewModel is { } vm && GetHasFilters(dataGrid))
            {
                // Pads TableFilters first so indexing by the header's column position stays in
                // range.
                EnsureTableFilters(dataGrid, vm);

                // меняем значение фильтра
                vm.TableFilters[dataGrid.GetColumnIndex(columnHeader)].FilterText = filter;
            }
        }
        else if (args.Property == DataGridColumnHeaderExtension.ColumnNumberFilterTypeProperty)
        {
            // The numeric mode is captured inside the built predicates, so the whole filter is
            // rebuilt rather than patched.
            if (GetIsFilterLoading(dataGrid))
                return;

            // создаем заново фильтры
            CreateFilter(dataGrid);

            // если нужно отображать фильтры
            if (viewModel is { } vm)
            {
                // получаем колонку из заголовка и проверяем сортировку
                if (columnHeader.GetColumn() is { } column)
                {
                    // Pads TableFilters first so the column's index stays in range.
                    EnsureTableFilters(dataGrid, vm);

                    // меняем значение фильтра
                    vm.TableFilters[dataGrid.Columns.IndexOf(column)].NumericFilterType =
                        columnHeader.GetColumnNumberFilterType();
                }
            }
        }
    }

    /// <summary>
    /// Handles only Width changes, and only when a view model is present; the column Tag serves as
    /// the key into ColumnsInfo, and columns without a Tag or without an entry are skipped.
    /// </summary>
    internal static void OnColumnPropertyChangedd(DataGridColumn? column, ITableViewModel? viewModel,
        AvaloniaProperty property)
    {
        if (property != DataGridColumn.WidthProperty || viewModel == null)
            return;

        // получаем имя колонки
        var columnName = column?.Tag?.ToString();
        if (string.IsNullOrWhiteSpace(columnName))
            return;

        // если есть информация о колонке
        if (!viewModel.ColumnsInfo.TryGetValue(columnName, out var value))
            return;

        // обновляем ширину
        value.Width = column?.Width.IsAbsolute == true && !double.IsNaN(column.Width.DisplayValue)
            ? column.Width.DisplayValue
            : -1;
    }

    /// <summary>
    /// Example with a filter of 100: LessOrEqual keeps 99.5 and drops 100.01, while Equal keeps
    /// only 100. An unknown mode throws while the predicate runs during filtering.
    /// </summary>
    private static bool CheckNumeric(decimal value, decimal filter, DataGridColumnNumericFilterType filterType) =>
        filterType switch
        {
            DataGridColumnNumericFilterType.Equal => value.Equals(filter),
            DataGridColumnNumericFilterType.LessOrEqual => value <= filter,
            DataGridColumnNumericFilterType.MoreOrEqual => value >= filter,
            _ => throw new NotSupportedException("Unknown numeric filter operation"),
        };

    /// <summary>
    /// Appends default entries, with null text and Equal mode, until TableFilters is as long as the
    /// column list, and never removes any. Example: 5 columns and 3 filters add 2 entries.
    /// </summary>
    private static void EnsureTableFilters(Avalonia.Controls.DataGrid dataGrid, ITableViewModel viewModel)
    {
        var dif = dataGrid.Columns.Count - viewModel.TableFilters.Count;
        if (dif <= 0)
            return;

        for (var i = 0; i < dif; i++)
            viewModel.TableFilters.Add(new DataGridFilterInfo(null, DataGridColumnNumericFilterType.Equal));
    }

    #endregion
}
