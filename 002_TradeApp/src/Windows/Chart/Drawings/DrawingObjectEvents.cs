/*
 * Event payloads for drawings that were added, changed or removed. Each carries the drawings
 * involved plus an optional Source that can be set at creation. The removal payload always holds a
 * list, wrapping a single drawing or copying a set, so handlers treat both cases the same.
 */
using System;
using System.Collections.Generic;

namespace TradeApp.Windows.Chart.Drawings;

internal sealed class DrawingObjectsAddedEventArgs : EventArgs
{
    public DrawingObjectsAddedEventArgs(DrawingObject drawing)
    {
        AddedDrawing = drawing;
    }

    public DrawingObject AddedDrawing { get; private set; }
    public object? Source { get; init; }
}

internal sealed class DrawingObjectsChangedEventArgs : EventArgs
{
    public DrawingObjectsChangedEventArgs(DrawingObject drawing, DrawingObject previousDrawing)
    {
        NewValue = drawing;
        PreviousValue = previousDrawing;
    }

    public DrawingObject NewValue { get; init; }
    public DrawingObject PreviousValue { get; init; }
    public object? Source { get; init; }
}

internal sealed class DrawingObjectsRemovedEventArgs : EventArgs
{
    public DrawingObjectsRemovedEventArgs(DrawingObject drawing)
    {
        RemovedDrawings = [drawing];
    }

    public DrawingObjectsRemovedEventArgs(HashSet<DrawingObject> drawings)
    {
        // Later changes to the set do not reach this list; its order follows the set's
        // enumeration.
        RemovedDrawings = new List<DrawingObject>(drawings);
    }

    public List<DrawingObject> RemovedDrawings { get; private set; }
    public object? Source { get; init; }
}
