/*
 * Backs a window that edits one VisualSettings object holding the colors and title of a DOM theme.
 * Each color property reads and writes a single field of that edited object, and on a real change
 * it asks ThemesManager to update the DOM theme so the edit shows at once. The constructor decides
 * which object is edited and which is kept as a rollback snapshot, depending on whether the theme
 * is new. It remembers the configured DOM theme, switches the configuration to Custom and points
 * DomViewModel.DefaultSettings at the edited object. After construction the window is expected to
 * end with either Save, which adds a new theme to DomViewModel.UserThemes, or RestoreDefaults,
 * which puts back the snapshot and the remembered configuration theme.
 */
using Avalonia.Media;
using Avalonia.Threading;
using ReactiveUI;
using System;
using System.Linq;
using TradeApp.Core;
using TradeApp.Core.Product;
using TradeApp.Core.Utils;
using TradeApp.Models.Configuration.App.Enums;
using TradeApp.Models.Configuration.DOM;
using TradeApp.ViewModels.Docking;
using TradeApp.ViewModels.Docking.Documents;

namespace TradeApp.ViewModels.Controls.DOM.Settings;

internal sealed class DOMThemeWindowViewModel : ViewModelBase
{
	/// <summary>
	/// Rollback copy used by RestoreDefaults. For a new theme it is the untouched source object;
	/// for an existing theme it is a clone taken in the constructor before any edit.
	/// </summary>
	private readonly VisualSettings baseSettings;

	/// <summary>
	/// Backing field for CanBeSaved. It starts true because a freshly opened theme always has a
	/// valid title, either its existing one or a generated unique one.
	/// </summary>
	private bool canBeSaved;

	/// <summary>
	/// Configured DOM theme at the moment the window opened, with null replaced by Obsidian.
	/// RestoreDefaults writes it back, because the constructor overwrites the configuration with
	/// Custom.
	/// </summary>
	private readonly DOMThemeType currentInterfaceTheme;

	/// <summary>
	/// Object every property below edits. For an existing theme this is the same instance that sits
	/// in DomViewModel.UserThemes, so edits change the stored theme in place until RestoreDefaults
	/// swaps it out.
	/// </summary>
	private readonly VisualSettings newSettings;

	/// <summary>
	/// Chooses between the clone-and-add path, used for a new theme, and the edit-in-place path,
	/// used for an existing one, in the constructor, RestoreDefaults and Save.
	/// </summary>
	private readonly bool isNewTheme;

	public double WindowHeight
	{
		// Height is computed on each read: 800 everywhere, and 800 + 15 = 815 when
		// ProgramCore.IsMacOS is true.
		get
		{
			var windowHeight = 800;
			if (ProgramCore.IsMacOS)
			{
				windowHeight += 15;
			}
			return windowHeight;
		}
	}

	/// <summary>
	/// Read through to the static DomViewModel value each time it is accessed; nothing is cached
	/// here.
	/// </summary>
	public bool IsPropMode => DomViewModel.IsPropMode;

	public string Title
	{
		get
		{
			return newSettings.Title;
		}
		// Validates a new title before storing it. It throws Avalonia's DataValidationException so
		// the binding shows the localized message next to the field, and it updates CanBeSaved so
		// the save action can be disabled.
		set
		{
			// An unchanged title is accepted before the duplicate check. This matters for an
			// existing theme: its own object is in UserThemes, so the loop below would otherwise
			// match the theme against itself and reject its own name.
			if (string.Equals(newSettings.Title, value, StringComparison.Ordinal))
			{
				CanBeSaved = true;
				return;
			}
			// Empty, null or whitespace-only titles are refused. CanBeSaved is cleared before the
			// throw, and the old title stays in newSettings.
			if (string.IsNullOrWhiteSpace(value))
			{
				CanBeSaved = false;
				throw new Avalonia.Data.DataValidationException(ProgramCore.Localizer["ThemeTitleRequired"]);
			}
			// The comparison is ordinal and case-sensitive, so "Dark" is rejected when "Dark"
			// exists but is accepted when only "dark" exists.
			foreach (VisualSettings userTheme in DomViewModel.UserThemes)
			{
				if (userTheme.Title.Equals(value, StringComparison.Ordinal))
				{
					CanBeSaved = false;
					throw new Avalonia.Data.DataValidationException(ProgramCore.Localizer["DOMThemeDuplicatesHint"]);
				}
			}
			// The title is stored only after both checks pass, so newSettings never holds a blank
			// or duplicate title that came through this setter.
			newSettings.Title = value;
			CanBeSaved = true;
			RaisePropertyChanged("Title");
			RaisePropertyChanged("CanBeSaved");
		}
	}

	public bool CanBeSaved
	{
		get
		{
			return canBeSaved;
		}
		// Notifies only on an actual change, so assigning the current value raises no event.
		set
		{
			if (canBeSaved == value)
			{
				return;
			}
			canBeSaved = value;
			RaisePropertyChanged("CanBeSaved");
		}
	}

	/// <summary>
	/// Taken from the current ProductContext on every read, so the view can show or hide
	/// crypto-only colors such as the funding and ADL ones below.
	/// </summary>
	public bool IsCrypto => ProductContext.Current.IsCrypto;

