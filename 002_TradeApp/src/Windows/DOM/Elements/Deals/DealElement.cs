using System;
using TradeApp.ViewModels.Docking.Documents;

namespace TradeApp.Windows.DOM.Elements.Deals
{
	/// <summary>
	/// Represents a floating deals element
	/// </summary>
	/// <remarks>
	/// Initializes a new instance of the <see cref="DealElement"/> class.
	/// </remarks>
	/// <param name="ticks">Time ticks indicating current time</param>
	/// <param name="orderSide">Order side</param>
	internal sealed class DealElement(long ticks, Braroro.Enums.OrderSide orderSide)
	{
		/// <summary>
		/// Quantity used for the last text measure
		/// </summary>
		private long _lastMeasureQuantity;

		/// <summary>
		/// Indicates if deals last drawing text is hidden
		/// </summary>
		private bool _isLastDrawingTextHidden;

		/// <summary>
		/// Last used size by volume option
		/// </summary>
		private bool _sizeByVolumeDealsFeed;

		/// <summary>
		/// Inflated around center rectangular for current item
		/// </summary>
		private SkiaSharp.SKRect _bounds;

		/// <summary>
		/// Indicates the max-bounds of text measure
		/// </summary>
		private int _lastTextMaxBounds;

		/// <summary>
		/// The following states are handled to prevent having to redo the computation in a new render frame
		/// and to save CPU resources at all costs. The <see cref="_lastMeasureQuantity"/> is being verified along
		/// and if it changes, the given element is refershed, basically the text string is recomputed.
		/// </summary>
		private bool _minimizeVolume;

		/// <summary>
		/// Cached radius for current element
		/// </summary>
		private long _radius;

		/// <summary>
		/// Sizing parameters
		/// </summary>
		private int _minQuantityRadius;

		/// <summary>
		/// Sizing parameters
		/// </summary>
		private long _minQuantity;

		/// <summary>
		/// Sizing parameters
		/// </summary>
		private int _maxQuantityRadius;

		/// <summary>
		/// Sizing parameters
		/// </summary>
		private long _maxQuantity;

		/// <summary>
		/// Current element accuracy level
		/// </summary>
		private byte _lastAccuracy;

		/// <summary>
		/// Points where the text line is currently created to be drawn
		/// </summary>
		private SkiaSharp.SKPoint _shift;

		/// <summary>
		/// Deals aggressive state
		/// </summary>
		private float _aggressive;

		/// <summary>
		/// Describes whether the element is currently visible in the space and will be also rendered
		/// </summary>
		private bool _isVisible;

		/// <summary>
		/// Indicates if element needs to be updated
		/// </summary>
		private bool _isNeedUpdate;

		/// <summary>
		/// Gets time when element is alive
		/// </summary>
		public long TradeTime => ticks;

		/// <summary>
		/// Gets order side
		/// </summary>
		public Braroro.Enums.OrderSide OrderSide => orderSide;

		/// <summary>
		/// Gets or sets agregated 
		/// </summary>
		public bool Aggregated { get; set; }

		/// <summary>
		/// Gets or sets quantity amount
		/// </summary>
		public long Quantity { get; set; }

		/// <summary>
		/// Gets or sets quantity amount by money
		/// </summary>
		public long QuantityInUSD { get; set; }

		/// <summary>
		/// Gets or sets min price
		/// </summary>
		public long MinPrice { get; set; } = long.MaxValue;

		/// <summary>
		/// Gets or sets max price
		/// </summary>
		public long MaxPrice { get; set; } = long.MinValue;

		/// <summary>
		/// Inflated around center rectangular for current item.
		/// </summary>
		/// <remarks>
		/// The <paramref name="Bounds.Right"/> is <c>0</c>. The <paramref name="Bounds.Width"/>
		/// is twice of <see cref="Radius"/>.
		/// </remarks>
		public SkiaSharp.SKRect Bounds
		{
			get => _bounds;
			set
			{
				if (_bounds.Equals(value))
					return;
				_bounds = value;
			}
		}

		/// <summary>
		/// Gets or sets visible text
		/// </summary>
		public string Text { get; set; } = string.Empty;

		/// <summary>
		/// Gets deals last drawing text is hidden 
		/// </summary>
		public bool IsLastDrawingTextHidden
		{
			get => _isLastDrawingTextHidden;
			set
			{
				if (_isLastDrawingTextHidden == value)
					return;

				_isNeedUpdate = true;
				_isLastDrawingTextHidden = value;
			}
		}

		/// <summary>
		/// Gets or sets shift from the global dom view port
		/// </summary>
		public SkiaSharp.SKPoint Shift
		{
			get => _shift;
			set => _shift = value;
		}

		/// <summary>
		/// Gets or sets aggressive state
		/// </summary>
		public float Aggressive
		{
			get => _aggressive;
			set => _aggressive = value;
		}

		/// <summary>
		/// Gets or sets a visible state
		/// </summary>
		public bool Visible
		{
			get => _isVisible;
			set => _isVisible = value;
		}

