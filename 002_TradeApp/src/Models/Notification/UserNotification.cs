/*
 * Extends the Avalonia notification with the data its view binds to: a color, gradient and icon
 * picked by notification type, an exchange icon and Braroro flag looked up in
 * TradingCore.ExchangeStorage, and the grid rows for the text around an optional knowledge-base
 * link. The brushes, gradients and icon geometries are static, so every instance shares one set.
 * Init fills them by posting InitBrushes and InitIconPaths to the UI thread. Color, Gradient and
 * Icon read them with null-forgiving operators, so Init's posted work must have run before any
 * notification is rendered.
 */
using TradeApp.Models.TradingSystem;
using System;
using System.Diagnostics.CodeAnalysis;

using Avalonia;
using Avalonia.Controls.Notifications;
using Avalonia.Media;
using Avalonia.Svg.Skia;
using Avalonia.Threading;

using Braroro.Enums;

using TradeApp.Core.Utils;
using TradeApp.TradingSystem;

using NotificationBase = Avalonia.Controls.Notifications.Notification;

namespace TradeApp.Models.Notification;

/// <summary> A user notification. </summary>
/// <remarks>
/// <para>
/// Created through constructor and shown by calling
/// <see cref="TrayNotificationManager.Show(NotificationBase)"/>.
/// </para>
/// </remarks>
[SuppressMessage(
	"Naming",
	"CA1720:Identifier contains type name.",
	Justification = "Improper warning.")]
internal sealed class UserNotification : NotificationBase
{
	/// <summary>
	/// Assigned only in InitBrushes and null until then.
	/// </summary>
	private static SolidColorBrush? _infoBrush;
	private static SolidColorBrush? _warningBrush;
	private static SolidColorBrush? _errorBrush;
	private static SolidColorBrush? _successBrush;

	/// <summary>
	/// Each gradient is built from the color of the matching base brush.
	/// </summary>
	private static LinearGradientBrush? _infoGradient;
	private static LinearGradientBrush? _warningGradient;
	private static LinearGradientBrush? _errorGradient;
	private static LinearGradientBrush? _successGradient;

	/// <summary>
	/// Assigned only in InitIconPaths; the alert geometry replaces the info icon for Information
	/// notifications marked IsAlert.
	/// </summary>
	private static Geometry? _infoIconPath;
	private static Geometry? _warningIconPath;
	private static Geometry? _errorIconPath;
	private static Geometry? _successIconPath;
	private static Geometry? _alertIconPath;

	private object? _messageCode;
	private readonly ExchangeType? _exchange;
	private string? _knowledgeBaseLink;
	private Symbol? _symbol;

	private bool _isAlert;

	private bool _showKBLink;

	/// <summary> Initializes a new instance of the <see cref="UserNotification"/> class. </summary>
	/// <param name="title">Title.</param>
	/// <param name="message">Message.</param>
	/// <param name="type">Type.</param>
	/// <param name="messageCode">Message code, which is the first argument of app notifications.</param>
	/// <param name="knowledgeBaseLink">Knowledge base link.</param>
	/// <param name="exchangeType">Exchange type.</param>
	/// <param name="expiration">Expiration.</param>
	/// <param name="onClick">On-click event handler.</param>
	/// <param name="onClose">On-close event handler.</param>
	public UserNotification(
		string title,
		string message,
		NotificationType type = NotificationType.Information,
		object? messageCode = null,
		string? knowledgeBaseLink = null,
		ExchangeType? exchange = null,
		TimeSpan? expiration = null,
		Action? onClick = null,
		Action? onClose = null)
		: base(title, message, type, expiration, onClick, onClose)
	{
		// BitgetBraroro is shown with the Bitget identity, so the icon and Braroro flag are looked
		// up for Bitget.
		_exchange =
			exchange == ExchangeType.BitgetBraroro ?
				ExchangeType.Bitget :
				exchange;

		MessageCode = messageCode;
		KnowledgeBaseLink = knowledgeBaseLink;
	}

	#pragma warning disable SA1600
	#pragma warning restore SA1600

	/// <summary>
	/// Any type other than the four listed throws InvalidOperationException instead of falling back
	/// to a default brush.
	/// </summary>
	public SolidColorBrush Color => Type switch
	{
		NotificationType.Information => _infoBrush!,
		NotificationType.Warning => _warningBrush!,
		NotificationType.Error => _errorBrush!,
		NotificationType.Success => _successBrush!,
		_ => throw new InvalidOperationException($"Unsupported notification type: {Type}")
	};

