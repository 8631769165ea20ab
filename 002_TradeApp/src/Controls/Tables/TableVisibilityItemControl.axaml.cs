using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using TradeApp.ViewModels.Tables;
using TradeApp.Models;

namespace TradeApp.Controls.Tables;

public partial class TableVisibilityItemControl : UserControl
{
    public TableVisibilityItemControl()
    {
        InitializeComponent();
    }
    
    public event EventHandler<string>? OnCheckedChanged;
    
    // Получаем доступ к ViewModel через DataContext
    private TableColumnInfo? ViewModel => DataContext as TableColumnInfo;

    // 1. Клик по заголовку (CaptionTextBlock или фон всей строки)
    private void Root_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Игнорируем нажатия, если они приходятся на сам CheckBox
        if (e.Source is CheckBox || (e.Source as Visual)?.FindAncestorOfType<CheckBox>() != null)
        {
            return;
        }

        var vm = ViewModel;
        if (vm == null) return;

        // Проверяем, видимая ли это колонка
        if (vm.IsVisible)
        {
            // ПРОВЕРКА: Можно ли скрыть эту колонку?
            // Ищем таблицу
            var visible = (this.FindAncestorOfType<TableVisibilityControl>()?.DataContext as TableVisibilityViewModel);
            if (visible != null)
            {
                // Считаем, сколько видимых колонок ВСЕГО
                int visibleCount = visible.Source.Where(x => x.IsVisible).Take(2).Count();

                // Если видимых колонок 1 — НЕ СКРЫВАЕМ
                if (visibleCount == 1)
                {
                    return;
                }
            }
        }

        // Если можно скрывать — переключаем
        vm.IsVisible = !vm.IsVisible;
        
        // Оповещаем наружу
        OnCheckedChanged?.Invoke(this, vm.Name);
        // Помечаем событие как обработанное, чтобы клик не "провалился" выше
        e.Handled = true; 
    }

    // 2. Изменение галочки через CheckBox (IsChecked="{Binding IsVisible}")
    private void CheckBox_Click(object? sender, RoutedEventArgs e)
    {
        var vm = ViewModel;
        if (vm == null) return;

        // ПРОВЕРКА: Если это попытка СКРЫТЬ видимую колонку
        // MVVM уже переключил флаг IsVisible на false. Мы проверяем, нашли ли мы еще хоть одну видимую.
        var visible = (this.FindAncestorOfType<TableVisibilityControl>()?.DataContext as TableVisibilityViewModel);
        if (visible != null)
        {
            bool anyVisible = visible.Source.Any(x => x.IsVisible);
            
            // Если после нашего нажатия не осталось ни одной видимой колонки — ОТМЕНЯЕМ
            if (!anyVisible)
            {
                vm.IsVisible = !vm.IsVisible;
                return;
            }
        }

        // Если изменение прошло успешно, оповещаем
        OnCheckedChanged?.Invoke(this, vm.Name);
    }
}