	public Avalonia.Media.Color Background
	{
		get
		{
			return newSettings.AreaBackColor;
		}
		// Each color setter follows this pattern: compare with the stored field and, only if it
		// differs, write it and request a DOM theme update. Assigning the same color therefore
		// triggers no update.
		set
		{
			if (newSettings.AreaBackColor != value)
			{
				newSettings.AreaBackColor = value;
				ProgramCore.ThemesManager.UpdateTheme(ThemesProviderType.DOM);
			}
		}
	}

	public Avalonia.Media.Color DensityLifetimeBackground
	{
		get
		{
			return newSettings.DensityLifetimeBackColor;
		}
		// The same pattern as Background, applied to the density lifetime background field.
		set
		{
			if (newSettings.DensityLifetimeBackColor != value)
			{
				newSettings.DensityLifetimeBackColor = value;
				ProgramCore.ThemesManager.UpdateTheme(ThemesProviderType.DOM);
			}
		}
	}

	public Avalonia.Media.Color QuotesBidBackground
	{
		get
		{
			return newSettings.QuotesBidBackColor;
		}
		// Quote background colors for the bid, ask and spread rows each map one-to-one onto their
		// own field of newSettings.
		set
		{
			if (newSettings.QuotesBidBackColor != value)
			{
				newSettings.QuotesBidBackColor = value;
				ProgramCore.ThemesManager.UpdateTheme(ThemesProviderType.DOM);
			}
		}
	}

	public Avalonia.Media.Color QuotesAskBackground
	{
		get
		{
			return newSettings.QuotesAskBackColor;
		}
		set
		{
			if (newSettings.QuotesAskBackColor != value)
			{
				newSettings.QuotesAskBackColor = value;
				ProgramCore.ThemesManager.UpdateTheme(ThemesProviderType.DOM);
			}
		}
	}

	public Avalonia.Media.Color QuotesSpreadBackground
	{
		get
		{
			return newSettings.QuotesSpreadBackColor;
		}
		set
		{
			if (newSettings.QuotesSpreadBackColor != value)
			{
				newSettings.QuotesSpreadBackColor = value;
				ProgramCore.ThemesManager.UpdateTheme(ThemesProviderType.DOM);
			}
		}
	}

	public Avalonia.Media.Color AuctionPriceBackground
	{
		get
		{
			return newSettings.AuctionPriceBackColor;
		}
		set
		{
			if (newSettings.AuctionPriceBackColor != value)
			{
				newSettings.AuctionPriceBackColor = value;
				ProgramCore.ThemesManager.UpdateTheme(ThemesProviderType.DOM);
			}
		}
	}

	public Avalonia.Media.Color TextPrice
	{
		get
		{
			return newSettings.PriceFontColor;
		}
		// Text colors for price, volume, cluster and deals each map one-to-one onto the matching
		// font color field.
		set
		{
			if (newSettings.PriceFontColor != value)
			{
				newSettings.PriceFontColor = value;
				ProgramCore.ThemesManager.UpdateTheme(ThemesProviderType.DOM);
			}
		}
	}

	public Avalonia.Media.Color TextVolume
	{
		get
		{
			return newSettings.VolumeFontColor;
		}
		set
		{
			if (newSettings.VolumeFontColor != value)
			{
				newSettings.VolumeFontColor = value;
				ProgramCore.ThemesManager.UpdateTheme(ThemesProviderType.DOM);
			}
		}
	}

	public Avalonia.Media.Color TextCluster
	{
		get
		{
			return newSettings.ClusterFontColor;
		}
		set
		{
			if (newSettings.ClusterFontColor != value)
			{
				newSettings.ClusterFontColor = value;
				ProgramCore.ThemesManager.UpdateTheme(ThemesProviderType.DOM);
			}
		}
	}

	public Avalonia.Media.Color TextDeals
	{
		get
		{
			return newSettings.DealsFontColor;
		}
		set
		{
			if (newSettings.DealsFontColor != value)
			{
				newSettings.DealsFontColor = value;
				ProgramCore.ThemesManager.UpdateTheme(ThemesProviderType.DOM);
			}
		}
	}

	/// <summary>
	/// The property named Bids edits QuotesScaleBidBackColor, and Asks below edits
	/// QuotesScaleAskBackColor. BestBid and BestAsk edit the separate best-level fields.
	/// </summary>
	public Avalonia.Media.Color Bids
	{
		get
		{
			return newSettings.QuotesScaleBidBackColor;
		}
		set
		{
			if (newSettings.QuotesScaleBidBackColor != value)
			{
				newSettings.QuotesScaleBidBackColor = value;
				ProgramCore.ThemesManager.UpdateTheme(ThemesProviderType.DOM);
			}
		}
	}

	public Avalonia.Media.Color BestBid
	{
		get
		{
			return newSettings.QuotesBestBidBackColor;
		}
		set
		{
			if (newSettings.QuotesBestBidBackColor != value)
			{
				newSettings.QuotesBestBidBackColor = value;
				ProgramCore.ThemesManager.UpdateTheme(ThemesProviderType.DOM);
			}
		}
	}