	public LinearGradientBrush Gradient => Type switch
	{
		NotificationType.Information => _infoGradient!,
		NotificationType.Warning => _warningGradient!,
		NotificationType.Error => _errorGradient!,
		NotificationType.Success => _successGradient!,
		_ => throw new InvalidOperationException($"Unsupported notification type: {Type}")
	};

	/// <summary>
	/// IsAlert matters only for Information notifications; Warning, Error and Success keep their
	/// own icons whatever IsAlert holds.
	/// </summary>
	public Geometry Icon => Type switch
	{
		NotificationType.Information => IsAlert ? _alertIconPath! : _infoIconPath!,
		NotificationType.Warning => _warningIconPath!,
		NotificationType.Error => _errorIconPath!,
		NotificationType.Success => _successIconPath!,
		_ => throw new InvalidOperationException($"Unsupported notification type: {Type}")
	};

	public object MessageCode
	{
		get => _messageCode!;
		set => _messageCode = value;
	}

	public bool IsExchangeIconVisible => Exchange != null;

	/// <summary>
	/// Exchange holds the remapped value, so a notification built with BitgetBraroro reads the
	/// Bitget entry's IsBraroro flag and icon.
	/// </summary>
	public bool IsBraroroConnection => Exchange != null && TradingCore.ExchangeStorage[(ExchangeType)Exchange].IsBraroro;

	public SvgImage? ExchangeIcon => Exchange != null ? TradingCore.ExchangeStorage[(ExchangeType)Exchange].Icon : null;

	public ExchangeType? Exchange => _exchange;

	public string? KnowledgeBaseLink
	{
		get => _knowledgeBaseLink;
		set => _knowledgeBaseLink = value;
	}

	internal Symbol? Symbol { get => _symbol; set => _symbol = value; }

	internal bool IsAlert { get => _isAlert; set => _isAlert = value; }

	/// <summary>
	/// With the KB link shown, the text starts at row 0 and spans two rows; without it, the text
	/// sits alone in row 1.
	/// </summary>
	internal int TextRow => ShowKBLink ? 0 : 1;

	internal int TextRowSpan => ShowKBLink ? 2 : 1;

	internal bool ShowKBLink { get => _showKBLink; set => _showKBLink = value; }

	/// <summary>
	/// Posting defers the work to the UI dispatcher, so the static brushes and icons are still null
	/// when Init returns and become set only after the posted callback runs.
	/// </summary>
	internal static void Init() => Dispatcher.UIThread.Post(() =>
	{
		InitBrushes();
		InitIconPaths();
	});

	[MemberNotNull(nameof(_infoBrush))]
	internal static void InitBrushes()
	{
		// The gradient lines below read Color from these four brushes, so these assignments must
		// come first.
		_infoBrush = ColorsUtility.GetBrush("notification_info_gradientbase_brush");
		_warningBrush = ColorsUtility.GetBrush("notification_warn_gradientbase_brush");
		_errorBrush = ColorsUtility.GetBrush("notification_error_gradientbase_brush");
		_successBrush = ColorsUtility.GetBrush("notification_success_gradientbase_brush");

		_infoGradient = CreateGradient(_infoBrush.Color);
		_warningGradient = CreateGradient(_warningBrush.Color);
		_errorGradient = CreateGradient(_errorBrush.Color);
		_successGradient = CreateGradient(_successBrush.Color);
	}

	private static void InitIconPaths()
	{
		// Each path is cast to Geometry, so a provider value of any other type throws
		// InvalidCastException here.
		_infoIconPath = (Geometry)PathsProvider.GetPath("info-circle");
		_warningIconPath = (Geometry)PathsProvider.GetPath("exclamation-triangle");
		_errorIconPath = (Geometry)PathsProvider.GetPath("times-circle");
		_successIconPath = (Geometry)PathsProvider.GetPath("check-circle");
		_alertIconPath = (Geometry)PathsProvider.GetPath("notification");
	}

	/// <summary>
	/// Builds a left-to-right gradient along the vertical middle that tints only the left edge. For
	/// a base color (R,G,B), the stop at 0.1 is (20,R,G,B) and the stop at 0.2 is fully transparent
	/// (0,R,G,B). Left of 0.1 the first stop's color holds, and right of 0.2 the brush stays
	/// transparent.
	/// </summary>
	private static LinearGradientBrush CreateGradient(Color color)
	{
		LinearGradientBrush brush = new()
		{
			StartPoint = new(0, 0.5, RelativeUnit.Relative),
			EndPoint = new(1, 0.5, RelativeUnit.Relative),
			GradientStops = new GradientStops
			{
				new GradientStop(new Color(20, color.R, color.G, color.B), 0.1),
				new GradientStop(new Color(0, color.R, color.G, color.B), 0.2)
			}
		};

		return brush;
	}
}
