/*
 * Chart drawing tools: lines, rays, rectangles, horizontal and vertical levels, and simple up or
 * down price levels. Line is pinned to 0, and each later member counts up by one.
 */
using System.ComponentModel;

namespace TradeApp.Windows.Chart.Drawings {
	internal enum VDrawingObjectType {
		[Description( "Line" )]
		Line = 0,
		[Description( "Ray" )]
		Ray,
		[Description( "HorLine" )]
		HorLine,
		[Description( "HorRay" )]
		HorRay,
		[Description( "Rectangle" )]
		Rectangle,
		[Description( "HorisontalLevel" )]
		HorisontalLevel,
		[Description( "VerticalLevel" )]
		VerticalLevel,
		[Description( "PriceLevelSimpleUp" )]
		PriceLevelSimpleUp,
		[Description( "PriceLevelSimpleDown" )]
		PriceLevelSimpleDown,
	}
}
