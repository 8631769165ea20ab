using System.Collections.Generic;
using TradeApp.Models.TradingSystem;

namespace TradeApp.TradingSystem.Interfaces;

/// <summary>
/// Интерфейс хранилища истории тиков для системы торговли
/// </summary>
interface ITradeStorage
{
    /// <summary>
    /// Добавляет тик в хранилище истории тиков
    /// </summary>
    /// <param name="tick">Тик для добавления</param>
    void Add(Tick tick);

    /// <summary>
    /// Получает последний добавленный тик из хранилища
    /// </summary>
    /// <returns>Последний тик или null, если хранилище пустое</returns>
    Tick? GetLast();

    /// <summary>
    /// Получает все тики из хранилища
    /// </summary>
    /// <returns>Коллекция всех тиков</returns>
    IEnumerable<Tick> GetTicks();

    /// <summary>
    /// Очищает хранилище, удаляя все тики
    /// </summary>
    void Clear();
}