	public Avalonia.Media.Color Asks
	{
		get
		{
			return newSettings.QuotesScaleAskBackColor;
		}
		set
		{
			if (newSettings.QuotesScaleAskBackColor != value)
			{
				newSettings.QuotesScaleAskBackColor = value;
				ProgramCore.ThemesManager.UpdateTheme(ThemesProviderType.DOM);
			}
		}
	}

	/// <summary>
	/// PriceMaxColor and PriceMinColor keep the same names on both sides and follow the common
	/// setter pattern.
	/// </summary>
	public Avalonia.Media.Color PriceMaxColor
	{
		get
		{
			return newSettings.PriceMaxColor;
		}
		set
		{
			if (newSettings.PriceMaxColor != value)
			{
				newSettings.PriceMaxColor = value;
				ProgramCore.ThemesManager.UpdateTheme(ThemesProviderType.DOM);
			}
		}
	}

	public Avalonia.Media.Color PriceMinColor
	{
		get
		{
			return newSettings.PriceMinColor;
		}
		set
		{
			if (newSettings.PriceMinColor != value)
			{
				newSettings.PriceMinColor = value;
				ProgramCore.ThemesManager.UpdateTheme(ThemesProviderType.DOM);
			}
		}
	}

	public Avalonia.Media.Color BestAsk
	{
		get
		{
			return newSettings.QuotesBestAskBackColor;
		}
		set
		{
			if (newSettings.QuotesBestAskBackColor != value)
			{
				newSettings.QuotesBestAskBackColor = value;
				ProgramCore.ThemesManager.UpdateTheme(ThemesProviderType.DOM);
			}
		}
	}

	public Avalonia.Media.Color Volume
	{
		// The getter shows only the bid volume color, so when bid and ask were different before
		// editing, the picker starts from the bid value.
		get
		{
			return newSettings.QuotesBidVolumeColor;
		}
		set
		{
			if (newSettings.QuotesBidVolumeColor != value)
			{
				// One picker drives both sides: the chained assignment writes the same color into
				// the ask and bid volume fields. For example, choosing green makes
				// QuotesBidVolumeColor and QuotesAskVolumeColor both green.
				newSettings.QuotesBidVolumeColor = (newSettings.QuotesAskVolumeColor = value);
				ProgramCore.ThemesManager.UpdateTheme(ThemesProviderType.DOM);
			}
		}
	}

	public Avalonia.Media.Color LargeVolume1
	{
		// The property named LargeVolume1 edits the medium volume fields, not fields named
		// "large".
		get
		{
			return newSettings.QuotesBidMediumVolumeColor;
		}
		set
		{
			if (newSettings.QuotesBidMediumVolumeColor != value)
			{
				// Sets the bid medium field and the ask field spelled QuoteAskMediumVolumeColor to
				// the same value.
				newSettings.QuotesBidMediumVolumeColor = (newSettings.QuoteAskMediumVolumeColor = value);
				ProgramCore.ThemesManager.UpdateTheme(ThemesProviderType.DOM);
			}
		}
	}

	public Avalonia.Media.Color LargeVolume2
	{
		get
		{
			return newSettings.QuotesBidLargeVolumeColor;
		}
		set
		{
			if (newSettings.QuotesBidLargeVolumeColor != value)
			{
				// Same paired write for the large volume tier: the bid and ask large volume colors
				// always end up equal after this setter runs.
				newSettings.QuotesBidLargeVolumeColor = (newSettings.QuoteAskLargeVolumeColor = value);
				ProgramCore.ThemesManager.UpdateTheme(ThemesProviderType.DOM);
			}
		}
	}

	public Avalonia.Media.Color LargeVolume1Foreground
	{
		// Foreground colors for the two large-volume tiers are stored separately and are not
		// mirrored to each other.
		get
		{
			return newSettings.LargeVolume1FontColor;
		}
		set
		{
			if (newSettings.LargeVolume1FontColor != value)
			{
				newSettings.LargeVolume1FontColor = value;
				ProgramCore.ThemesManager.UpdateTheme(ThemesProviderType.DOM);
			}
		}
	}

	public Avalonia.Media.Color LargeVolume2Foreground
	{
		get
		{
			return newSettings.LargeVolume2FontColor;
		}
		set
		{
			if (newSettings.LargeVolume2FontColor != value)
			{
				newSettings.LargeVolume2FontColor = value;
				ProgramCore.ThemesManager.UpdateTheme(ThemesProviderType.DOM);
			}
		}
	}

	public Avalonia.Media.Color DensityLifetimeForeground
	{
		get
		{
			return newSettings.DensityLifetimeFontColor;
		}
		set
		{
			if (newSettings.DensityLifetimeFontColor != value)
			{
				newSettings.DensityLifetimeFontColor = value;
				ProgramCore.ThemesManager.UpdateTheme(ThemesProviderType.DOM);
			}
		}
	}

	public Avalonia.Media.Color Profit
	{
		// Profit and Loss edit the positive and negative change colors of the quotes.
		get
		{
			return newSettings.QuotesPositiveChangesColor;
		}
		set
		{
			if (newSettings.QuotesPositiveChangesColor != value)
			{
				newSettings.QuotesPositiveChangesColor = value;
				ProgramCore.ThemesManager.UpdateTheme(ThemesProviderType.DOM);
			}
		}
	}

