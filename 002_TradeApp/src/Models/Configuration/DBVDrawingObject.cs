using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using TradeApp.Windows.Chart.Drawings;
using SpanJson;
using TradeApp.Windows.ChartNew.Elements;

namespace TradeApp.Models.Configuration;

internal sealed class DBVDrawingObject : VDrawingObject
{
    /// <summary>
    /// The Line type and the 0 are placeholders; the stored columns are filled in after
    /// construction.
    /// </summary>
    public DBVDrawingObject() : base(VDrawingObjectType.Line, 0) { }

    [Key]
    public string ID
    {
        get;
        init;
    } = string.Empty;

    public int OwnerID
    {
        get;
        init;
    }

    public string DrawingPointsJson
    {
        get;
        init;
    } = string.Empty;

    public VDrawingObject GetSource()
    {
        // A key that is not a GUID gets a random GUID, so the rebuilt object's ID changes on every
        // load.
        if (!Guid.TryParse(ID, out var guid))
            guid = Guid.NewGuid();

        var source = new VDrawingObject(
            guid, Type, Color, Thick, TickSize, DashStyle);

        // Points are stored as UTF-16 JSON of a ChartDrawingPoint list; an empty string means no
        // points.
        if (!string.IsNullOrEmpty(DrawingPointsJson))
        {
            var points = JsonSerializer.Generic.Utf16
                .Deserialize<List<ChartDrawingPoint>>(DrawingPointsJson);
            source.Points.AddRange(points);
        }

        return source;
    }
}
