/*
 * Holds the style and anchor points of one chart drawing, and raises change notifications for
 * Color, Thick and DashStyle. Point edits are staged in TempPoints through SetTempPoints and
 * become the real Points only when ApplyTempPoints is called, which then raises a single
 * notification.
 */
using Avalonia.Media;
using System.ComponentModel.DataAnnotations.Schema;

namespace TradeApp.Windows.Chart.Drawings
{
    internal class VDrawingObject : TradeApp.ViewModels.ViewModelBase
    {
        private Avalonia.Media.Color _color;

        private int _thick;

        private TradeApp.Core.Enums.DashStyle _dashStyle;

        private byte _tickSize;

        private System.Guid _id;

        private VDrawingObjectType _type;

        private readonly System.Collections.Generic.List<TradeApp.Windows.ChartNew.Elements.ChartDrawingPoint> _points;

        private readonly System.Collections.Generic.List<TradeApp.Windows.ChartNew.Elements.ChartDrawingPoint> _tempPoints;

		/// <summary>
		/// Style fields are assigned directly, so construction raises no change notifications.
		/// </summary>
		public VDrawingObject(System.Guid id, VDrawingObjectType type, Avalonia.Media.Color color, int thick, byte tickSize, TradeApp.Core.Enums.DashStyle dashStyle)
		{
            _points = new System.Collections.Generic.List<TradeApp.Windows.ChartNew.Elements.ChartDrawingPoint>(2);
			_tempPoints = new System.Collections.Generic.List<TradeApp.Windows.ChartNew.Elements.ChartDrawingPoint>(2);
			ID = id;
			Type = type;
			TickSize = tickSize;
			_color = color;
			_thick = thick;
			_dashStyle = dashStyle;
		}

		public Avalonia.Media.Color Color
		{
			get
			{
				return _color;
			}
			set
			{
				if (_color != value)
				{
					_color = value;
					RaisePropertyChanged("Color");
				}
			}
		}

		public int Thick
		{
			get
			{
				return _thick;
			}
			set
			{
				// Values above 4 are capped: setting 7 stores 4, and raises a notification only if
				// the stored value was not already 4; lower values, negatives included, pass
				// through.
				if (value > 4)
				{
					value = 4;
				}
				if (_thick != value)
				{
					_thick = value;
					RaisePropertyChanged("Thick");
				}
			}
		}

		public TradeApp.Core.Enums.DashStyle DashStyle
		{
			get
			{
				return _dashStyle;
			}
			set
			{
				if (value != _dashStyle)
				{
					_dashStyle = value;
					RaisePropertyChanged("DashStyle");
				}
			}
		}

        /// <summary>
        /// Setting TickSize or Type raises no PropertyChanged event.
        /// </summary>
        public byte TickSize
		{
			get
			{
				return _tickSize;
			}
			set
			{
				_tickSize = value;
			}
		}

		public System.Guid ID
		{
			get
			{
				return _id;
			}
			internal set
			{
				_id = value;
			}
		}

		public VDrawingObjectType Type
		{
			get
			{
				return _type;
			}
			set
			{
				_type = value;
			}
		}

		/// <summary>
		/// NotMapped tells mappers that honour data annotations, such as Entity Framework, not to
		/// persist the point lists.
		/// </summary>
		[NotMapped]
		internal System.Collections.Generic.List<TradeApp.Windows.ChartNew.Elements.ChartDrawingPoint> Points
		{
			get
			{
				return _points;
			}
		}

		[NotMapped]
		internal System.Collections.Generic.List<TradeApp.Windows.ChartNew.Elements.ChartDrawingPoint> TempPoints
		{
			get
			{
				return _tempPoints;
			}
		}

		/// <summary>
		/// Each setter compares before raising, so Update raises events only for the properties
		/// whose values changed, at most three.
		/// </summary>
		public void Update(Color color, TradeApp.Core.Enums.DashStyle style, int thick)
		{
			Color = color;
			DashStyle = style;
			Thick = thick;
		}

		public void ApplyTempPoints()
		{
			// Runs only with staged points, so an empty TempPoints never wipes the existing
			// points; the staged list is emptied once copied.
			if (TempPoints.Count == 0)
			{
				return;
			}
			Points.Clear();
			if (TempPoints.Count > 0)
			{
				Points.AddRange(TempPoints);
				TempPoints.Clear();
			}
			// This event name is not a property of the class, so listeners must match this exact
			// string.
			RaisePropertyChanged("ApplyTempPoints");
		}

		public void SetTempPoints(TradeApp.Windows.ChartNew.Elements.ChartDrawingPoint[] chartDrawingPoints)
		{
			// Staging replaces any earlier staged points; an empty array leaves TempPoints empty,
			// which ApplyTempPoints then treats as nothing to apply.
			TempPoints.Clear();
			if (chartDrawingPoints.Length != 0)
			{
				TempPoints.AddRange(chartDrawingPoints);
			}
		}
    }
}
