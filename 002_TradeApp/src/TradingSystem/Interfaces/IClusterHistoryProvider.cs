using System;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.History;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Interfaces;

/// <summary>
/// Абстракция для запросов исторических данных по кластерам
/// </summary>
interface IClusterHistoryProvider
{
    /// <summary>
    /// Запрашивает исторические данные по кластерам для указанного символа, таймфрейма и диапазона дат
    /// </summary>
    /// <param name="symbol">Символ инструмента</param>
    /// <param name="intervalType">Тип интервала/таймфрейма</param>
    /// <param name="startInclusiveUtc">Начало диапазона дат (включительно) в UTC</param>
    /// <param name="endExclusiveUtc">Конец диапазона дат (не включительно) в UTC</param>
    /// <param name="cancellationToken">Токен для отмены операции</param>
    /// <returns>Список уровней исторических кластеров</returns>
    Task<IReadOnlyList<ClusterHistoryLevel>> RequestClusterHistoryAsync(
        Symbol symbol,
        KlineIntervalType intervalType,
        DateTime startInclusiveUtc,
        DateTime endExclusiveUtc,
        CancellationToken cancellationToken);
}
