namespace TradeApp.Windows.DOM.Elements.Deals;

using System;
using System.Runtime.CompilerServices;

using Models.Configuration.DOM;
using ViewModels.Docking.Documents;

/// <summary>
/// Реализация коллекции DOM элементов.
/// Построена по типу очереди кольца (фиксированное КОЛИЧЕСТВО элементов)
/// </summary>
internal sealed class DealsFeed(DomViewModel vm)
{
    /// <summary>
    /// Массив элементов коллекции.
    /// </summary>
    private readonly DealElement?[] _elements = new DealElement?[500];


    /// <summary>
    /// Кол-во фактически добавленных элементов.
    /// </summary>
    public int Length { get; private set; }

    /// <summary>
    /// Указывает с какого элемента в коллекции начнется отображение в DOM
    /// </summary>
    public int Position { get; private set; } = 0;

    /// <summary>
    /// Кол-во добавленных элементов за всё время отображения сделок.
    /// </summary>
    public long AddedCount { get; private set; } = 0;

    #region Работа с элементами для добавления.

    /// <summary>
    /// Итератор по всем существующим элементам.
    /// </summary>
    /// <param name="index">Порядковый номер элемента.</param>
    public DealElement? this[int index] => (uint)index >= (uint)_elements.Length ?
        null : _elements[(Position == 0) ? index : (index + Position) % 500];

    /// <summary>
    /// Same as the single-index indexer, but reads from a caller-supplied start instead of the
    /// current Position, so a reader can keep a fixed view while new deals arrive.
    /// </summary>
    public DealElement? this[int index, int startPosition] => (uint)index >= (uint)_elements.Length ? null : _elements[(startPosition == 0) ? index : (index + startPosition) % 500];

    /// <summary>
    /// Добавление нового элемента в коллекцию.
    /// </summary>
    /// <param name="newElement">Добавляемый элемент.</param>
    public void AddDealElement(DealElement newElement)
    {
        // Deals under the configured minimum are dropped entirely: they never take a slot and do
        // not count in AddedCount.
        if (IsBelowMinVolume(newElement, vm.UserSettings.DealsConfig, vm.UserSettings.GeneralConfig.VolumeInDollars)) return;

        // Writes just past the newest element; once Length is 500 this slot is the oldest one, so
        // it is overwritten.
        _elements[(Position + Length) % 500] = newElement;
        AddedCount++;
        // While the ring is not full only Length grows; after that Position moves forward so index
        // 0 is still the oldest element, e.g. the 501st deal makes Position 1.
        if (Length < 500)
        {
            Length++;
        }
        else
        {
            Position++;
            Position %= 500;
        }
    }

    /// <summary>
    /// Walks raw slots in storage order, not from Position, and stops at the first empty slot.
    /// </summary>
    public void DoActionAll(Action<DealElement> action)
    {
        for (int i = 0; i < 500 && _elements[i] is not null; i++)
            action.Invoke(_elements[i]!);
    }

    /// <summary>
    /// On an empty feed this reads index -1, which the indexer maps to null, so the result is null
    /// despite the non-null return type.
    /// </summary>
    public DealElement Last() => this[Length - 1]!;

    #endregion


    /// <summary>
    /// The array is not cleared, so DoActionAll still reaches the old elements after Clear.
    /// </summary>
    public void Clear()
    {
        Position = Length = 0;
        AddedCount = 0L;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static bool IsBelowMinVolume(DealElement element, DealsConfig config, bool volumeInDollars) =>
        volumeInDollars ?
            (decimal)element.QuantityInUSD < config.MinVolumeToRemoveDealsInUSDLong :
            element.Quantity < config.MinVolumeToRemoveDealsLong;
}
