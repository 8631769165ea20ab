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
    /// The Line type and the zeros are placeholders; the stored columns are filled in after
    /// construction.
    /// </summary>
    public DBVDrawingObject() : base(Guid.Empty, VDrawingObjectType.Line, default, 0, 0, default) { }

    /// <summary>
    /// The row of a chart drawing, for the owner whose hash code is given (VChartDrawingsStorage
    /// saves each drawing of a symbol this way).
    /// </summary>
    public DBVDrawingObject(int ownerId, VDrawingObject drawing)
        : base(drawing.ID, drawing.Type, drawing.Color, drawing.Thick, drawing.TickSize, drawing.DashStyle)
    {
        ID = drawing.ID.ToString();
        OwnerID = ownerId;
        DrawingPointsJson = drawing.Points.Count == 0
            ? string.Empty
            : JsonSerializer.Generic.Utf16.Serialize(drawing.Points);
    }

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
