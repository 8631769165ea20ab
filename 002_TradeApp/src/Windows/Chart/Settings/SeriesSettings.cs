/*
 * Holds a chart type plus a case-sensitive settings bag, and compares two instances by their
 * content.
 */
using System.Runtime.CompilerServices;

namespace TradeApp.Windows.Chart.Settings;

public sealed class SeriesSettings
{
    public int ChartType { get; set; }
    public Dictionary<string, object> Values { get; set; }

    public bool IsEquals(SeriesSettings obj)
    {
        // Equal counts plus every key being found with an Equals-equal value mean both bags hold
        // the same pairs.
        if (ChartType != obj.ChartType || Values.Count != obj.Values.Count) return false;
        foreach (var item in Values) 
            if(!obj.Values.TryGetValue(item.Key, out var val) || !Equals(val, item.Value)) return false;
        return true;
    }

    public SeriesSettings()
    {
        Values = new Dictionary<string, object>(StringComparer.Ordinal);
    }
}
