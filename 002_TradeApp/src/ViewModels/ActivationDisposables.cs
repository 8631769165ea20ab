using ReactiveUI.Primitives.Disposables;

namespace TradeApp.ViewModels;

/// <summary>
/// ReactiveUI 26 hands a view model's activation block a MultipleDisposable; the view models tie
/// their subscriptions to it with DisposeWith, as they did with the older CompositeDisposable.
/// (ReactiveUI.Primitives holds the same method, but importing that namespace makes its Rx-like
/// operators clash with System.Reactive.Linq's.)
/// </summary>
internal static class ActivationDisposables
{
    internal static T DisposeWith<T>(this T item, MultipleDisposable disposables)
        where T : IDisposable
    {
        disposables.Add(item);
        return item;
    }
}
