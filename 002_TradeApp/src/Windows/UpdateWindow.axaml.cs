/*
 * Shows an update prompt whose view model holds a reference to this window. ShowAndWaitAsync
 * returns a task that completes with the value passed to Hide(bool), or with false if the window
 * closes first.
 */
using Avalonia.Controls;
using Avalonia.Input;
using ReactiveUI;
using System;
using System.Threading.Tasks;
using TradeApp.ViewModels;

namespace TradeApp.Windows;

public partial class UpdateWindow : Window
{
    private TaskCompletionSource<bool>? _taskCompletionSource;

    UpdateWindowViewModel? ViewModel => DataContext as UpdateWindowViewModel;

    public UpdateWindow()
    {
        InitializeComponent();
        DataContext = new UpdateWindowViewModel(this, false);
    }

    public UpdateWindow(bool isShowingOnStartup)
    {
        InitializeComponent();
        DataContext = new UpdateWindowViewModel(this, isShowingOnStartup);
    }

    internal Task<bool> ShowAndWaitAsync()
    {
        // Each call creates a new source, so each caller waits on its own task.
        _taskCompletionSource = new TaskCompletionSource<bool>();
        Show();
        return _taskCompletionSource.Task;
    }

    internal void Hide(bool result)
    {
        Hide();
        _taskCompletionSource?.TrySetResult(result);
    }

    protected override void OnClosed(EventArgs e)
    {
        ViewModel?.Dispose();
        // If the window closes without Hide(bool), the waiting caller gets false; TrySetResult
        // keeps any result that was already set.
        _taskCompletionSource?.TrySetResult(false);
        base.OnClosed(e);
    }

    private void HeaderPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        BeginMoveDrag(e);
    }

    private void ChangeLogBlockPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (DataContext is not UpdateWindowViewModel viewModel)
            return;

        // Execute returns an observable that does nothing until it is subscribed, so Subscribe is
        // what runs the command.
        viewModel.OpenChangeLogCommand.Execute().Subscribe().Dispose();
    }
}