	public Avalonia.Media.Color Loss
	{
		get
		{
			return newSettings.QuotesNegativeChangesColor;
		}
		set
		{
			if (newSettings.QuotesNegativeChangesColor != value)
			{
				newSettings.QuotesNegativeChangesColor = value;
				ProgramCore.ThemesManager.UpdateTheme(ThemesProviderType.DOM);
			}
		}
	}

	public Avalonia.Media.Color LongMoreOrdersBackground
	{
		get
		{
			return newSettings.LongMoreOrdersBackground;
		}
		set
		{
			if (newSettings.LongMoreOrdersBackground != value)
			{
				newSettings.LongMoreOrdersBackground = value;
				ProgramCore.ThemesManager.UpdateTheme(ThemesProviderType.DOM);
			}
		}
	}

	public Avalonia.Media.Color ShortMoreOrdersBackground
	{
		get
		{
			return newSettings.ShortMoreOrdersBackground;
		}
		set
		{
			if (newSettings.ShortMoreOrdersBackground != value)
			{
				newSettings.ShortMoreOrdersBackground = value;
				ProgramCore.ThemesManager.UpdateTheme(ThemesProviderType.DOM);
			}
		}
	}

	public Avalonia.Media.Color MoreOrdersForeground
	{
		get
		{
			return newSettings.MoreOrdersForeground;
		}
		set
		{
			if (newSettings.MoreOrdersForeground != value)
			{
				newSettings.MoreOrdersForeground = value;
				ProgramCore.ThemesManager.UpdateTheme(ThemesProviderType.DOM);
			}
		}
	}

	public Avalonia.Media.Color PositivePNLBackground
	{
		get
		{
			return newSettings.PositivePNLBackground;
		}
		set
		{
			if (newSettings.PositivePNLBackground != value)
			{
				newSettings.PositivePNLBackground = value;
				ProgramCore.ThemesManager.UpdateTheme(ThemesProviderType.DOM);
			}
		}
	}

	public Avalonia.Media.Color NegativePNLBackground
	{
		get
		{
			return newSettings.NegativePNLBackground;
		}
		set
		{
			if (newSettings.NegativePNLBackground != value)
			{
				newSettings.NegativePNLBackground = value;
				ProgramCore.ThemesManager.UpdateTheme(ThemesProviderType.DOM);
			}
		}
	}

	public Avalonia.Media.Color PNLForeground
	{
		// PNLForeground writes PositionsHeaderForegroundColor, which is the only field with a
		// foreground role among the PNL colors.
		get
		{
			return newSettings.PositionsHeaderForegroundColor;
		}
		set
		{
			if (newSettings.PositionsHeaderForegroundColor != value)
			{
				newSettings.PositionsHeaderForegroundColor = value;
				ProgramCore.ThemesManager.UpdateTheme(ThemesProviderType.DOM);
			}
		}
	}

	public Avalonia.Media.Color PositiveBalanceBackground
	{
		get
		{
			return newSettings.PositiveBalanceBackground;
		}
		set
		{
			if (newSettings.PositiveBalanceBackground != value)
			{
				newSettings.PositiveBalanceBackground = value;
				ProgramCore.ThemesManager.UpdateTheme(ThemesProviderType.DOM);
			}
		}
	}

	public Avalonia.Media.Color NegativeBalanceBackground
	{
		get
		{
			return newSettings.NegativeBalanceBackground;
		}
		set
		{
			if (newSettings.NegativeBalanceBackground != value)
			{
				newSettings.NegativeBalanceBackground = value;
				ProgramCore.ThemesManager.UpdateTheme(ThemesProviderType.DOM);
			}
		}
	}

	public Avalonia.Media.Color BalanceForeground
	{
		get
		{
			return newSettings.BalanceForegroundColor;
		}
		set
		{
			if (newSettings.BalanceForegroundColor != value)
			{
				newSettings.BalanceForegroundColor = value;
				ProgramCore.ThemesManager.UpdateTheme(ThemesProviderType.DOM);
			}
		}
	}

	public Avalonia.Media.Color TradeBack
	{
		// Background and foreground of trades are stored in two independent fields.
		get
		{
			return newSettings.TradeBackColor;
		}
		set
		{
			if (newSettings.TradeBackColor != value)
			{
				newSettings.TradeBackColor = value;
				ProgramCore.ThemesManager.UpdateTheme(ThemesProviderType.DOM);
			}
		}
	}

	public Avalonia.Media.Color TradeForeground
	{
		get
		{
			return newSettings.TradeForegroundColor;
		}
		set
		{
			if (newSettings.TradeForegroundColor != value)
			{
				newSettings.TradeForegroundColor = value;
				ProgramCore.ThemesManager.UpdateTheme(ThemesProviderType.DOM);
			}
		}
	}

	public Avalonia.Media.Color QuoteHover
	{
		get
		{
			return newSettings.QuoteHoverColor;
		}
		set
		{
			if (newSettings.QuoteHoverColor != value)
			{
				newSettings.QuoteHoverColor = value;
				ProgramCore.ThemesManager.UpdateTheme(ThemesProviderType.DOM);
			}
		}
	}

