/*
 * Event arguments for chart drawings, carrying the drawing that was added, the drawings that were
 * removed, or the new and previous value of a changed drawing.
 */
using System;
using System.Collections.Generic;

namespace TradeApp.Windows.Chart.Drawings;

internal sealed class DrawingObjectsAddedArgs : EventArgs
{
    public DrawingObjectsAddedArgs(DrawingObject drawing) => AddedDrawing = drawing;

    public DrawingObject AddedDrawing { get; private set; }
}

internal sealed class DrawingObjectsRemovedArgs : EventArgs
{
    public DrawingObjectsRemovedArgs(DrawingObject drawing) => RemovedDrawings = [drawing];

    /// <summary>
    /// The set is copied into a new list, so later changes to the caller's set do not alter the
    /// event's list.
    /// </summary>
    public DrawingObjectsRemovedArgs(HashSet<DrawingObject> drawings) => RemovedDrawings = [.. drawings];

    public List<DrawingObject> RemovedDrawings { get; private set; }
}

internal sealed class DrawingObjectsChangedArgs : EventArgs
{
    public DrawingObjectsChangedArgs(DrawingObject drawing, DrawingObject previousDrawing)
    {
        NewValue = drawing;
        PreviousValue = previousDrawing;
    }

    public DrawingObject NewValue { get; init; }

    public DrawingObject PreviousValue { get; init; }
}