		/// <summary>
		/// Gets or sets indicates if element need to be updated
		/// </summary>
		public bool NeedUpdate
		{
			get => _isNeedUpdate;
			set => _isNeedUpdate = value;
		}

		/// <summary>
		/// Refreshes cached data. Best to be called when Bounds are changed
		/// </summary>
		public void RefreshElement(DomRenderOptions options, DomViewModel model)
		{
			// When the size-by-volume option changes, a rebuild is forced even if nothing else has
			// changed.
			if (_sizeByVolumeDealsFeed != options.SizeByVolumeDealsFeed)
				NeedUpdate = true;

			// Nothing is recalculated unless an update was requested, so stable deals cost nothing
			// per frame.
			if (options.Symbol is null || !NeedUpdate || model.OwnerWindow is null)
				return;

			long num;
			byte dec;
			if (model.UserSettings.GeneralConfig.EffectiveVolumeInDollars)
			{
				num = QuantityInUSD;
				dec = options.Symbol.MoneySizeCount;
			}
			else
			{
				num = Quantity;
				dec = options.Symbol.StepSizeCount;
			}

			// The text and its measured width are rebuilt only when the value, accuracy or
			// minimize option changes. Resetting _radius forces the size to be recalculated,
			// because the text width takes part in it.
			if (Text.Length == 0 || _lastMeasureQuantity != num
				|| _lastAccuracy != model.UserSettings.GeneralConfig.Accuracy
				|| model.UserSettings.GeneralConfig.MinimizeVolume != _minimizeVolume)
			{
				Text = TradeApp.Core.Utils.TextUtility.ValueToText(num, dec,
					model.UserSettings.GeneralConfig.MinimizeVolume,
					model.UserSettings.GeneralConfig.GetAccuracy(
					model.UserSettings.GeneralConfig.EffectiveVolumeInDollars));
				_lastTextMaxBounds = model.SimpleMeasureText(Text, true, true);
				_lastAccuracy = model.UserSettings.GeneralConfig.Accuracy;
				_lastMeasureQuantity = num;
				_radius = 0;
				_minimizeVolume = model.UserSettings.GeneralConfig.MinimizeVolume;
			}
			if (_radius == 0
				|| _sizeByVolumeDealsFeed != options.SizeByVolumeDealsFeed
				|| model.DealsSettings.MinRadius != _minQuantityRadius
				|| model.DealsSettings.MinQuantity != _minQuantity
				|| model.DealsSettings.MaxRadius != _maxQuantityRadius
				|| model.DealsSettings.MaxQuantity != _maxQuantity)
			{
				// Linear scaling between the minimum and maximum radius. For MinRadius 5,
				// MaxRadius 25, MinQuantity 0, MaxQuantity 100 and Quantity 50, the radius is 5 +
				// 50*20/100 = 15. The 0.1 floor keeps equal or reversed quantity limits from
				// dividing by zero.
				_radius = options.SizeByVolumeDealsFeed ? (long)Math.Ceiling(
					model.DealsSettings.MinRadius + Math.Max(0, Quantity - model.DealsSettings.MinQuantity) *
						(model.DealsSettings.MaxRadius - model.DealsSettings.MinRadius) /
						(Math.Max((decimal)0.1, model.DealsSettings.MaxQuantity - model.DealsSettings.MinQuantity)))
						: 1;
				// The bubble grows so the text fits in 1.8 radii. For a text 36 wide the radius
				// becomes 20.
				if (_lastTextMaxBounds > _radius * 1.8)
					_radius = (long)Math.Ceiling(_lastTextMaxBounds / 1.8f);
				// The final clamp wins over the text fit, so long text can overflow the maximum
				// radius.
				_radius = Math.Min(model.DealsSettings.MaxRadius, _radius);
				_radius = Math.Max(model.DealsSettings.MinRadius, _radius);

				_minQuantity = model.DealsSettings.MinQuantity;
				_maxQuantity = model.DealsSettings.MaxQuantity;
				_minQuantityRadius = model.DealsSettings.MinRadius;
				_maxQuantityRadius = model.DealsSettings.MaxRadius;
			}
			_sizeByVolumeDealsFeed = options.SizeByVolumeDealsFeed;

			if (Aggregated)
			{
				// An aggregated deal never shrinks below its previous width, and it spans every
				// price row from MinPrice to MaxPrice inclusive.
				float width = Math.Max(_radius * 2, Bounds.Width);
				int h = -model.QuoteElementHalfHeight;
				// One row is added because the range is inclusive. For example, MinPrice 100 and
				// MaxPrice 102 cover 3 rows.
				long _priceDif = MaxPrice - MinPrice + 1;
				Bounds = new(-width, h, 0, h + _priceDif * model.QuoteElementHeight);
			}
			else
				Bounds = new(-2 * _radius, -_radius, 0, _radius);

			NeedUpdate = false;
		}
	}
}