	public Avalonia.Media.Color RulerBackground
	{
		get
		{
			return newSettings.QuotesRulerBackColor;
		}
		set
		{
			// Besides the ruler background, this setter derives the ruler hover color: the same
			// RGB with alpha fixed at 191 of 255. For example, opaque RGB (32, 64, 96) gives a
			// hover color of ARGB (191, 32, 64, 96), a slightly see-through version of the chosen
			// color.
			if (newSettings.QuotesRulerBackColor != value)
			{
				newSettings.QuotesRulerBackColor = value;
				newSettings.QuotesRulerHoverBackColor = Avalonia.Media.Color.FromArgb(191, value.R, value.G, value.B);
				ProgramCore.ThemesManager.UpdateTheme(ThemesProviderType.DOM);
			}
		}
	}

	public Avalonia.Media.Color RulerForeground
	{
		get
		{
			return newSettings.QuotesRulerForeColor;
		}
		set
		{
			// Only the ruler foreground is written here; no hover foreground is derived.
			if (newSettings.QuotesRulerForeColor != value)
			{
				newSettings.QuotesRulerForeColor = value;
				ProgramCore.ThemesManager.UpdateTheme(ThemesProviderType.DOM);
			}
		}
	}

	public Avalonia.Media.Color VolumeButtonBackground
	{
		get
		{
			return newSettings.VolumeButtonBackgroundColor;
		}
		set
		{
			if (newSettings.VolumeButtonBackgroundColor != value)
			{
				newSettings.VolumeButtonBackgroundColor = value;
				ProgramCore.ThemesManager.UpdateTheme(ThemesProviderType.DOM);
			}
		}
	}

	public Avalonia.Media.Color ActiveVolumeButtonBackground
	{
		// ActiveVolumeButtonBackground edits FocusedVolumeButtonBackgroundColor, and
		// ActiveVolumeButtonForeground below edits VolumeButtonActiveFontColor; the property names
		// differ from the field names.
		get
		{
			return newSettings.FocusedVolumeButtonBackgroundColor;
		}
		set
		{
			if (newSettings.FocusedVolumeButtonBackgroundColor != value)
			{
				newSettings.FocusedVolumeButtonBackgroundColor = value;
				ProgramCore.ThemesManager.UpdateTheme(ThemesProviderType.DOM);
			}
		}
	}

	public Avalonia.Media.Color VolumeButtonForeground
	{
		get
		{
			return newSettings.VolumeButtonFontColor;
		}
		set
		{
			if (newSettings.VolumeButtonFontColor != value)
			{
				newSettings.VolumeButtonFontColor = value;
				ProgramCore.ThemesManager.UpdateTheme(ThemesProviderType.DOM);
			}
		}
	}

	public Avalonia.Media.Color ActiveVolumeButtonForeground
	{
		get
		{
			return newSettings.VolumeButtonActiveFontColor;
		}
		set
		{
			if (newSettings.VolumeButtonActiveFontColor != value)
			{
				newSettings.VolumeButtonActiveFontColor = value;
				ProgramCore.ThemesManager.UpdateTheme(ThemesProviderType.DOM);
			}
		}
	}

	public Avalonia.Media.Color ClustersBackground
	{
		// Cluster colors for the background, area border, highlight, sum, bid and ask each map
		// onto a single field.
		get
		{
			return newSettings.ClustersBackground;
		}
		set
		{
			if (newSettings.ClustersBackground != value)
			{
				newSettings.ClustersBackground = value;
				ProgramCore.ThemesManager.UpdateTheme(ThemesProviderType.DOM);
			}
		}
	}

	public Avalonia.Media.Color ClusterAreaBorder
	{
		get
		{
			return newSettings.ClusterAreaBorderColor;
		}
		set
		{
			if (newSettings.ClusterAreaBorderColor != value)
			{
				newSettings.ClusterAreaBorderColor = value;
				ProgramCore.ThemesManager.UpdateTheme(ThemesProviderType.DOM);
			}
		}
	}

	public Avalonia.Media.Color ClusterHighlight
	{
		get
		{
			return newSettings.ClusterHighlightColor;
		}
		set
		{
			if (newSettings.ClusterHighlightColor != value)
			{
				newSettings.ClusterHighlightColor = value;
				ProgramCore.ThemesManager.UpdateTheme(ThemesProviderType.DOM);
			}
		}
	}

	public Avalonia.Media.Color ClustersSum
	{
		get
		{
			return newSettings.ClustersSumColor;
		}
		set
		{
			if (newSettings.ClustersSumColor != value)
			{
				newSettings.ClustersSumColor = value;
				ProgramCore.ThemesManager.UpdateTheme(ThemesProviderType.DOM);
			}
		}
	}

	public Avalonia.Media.Color ClusterBidBack
	{
		get
		{
			return newSettings.ClusterBidBackColor;
		}
		set
		{
			if (newSettings.ClusterBidBackColor != value)
			{
				newSettings.ClusterBidBackColor = value;
				ProgramCore.ThemesManager.UpdateTheme(ThemesProviderType.DOM);
			}
		}
	}

	public Avalonia.Media.Color ClusterAskBack
	{
		get
		{
			return newSettings.ClusterAskBackColor;
		}
		set
		{
			if (newSettings.ClusterAskBackColor != value)
			{
				newSettings.ClusterAskBackColor = value;
				ProgramCore.ThemesManager.UpdateTheme(ThemesProviderType.DOM);
			}
		}
	}

