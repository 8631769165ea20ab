/*
 * Wraps the array under the JSON key "list". List starts as an empty array, not null, until it is
 * set.
 */
using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.Exchanges.Bybit.REST;

internal sealed class BybitList<T>
{
    [DataMember(Name = "list")] public T[] List { get; set; } = [];
}
