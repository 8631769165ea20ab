/*
 * Turns an authorization window into an awaitable step: ShowAndWaitAsync opens it and returns a
 * task that completes when HideWithResult supplies an outcome, or with false when the window
 * closes. The product icon is applied on open only if product context is initialized, and Enter
 * asks the bound view model to authorize.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform;
using TradeApp.Core.Product;
using TradeApp.ViewModels;

namespace TradeApp.Windows;

public abstract class AuthorizationWindowBase : Window
{
    private TaskCompletionSource<bool> _authorizationTaskCompletionSource;
    
    internal Task<bool> ShowAndWaitAsync()
    {
        // Continuations run asynchronously, so code awaiting the result does not run inside
        // HideWithResult or OnClosed.
        var taskCompletionSource = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        _authorizationTaskCompletionSource = taskCompletionSource;

        Show();

        return taskCompletionSource.Task;
    }

    internal void HideWithResult(bool result)
    {
        base.Hide();

        // TrySetResult keeps the first outcome, so HideWithResult(true) followed by a close still
        // yields true.
        _authorizationTaskCompletionSource?.TrySetResult(result);
    }

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);

        ApplyProductIcon();
    }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);

        _authorizationTaskCompletionSource?.TrySetResult(false);
    }

    protected void ApplyProductIcon()
    {
        if (!ProductContext.IsInitialized)
            return;

        var productIconAsset = AssetLoader.Open(new Uri(ProductContext.Current.IconAssetUri));
        Icon = new WindowIcon(productIconAsset);
    }
    
    private void KeyDownEvent(object sender, KeyEventArgs a)
    {
        if (a.Key == Key.Enter)
            if (DataContext is AuthorizationWindowViewModelBase authWindowViewModel)
                authWindowViewModel.AuthorizeAsync(this);
    }
}
