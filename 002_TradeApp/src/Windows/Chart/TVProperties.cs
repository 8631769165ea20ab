/*
 * Carries one chart drawing's state: a case-sensitive property bag, its points, its identifiers,
 * its tool name and a JSON text that only this assembly can set.
 */
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using TradeApp.Windows.Chart.Drawings;
using System.Runtime.CompilerServices;

namespace TradeApp.Windows.Chart;

public class TVProperties
{
    public Dictionary<string, object> Properties { get; set; }
    public List<DrawingPoint> Points { get; set; }
    public string ID { get; set; }
    public string JSON { get; internal set; }
    public string ToolName { get; set; }
    public string GlobalID { get; set; }
    /// <summary>
    /// Strings and collections start empty, so no member is null after construction.
    /// </summary>
    public TVProperties()
    {
        Properties = new Dictionary<string, object>(StringComparer.Ordinal);
        Points = new List<DrawingPoint>();
        ID = string.Empty;
        JSON = string.Empty;
        ToolName = string.Empty;
        GlobalID = string.Empty;
    }
}
