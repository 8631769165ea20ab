using System;

using TradeApp.Models.Notification;

namespace TradeApp.Models.Exceptions;

/// <summary>
/// Notification exception.
/// </summary>
internal sealed class AppException : Exception
{
	private readonly AppNotification _notification;
	private readonly object?[]? _args;

	/// <summary>
	/// Initializes a new instance of the <see cref="AppException"/> class.
	/// </summary>
	/// <param name="notification">Notification.</param>
	public AppException(AppNotification notification) => _notification = notification;

	/// <summary>
	/// Initializes a new instance of the <see cref="AppException"/> class.
	/// </summary>
	/// <param name="notification">Notification.</param>
	/// <param name="args">Args.</param>
	public AppException(AppNotification notification, object? args)
	{
		_notification = notification;
		// A null single argument leaves Args null instead of an array holding one null.
		if (args != null)
		{
			_args = new[] { args };
		}
	}

	/// <summary>
	/// Initializes a new instance of the <see cref="AppException"/> class.
	/// </summary>
	/// <param name="notification">Notification.</param>
	/// <param name="args">Args.</param>
	public AppException(AppNotification notification, params object?[]? args)
	{
		_notification = notification;
		// The params array is kept as passed, so the caller's array is shared rather than copied.
		_args = args;
	}

	internal AppNotification Notification => _notification;

	internal object?[]? Args => _args;
}
