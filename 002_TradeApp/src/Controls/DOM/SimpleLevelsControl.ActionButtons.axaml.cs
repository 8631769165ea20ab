/*
 * Handles the push and level-type buttons of price level rows and builds the control themes those
 * buttons use in code. The push handler listens to the model's PushLimitReached only while its own
 * TogglePushAsync call runs. The type handler resets the toggle to the model's current state, then
 * asks the model to switch type. The toggle theme builds on the action button theme, and both add
 * state styles that recolor the template's ContentPresenter from dynamic resources.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Avalonia.VisualTree;
using static TradeApp.TradingSystem.TradingCore;
using TradeApp.ViewModels.Controls.DOM;

namespace TradeApp.Controls.DOM;

/// <summary>
/// Contains methods related to SimpleLevelsControl.
/// </summary>
public partial class SimpleLevelsControl : UserControl
{
	/// <summary>
	/// Performs the TogglePushButton_OnClick operation.
	/// </summary>
	private async void TogglePushButton_OnClick(
		object? sender,
		RoutedEventArgs e)
	{
		if (sender is not Button button)
		{
			return;
		}

		// The row model comes from the button's DataContext. When push is unavailable, the click
		// does nothing and no handler is attached.
		if (button.DataContext is not PriceLevelViewModel levelModel
		    || !levelModel.IsPushAvailable)
		{
			return;
		}

		// Subscribing before the await and unsubscribing in finally keeps the local handler
		// attached only for this call, even if TogglePushAsync throws.
		levelModel.PushLimitReached += OnPushLimitReached;
		try
		{
			await levelModel.TogglePushAsync()
				.ConfigureAwait(true);
		}
		finally
		{
			levelModel.PushLimitReached -= OnPushLimitReached;
		}

		return;

		void OnPushLimitReached(
			object? _,
			int limit)
		{
			// The event may fire after the row was hidden, detached or rebound. The popup appears
			// only if push is still available and the button is visible, in the visual tree and
			// bound to the same model.
			if (!levelModel.IsPushAvailable
			    || !button.IsEffectivelyVisible
			    || !button.IsAttachedToVisualTree()
			    || !ReferenceEquals(
				    button.DataContext,
				    levelModel))
			{
				return;
			}

			ShowPushLimitPopup(
				button,
				SignalPushLimitViewModel.Create(
					limit,
					ExchangeUserConnectionStorage));
		}
	}

	/// <summary>
	/// Performs the LevelType_OnClick operation.
	/// </summary>
	private async void LevelType_OnClick(
		object? sender,
		RoutedEventArgs e)
	{
		if (sender is ToggleButton { DataContext: PriceLevelViewModel levelModel } button)
		{
			// Resets the toggle's checked state to the model's current IsSignal before the async
			// change, so the visual state follows the model rather than the click; the requested
			// type is the other one (a signal becomes simple, any other a signal).
			button.SetCurrentValue(
				ToggleButton.IsCheckedProperty,
				levelModel.IsSignal);

			// When IsSignal is true, Simple is requested, otherwise Signal. ConfigureAwait(true)
			// resumes on the UI thread.
			await levelModel
				.ChangeTypeAsync(
					levelModel.IsSignal
						? Braroro.Enums.PriceLevelType.Simple
						: Braroro.Enums.PriceLevelType.Signal)
				.ConfigureAwait(true);
		}
	}

	/// <summary>
	/// Creates the theme used by the level action buttons.
	/// </summary>
	private static ControlTheme CreateLevelActionButtonTheme()
	{
		var theme = new ControlTheme
		{
			TargetType = typeof(Button)
		};

		theme.Setters.Add(new Setter(
			TemplatedControl.BackgroundProperty,
			new DynamicResourceExtension("success_button_bg_brush")));
		theme.Setters.Add(new Setter(
			TemplatedControl.BorderBrushProperty,
			new ImmutableSolidColorBrush(0x00FFFFFFu)));
		theme.Setters.Add(new Setter(
			TemplatedControl.BorderThicknessProperty,
			new Thickness(0)));
		theme.Setters.Add(new Setter(
			TemplatedControl.CornerRadiusProperty,
			new CornerRadius(6)));
		theme.Setters.Add(new Setter(
			TemplatedControl.PaddingProperty,
			new Thickness(0)));
		theme.Setters.Add(new Setter(
			ContentControl.HorizontalContentAlignmentProperty,
			HorizontalAlignment.Center));
		theme.Setters.Add(new Setter(
			ContentControl.VerticalContentAlignmentProperty,
			VerticalAlignment.Center));
		// The template is built per button in code, and its single ContentPresenter is what the
		// state styles below target.
		theme.Setters.Add(new Setter(
			TemplatedControl.TemplateProperty,
			new FuncControlTemplate<Button>(CreateLevelActionButtonContent)));

		// Hover and pressed use the secondary hover brush, and the Active class uses the success
		// brushes. The Active plus pointerover style is added last so it wins when both earlier
		// styles match.
		theme.Children.Add(CreatePresenterBackgroundStyle(
			x => x.Nesting().Class(":pointerover").Template().OfType<ContentPresenter>(),
			"secondary_button_hover_bg_brush"));
		theme.Children.Add(CreatePresenterBackgroundStyle(
			x => x.Nesting().Class(":pressed").Template().OfType<ContentPresenter>(),
			"secondary_button_hover_bg_brush"));
		theme.Children.Add(CreatePresenterBackgroundStyle(
			x => x.Nesting().Class("Active").Template().OfType<ContentPresenter>(),
			"success_button_bg_brush"));
		theme.Children.Add(CreatePresenterBackgroundStyle(
			x => x.Nesting().Class("Active").Class(":pointerover").Template().OfType<ContentPresenter>(),
			"success_button_hover_bg_brush"));

		return theme;
	}

	/// <summary>
	/// Creates the template content of a level action button.
	/// </summary>
	private static Control CreateLevelActionButtonContent(
		Button button,
		INameScope scope)
	{
		var presenter = new ContentPresenter
		{
			Name = "PART_ContentPresenter"
		};
		scope.Register("PART_ContentPresenter", presenter);

		// These template bindings forward the button's own properties to the presenter, so theme
		// setters and local values on the button reach what is drawn.
		presenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
		presenter.Bind(ContentPresenter.ContentTemplateProperty, new TemplateBinding(ContentControl.ContentTemplateProperty));
		presenter.Bind(ContentPresenter.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
		presenter.Bind(ContentPresenter.BorderBrushProperty, new TemplateBinding(TemplatedControl.BorderBrushProperty));
		presenter.Bind(ContentPresenter.BorderThicknessProperty, new TemplateBinding(TemplatedControl.BorderThicknessProperty));
		presenter.Bind(ContentPresenter.CornerRadiusProperty, new TemplateBinding(TemplatedControl.CornerRadiusProperty));
		presenter.Bind(ContentPresenter.PaddingProperty, new TemplateBinding(TemplatedControl.PaddingProperty));
		presenter.Bind(ContentPresenter.HorizontalContentAlignmentProperty, new TemplateBinding(ContentControl.HorizontalContentAlignmentProperty));
		presenter.Bind(ContentPresenter.VerticalContentAlignmentProperty, new TemplateBinding(ContentControl.VerticalContentAlignmentProperty));

		return presenter;
	}

	/// <summary>
	/// Creates the theme used by the level type toggle buttons.
	/// </summary>
	private static ControlTheme CreateLevelTypeToggleButtonTheme(
		ControlTheme levelActionButtonTheme)
	{
		// BasedOn inherits the setters, the template and the hover, pressed and Active styles of
		// the action theme. Only the checked states are added here.
		var theme = new ControlTheme
		{
			TargetType = typeof(ToggleButton),
			BasedOn = levelActionButtonTheme
		};

		// A checked toggle uses the success brush, and checked plus hover uses the success hover
		// brush.
		theme.Children.Add(CreatePresenterBackgroundStyle(
			x => x.Nesting().Class(":checked").Template().OfType<ContentPresenter>(),
			"success_button_bg_brush"));
		theme.Children.Add(CreatePresenterBackgroundStyle(
			x => x.Nesting().Class(":checked").Class(":pointerover").Template().OfType<ContentPresenter>(),
			"success_button_hover_bg_brush"));

		return theme;
	}

	/// <summary>
	/// Creates a style that sets the content presenter background from a resource.
	/// </summary>
	private static Style CreatePresenterBackgroundStyle(
		System.Func<Selector?, Selector> selector,
		string brushKey)
	{
		// DynamicResourceExtension looks up brushKey in the resources in scope at runtime, so the
		// brush follows resource changes without rebuilding the style.
		var style = new Style(selector);
		style.Setters.Add(new Setter(
			ContentPresenter.BackgroundProperty,
			new DynamicResourceExtension(brushKey)));
		return style;
	}
}