	public Avalonia.Media.Color BuyDealColor
	{
		// BuyDealColor and SellDealColor edit the AggressiveBuyColor and AggressiveSellColor
		// fields. The border colors for buy and sell deals, and the line color for deals, are
		// separate fields.
		get
		{
			return newSettings.AggressiveBuyColor;
		}
		set
		{
			if (newSettings.AggressiveBuyColor != value)
			{
				newSettings.AggressiveBuyColor = value;
				ProgramCore.ThemesManager.UpdateTheme(ThemesProviderType.DOM);
			}
		}
	}

	public Avalonia.Media.Color BuyDealBorder
	{
		get
		{
			return newSettings.BuyDealBorderColor;
		}
		set
		{
			if (newSettings.BuyDealBorderColor != value)
			{
				newSettings.BuyDealBorderColor = value;
				ProgramCore.ThemesManager.UpdateTheme(ThemesProviderType.DOM);
			}
		}
	}

	public Avalonia.Media.Color LineDealColor
	{
		get
		{
			return newSettings.LineDealColor;
		}
		set
		{
			if (newSettings.LineDealColor != value)
			{
				newSettings.LineDealColor = value;
				ProgramCore.ThemesManager.UpdateTheme(ThemesProviderType.DOM);
			}
		}
	}

	public Avalonia.Media.Color SellDealBorder
	{
		get
		{
			return newSettings.SellDealBorderColor;
		}
		set
		{
			if (newSettings.SellDealBorderColor != value)
			{
				newSettings.SellDealBorderColor = value;
				ProgramCore.ThemesManager.UpdateTheme(ThemesProviderType.DOM);
			}
		}
	}

	public Avalonia.Media.Color SellDealColor
	{
		get
		{
			return newSettings.AggressiveSellColor;
		}
		set
		{
			if (newSettings.AggressiveSellColor != value)
			{
				newSettings.AggressiveSellColor = value;
				ProgramCore.ThemesManager.UpdateTheme(ThemesProviderType.DOM);
			}
		}
	}

	public Avalonia.Media.Color QuotesLimitOrderBackColor
	{
		// The order marker backgrounds for limit, stop, trigger, SL and TP each map one-to-one
		// onto a quotes field of the same name.
		get
		{
			return newSettings.QuotesLimitOrderBackColor;
		}
		set
		{
			if (newSettings.QuotesLimitOrderBackColor != value)
			{
				newSettings.QuotesLimitOrderBackColor = value;
				ProgramCore.ThemesManager.UpdateTheme(ThemesProviderType.DOM);
			}
		}
	}

	public Avalonia.Media.Color QuotesBuyStopMainBackColor
	{
		get
		{
			return newSettings.QuotesBuyStopMainBackColor;
		}
		set
		{
			if (newSettings.QuotesBuyStopMainBackColor != value)
			{
				newSettings.QuotesBuyStopMainBackColor = value;
				ProgramCore.ThemesManager.UpdateTheme(ThemesProviderType.DOM);
			}
		}
	}

	public Avalonia.Media.Color QuotesSellStopMainBackColor
	{
		get
		{
			return newSettings.QuotesSellStopMainBackColor;
		}
		set
		{
			if (newSettings.QuotesSellStopMainBackColor != value)
			{
				newSettings.QuotesSellStopMainBackColor = value;
				ProgramCore.ThemesManager.UpdateTheme(ThemesProviderType.DOM);
			}
		}
	}

	public Avalonia.Media.Color QuotesBuyTriggerMainBackColor
	{
		get
		{
			return newSettings.QuotesBuyTriggerMainBackColor;
		}
		set
		{
			if (newSettings.QuotesBuyTriggerMainBackColor != value)
			{
				newSettings.QuotesBuyTriggerMainBackColor = value;
				ProgramCore.ThemesManager.UpdateTheme(ThemesProviderType.DOM);
			}
		}
	}

	public Avalonia.Media.Color QuotesSellTriggerMainBackColor
	{
		get
		{
			return newSettings.QuotesSellTriggerMainBackColor;
		}
		set
		{
			if (newSettings.QuotesSellTriggerMainBackColor != value)
			{
				newSettings.QuotesSellTriggerMainBackColor = value;
				ProgramCore.ThemesManager.UpdateTheme(ThemesProviderType.DOM);
			}
		}
	}

	public Avalonia.Media.Color QuotesSLMainBackColor
	{
		get
		{
			return newSettings.QuotesSLMainBackColor;
		}
		set
		{
			if (newSettings.QuotesSLMainBackColor != value)
			{
				newSettings.QuotesSLMainBackColor = value;
				ProgramCore.ThemesManager.UpdateTheme(ThemesProviderType.DOM);
			}
		}
	}

	public Avalonia.Media.Color QuotesTPMainBackColor
	{
		get
		{
			return newSettings.QuotesTPMainBackColor;
		}
		set
		{
			if (newSettings.QuotesTPMainBackColor != value)
			{
				newSettings.QuotesTPMainBackColor = value;
				ProgramCore.ThemesManager.UpdateTheme(ThemesProviderType.DOM);
			}
		}
	}

