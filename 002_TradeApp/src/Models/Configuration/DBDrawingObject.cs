/*
 * Maps a chart drawing to a storable row and back. The drawing's Guid becomes a string key and its
 * point list becomes one semicolon-joined string. GetSource rebuilds a DrawingObject from those
 * values.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Collections.Generic;
using TradeApp.Windows.Chart.Drawings;

namespace TradeApp.Models.Configuration
{
    internal sealed class DBDrawingObject : DrawingObject
    {
        /// <summary>
        /// Leaves the row empty, passing 0 to the base constructor, for code that sets the
        /// properties afterward.
        /// </summary>
        public DBDrawingObject() : base( 0 )
        {

        }

        /// <summary>
        /// The row of a chart drawing, for the owner whose hash code is given (ChartDrawingsStorage
        /// saves each drawing of a symbol this way); GetSource reads it back.
        /// </summary>
        public DBDrawingObject( Int32 ownerId, DrawingObject drawing )
            : base( drawing.ID, drawing.Price, drawing.Color, drawing.Thick, drawing.TickSize, drawing.DashStyle, new List<DrawingPoint>(), drawing.PropertiesJSON, drawing.ToolName )
        {
            ID = drawing.ID.ToString();
            OwnerID = ownerId;
            // Points are written as their string forms joined by ';', the same separator GetSource
            // splits on.
            DrawingPointsStr = String.Join( ';', drawing.Points );
            IsActivated = drawing.IsActivated;
            Timestamp = drawing.Timestamp;
        }

        [Key]
        public String ID { get; init; } = String.Empty;

        public Int32 OwnerID { get; init; }

        public String DrawingPointsStr { get; init; } = String.Empty;

        public override Int32 Thick { get => ThickInternal; set => ThickInternal = value; }

        public DrawingObject GetSource()
        {
            // If the stored ID is not a valid Guid, the drawing gets a new random one, so the
            // rebuilt drawing no longer matches the row's key.
            if( !Guid.TryParse( ID, out Guid id ) )
            {
                id = Guid.NewGuid();
            }
            DrawingObject retObj = new( id, Price, Color, Thick, TickSize, DashStyle, new List<DrawingPoint>(64), PropertiesJSON, ToolName )
            { 
                IsActivated = IsActivated,
                Type = Type,
                Timestamp = Timestamp
            };

            if( !String.IsNullOrEmpty( DrawingPointsStr ) )
            {
                // Empty pieces are dropped and any piece that TryParse rejects is skipped. For
                // example, a string holding two valid points with an empty gap between them yields
                // just those two points.
                foreach( String dp in DrawingPointsStr.Split( ';', StringSplitOptions.RemoveEmptyEntries ) )
                {
                    if( DrawingPoint.TryParse( dp, out var drawingPoint ) )
                    {
                        retObj.Points.Add( drawingPoint );
                    }
                }
            }

            return retObj;
        }
    }
}