	public Avalonia.Media.Color QuotesSLMainForeColor
	{
		// The SL and TP markers also have their own foreground colors, separate from the
		// backgrounds above.
		get
		{
			return newSettings.QuotesSLMainForeColor;
		}
		set
		{
			if (newSettings.QuotesSLMainForeColor != value)
			{
				newSettings.QuotesSLMainForeColor = value;
				ProgramCore.ThemesManager.UpdateTheme(ThemesProviderType.DOM);
			}
		}
	}

	public Avalonia.Media.Color QuotesTPMainForeColor
	{
		get
		{
			return newSettings.QuotesTPMainForeColor;
		}
		set
		{
			if (newSettings.QuotesTPMainForeColor != value)
			{
				newSettings.QuotesTPMainForeColor = value;
				ProgramCore.ThemesManager.UpdateTheme(ThemesProviderType.DOM);
			}
		}
	}

	public Avalonia.Media.Color QuoteOrderVolumeBackColor
	{
		// QuoteOrderVolumeBackColor edits the field named QuoteBackColor.
		get
		{
			return newSettings.QuoteBackColor;
		}
		set
		{
			if (newSettings.QuoteBackColor != value)
			{
				newSettings.QuoteBackColor = value;
				ProgramCore.ThemesManager.UpdateTheme(ThemesProviderType.DOM);
			}
		}
	}

	public Avalonia.Media.Color OrderVolumeFontColor
	{
		get
		{
			return newSettings.OrderVolumeFontColor;
		}
		set
		{
			if (newSettings.OrderVolumeFontColor != value)
			{
				newSettings.OrderVolumeFontColor = value;
				ProgramCore.ThemesManager.UpdateTheme(ThemesProviderType.DOM);
			}
		}
	}

	public Avalonia.Media.Color GridLinesColor
	{
		get
		{
			return newSettings.GridLinesColor;
		}
		set
		{
			if (newSettings.GridLinesColor != value)
			{
				newSettings.GridLinesColor = value;
				ProgramCore.ThemesManager.UpdateTheme(ThemesProviderType.DOM);
			}
		}
	}

	public Avalonia.Media.Color AlertsTabBackground
	{
		get
		{
			return newSettings.AlertsTabBackground;
		}
		set
		{
			if (newSettings.AlertsTabBackground != value)
			{
				newSettings.AlertsTabBackground = value;
				ProgramCore.ThemesManager.UpdateTheme(ThemesProviderType.DOM);
			}
		}
	}

	public Avalonia.Media.Color ControlButtonBackgroundColor
	{
		get
		{
			return newSettings.ControlButtonBackgroundColor;
		}
		set
		{
			if (newSettings.ControlButtonBackgroundColor != value)
			{
				newSettings.ControlButtonBackgroundColor = value;
				ProgramCore.ThemesManager.UpdateTheme(ThemesProviderType.DOM);
			}
		}
	}

	public Avalonia.Media.Color ControlButtonFontColor
	{
		get
		{
			return newSettings.ControlButtonFontColor;
		}
		set
		{
			if (newSettings.ControlButtonFontColor != value)
			{
				newSettings.ControlButtonFontColor = value;
				ProgramCore.ThemesManager.UpdateTheme(ThemesProviderType.DOM);
			}
		}
	}

	public Avalonia.Media.Color FundingLevelColor
	{
		// Funding level and funding text colors are stored as two independent fields.
		get
		{
			return newSettings.FundingLevelColor;
		}
		set
		{
			if (newSettings.FundingLevelColor != value)
			{
				newSettings.FundingLevelColor = value;
				ProgramCore.ThemesManager.UpdateTheme(ThemesProviderType.DOM);
			}
		}
	}

	public Avalonia.Media.Color FundingTextColor
	{
		get
		{
			return newSettings.FundingTextColor;
		}
		set
		{
			if (newSettings.FundingTextColor != value)
			{
				newSettings.FundingTextColor = value;
				ProgramCore.ThemesManager.UpdateTheme(ThemesProviderType.DOM);
			}
		}
	}

	public Avalonia.Media.Color MarketDataPingForeground
	{
		get
		{
			return newSettings.MarketDataPingForeground;
		}
		set
		{
			if (newSettings.MarketDataPingForeground != value)
			{
				newSettings.MarketDataPingForeground = value;
				ProgramCore.ThemesManager.UpdateTheme(ThemesProviderType.DOM);
			}
		}
	}

	public Avalonia.Media.Color MarkPriceDeltaTextColor
	{
		get
		{
			return newSettings.MarkPriceDeltaTextColor;
		}
		set
		{
			if (newSettings.MarkPriceDeltaTextColor != value)
			{
				newSettings.MarkPriceDeltaTextColor = value;
				ProgramCore.ThemesManager.UpdateTheme(ThemesProviderType.DOM);
			}
		}
	}

	public Avalonia.Media.Color AdlRisk1Color
	{
		// The two ADL risk colors and the empty-scale color follow the common pattern. For a new
		// theme, the constructor has already reset them through SetDefaultAdlColors.
		get
		{
			return newSettings.AdlRisk1Color;
		}
		set
		{
			if (newSettings.AdlRisk1Color != value)
			{
				newSettings.AdlRisk1Color = value;
				ProgramCore.ThemesManager.UpdateTheme(ThemesProviderType.DOM);
			}
		}
	}

	public Avalonia.Media.Color AdlRisk2Color
	{
		get
		{
			return newSettings.AdlRisk2Color;
		}
		set
		{
			if (newSettings.AdlRisk2Color != value)
			{
				newSettings.AdlRisk2Color = value;
				ProgramCore.ThemesManager.UpdateTheme(ThemesProviderType.DOM);
			}
		}
	}

	public Avalonia.Media.Color AdlEmptyScaleColor
	{
		get
		{
			return newSettings.AdlEmptyScaleColor;
		}
		set
		{
			if (newSettings.AdlEmptyScaleColor != value)
			{
				newSettings.AdlEmptyScaleColor = value;
				ProgramCore.ThemesManager.UpdateTheme(ThemesProviderType.DOM);
			}
		}
	}

	public DOMThemeType InterfaceTheme
	{
		get
		{
			return newSettings.InterfaceTheme;
		}
		set
		{
			// A change of InterfaceTheme stores the new value, writes the three cluster colors
			// back through their own getters, then requests a single DOM theme update.
			if (newSettings.InterfaceTheme != value)
			{
				newSettings.InterfaceTheme = value;
				newSettings.ClustersSumColor = ClustersSum;
				newSettings.ClusterBidBackColor = ClusterBidBack;
				newSettings.ClusterAskBackColor = ClusterAskBack;
				ProgramCore.ThemesManager.UpdateTheme(ThemesProviderType.DOM);
			}
		}
	}

	/// <summary>
	/// Created once in the constructor and exposed to the window for its header panel.
	/// </summary>
	internal HeaderPanelViewModel HeaderViewModel { get; private set; }

	/// <summary>
	/// Sets up the two objects and the shared state. After this runs, DomViewModel.DefaultSettings
	/// points at the edited object and the configured DOM theme is Custom, until RestoreDefaults or
	/// other code changes them.
	/// </summary>
	public DOMThemeWindowViewModel(VisualSettings source, bool isNewTheme)
	{
		// Set on the field directly, so no change notification fires during construction.
		canBeSaved = true;
		HeaderViewModel = new HeaderPanelViewModel(true, false, false);
		// A new theme is edited on a clone so the source object stays unchanged. An existing theme
		// is edited in place, and a clone is kept for rollback.
		if (isNewTheme)
		{
			newSettings = source.Clone() as VisualSettings;
			// The generated title is the localized default title made unique against every current
			// user theme title. This way the initial title already passes the duplicate check in
			// the Title setter.
			newSettings.Title = StringUtility.GenerateUniqueTitle(ProgramCore.Localizer["DefaultThemeTitle"], false, true, DomViewModel.UserThemes.Select((VisualSettings x) => x.Title));
			newSettings.CreationDate = DateTime.Now;
			// A new theme gets default ADL colors instead of the ones copied from the source.
			newSettings.SetDefaultAdlColors();
			baseSettings = source;
		}
		else
		{
			newSettings = source;
			// Snapshot taken before any property setter runs, so it holds the pre-edit values that
			// RestoreDefaults puts back.
			baseSettings = source.Clone() as VisualSettings;
		}
		this.isNewTheme = isNewTheme;
		// A missing configured theme is remembered as Obsidian, so RestoreDefaults writes Obsidian
		// rather than null.
		currentInterfaceTheme = ProgramCore.ConfigManager.General.DOMTheme ?? DOMThemeType.Obsidian;
		ProgramCore.ConfigManager.General.DOMTheme = DOMThemeType.Custom;
		// Pointing DefaultSettings at the edited object is what lets each setter's theme update
		// reflect the values in newSettings.
		DomViewModel.DefaultSettings = newSettings;
	}

	/// <summary>
	/// Undoes the editing session. It swaps an edited existing theme back for its snapshot,
	/// restores DefaultSettings when the remembered theme was Custom, and always writes back the
	/// remembered configuration theme.
	/// </summary>
	internal void RestoreDefaults()
	{
		// A new theme was never added to UserThemes, so only an existing theme needs its list
		// entry replaced.
		if (!isNewTheme)
		{
			// The snapshot is inserted at the index the edited object occupied, so the order of
			// the user theme list is kept.
			var index = DomViewModel.UserThemes.IndexOf(newSettings);
			DomViewModel.UserThemes.Remove(newSettings);
			DomViewModel.UserThemes.Insert(index, baseSettings);
		}
		// DefaultSettings is reset to the snapshot only when the window opened with Custom. For
		// any other remembered theme, only the configuration value is restored.
		if (currentInterfaceTheme == DOMThemeType.Custom)
		{
			DomViewModel.DefaultSettings = baseSettings;
		}
		ProgramCore.ConfigManager.General.DOMTheme = currentInterfaceTheme;
	}

	/// <summary>
	/// Commits the session. An existing theme has already been changed in place, so only a new
	/// theme needs an action. The method does not consult CanBeSaved, and it leaves the configured
	/// DOM theme as Custom, as the constructor set it.
	/// </summary>
	internal void Save()
	{
		if (isNewTheme)
		{
			// Adds whatever DefaultSettings holds now, which the constructor set to the edited
			// clone. That object's title was already made unique against this same list.
			DomViewModel.UserThemes.Add(DomViewModel.DefaultSettings);
		}
	}
}
