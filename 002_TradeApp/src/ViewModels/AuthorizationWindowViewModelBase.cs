/*
 * Drives a login window. Login and Password are read from ProgramCore.ConfigManager.General and
 * written straight back to it, and each real change raises notifications for itself, IsValid and
 * CanAuthorize. AuthorizeCommand runs a guarded flow: it sets a busy flag, calls the subclass's
 * AuthorizeCoreAsync, and then either hides the window with result true or builds a localized
 * message and shows it. CloseCommand hides the window with false. Virtual members supply defaults
 * that subclasses override, such as an empty environment list fixed on Primary, hints and button
 * text.
 */
using Avalonia.Controls;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Threading.Tasks;
using TradeApp.Core;
using TradeApp.Core.Enums;
using TradeApp.Core.Localization;
using TradeApp.Core.Utils;
using TradeApp.Models.Authorization;
using TradeApp.Models.Notification;
using TradeApp.Windows;
using Braroro.Utils;

namespace TradeApp.ViewModels;

internal abstract class AuthorizationWindowViewModelBase : ViewModelBase
{
	#region Fields and constants

	#region Fields and constants::Private

	/// <summary>
	/// True only between the two SetAuthorizingState calls in AuthorizeAsync; it blocks a second
	/// attempt and turns CanAuthorize off.
	/// </summary>
	private bool _isAuthorizing;

	private readonly ReactiveCommand<Window, Unit> _closeCommand;
	private readonly ReactiveCommand<Window, Unit> _authorizeCommand;
	private readonly ReactiveCommand<Unit, Unit> _createAccountCommand;

	#endregion

	#endregion

	#region Properties

	public ReactiveCommand<Window, Unit> CloseCommand => _closeCommand;

	public ReactiveCommand<Window, Unit> AuthorizeCommand => _authorizeCommand;

	public ReactiveCommand<Unit, Unit> CreateAccountCommand => _createAccountCommand;

	public bool IsValid => !string.IsNullOrWhiteSpace(Login) && !string.IsNullOrWhiteSpace(Password);

	/// <summary>
	/// Notifications for this property come from the credential setters and from
	/// SetAuthorizingState, because it depends on both.
	/// </summary>
	public bool CanAuthorize => IsValid && _isAuthorizing is false;

	#endregion

	#region Methods

	protected abstract Task<AuthorizeResult> AuthorizeCoreAsync();

	#endregion

	#region Constructors and destructor

	#region Constructors and destructor::Protected

	protected AuthorizationWindowViewModelBase()
	{
		_closeCommand = ReactiveCommand.Create<Window>(Close);
		_authorizeCommand = ReactiveCommand.CreateFromTask<Window>(AuthorizeAsync);
		_createAccountCommand = ReactiveCommand.Create(CreateAccount);
	}

	#endregion

	#endregion

	#region Properties    ---------------------------------------------------------------------------------------------

	#region Properties::Public

	[RequiredLocalized(ErrorMessage = "AuthLoginRequired")]
	public string Login
	{
		// The credentials are stored in the configuration object rather than in this view model,
		// so every instance sees the same values.
		get => ProgramCore.ConfigManager.General.Login;
		set
		{
			// Null is treated as empty and the value is cleaned before the comparison, so a value
			// that cleans to the stored one raises no notification.
			value = (value ?? string.Empty).TrimInvisible();

			if (string.Equals(ProgramCore.ConfigManager.General.Login, value, StringComparison.Ordinal))
			{
				return;
			}

			ProgramCore.ConfigManager.General.Login = value;

			OnCredentialsChanged(nameof(Login));
		}
	}

	[RequiredLocalized(ErrorMessage = "AuthPasswordRequired")]
	public string Password
	{
		get => ProgramCore.ConfigManager.General.Password;
		set
		{
			value = (value ?? string.Empty).TrimInvisible();

			if (string.Equals(ProgramCore.ConfigManager.General.Password, value, StringComparison.Ordinal))
			{
				return;
			}

			ProgramCore.ConfigManager.General.Password = value;

			OnCredentialsChanged(nameof(Password));
		}
	}

	#endregion

	#endregion

	#region Properties    ---------------------------------------------------------------------------------------------

	public virtual bool ShowEnvironmentSelector => false;

	public virtual IReadOnlyList<PropBraroroLoginEnvironment> Environments => [];

	public virtual PropBraroroLoginEnvironment SelectedEnvironment
	{
		get => PropBraroroLoginEnvironment.Primary;
		// The setter ignores assignments, so the selection stays Primary unless a subclass
		// overrides it.
		set { }
	}

	public virtual bool ShowCreateAccount => true;

	public virtual bool ShowCloseButton => false;

	public virtual string LoginHint => ProgramCore.Localizer["AuthLoginHint"];

	public virtual string PasswordHint => ProgramCore.Localizer["AuthPassHint"];

	public virtual string SubmitButtonText => ProgramCore.Localizer["Tothemoon"];

	public virtual bool ShowServerTypeTitle => false;

	public virtual string ServerTypeTitle => string.Empty;

	#endregion

	#region Methods    ---------------------------------------------------------------------------------------------

	#region Methods::Internal

	/// <summary>
	/// Commands pass the window as their parameter; any window that is not an
	/// AuthorizationWindowBase turns the call into an already completed task.
	/// </summary>
	internal Task AuthorizeAsync(Window window)
	{
		if (window is not AuthorizationWindowBase authorizationWindow)
		{
			return Task.CompletedTask;
		}

		// Ties the general flow to this window: success hides it with result true, and failure
		// shows the message with the window as owner.
		return AuthorizeAsync(
				 AuthorizeCoreAsync,
				 () => authorizationWindow.HideWithResult(true),
				 message => ShowAuthorizationErrorAsync(authorizationWindow, message));
	}

	internal async Task AuthorizeAsync(
		Func<Task<AuthorizeResult>> authorize,
		Action authorized,
		Func<string, Task> showError)
	{
		// This repeats the conditions of CanAuthorize, so a double click or a command fired with
		// blank fields does nothing.
		if (_isAuthorizing || IsValid is false)
		{
			return;
		}

		SetAuthorizingState(true);

		try
		{
			AuthorizeResult result;

			try
			{
				// Any exception is logged and turned into a failed result with reason Exception,
				// so the error path below still runs.
				result = await authorize();
			}
			catch (Exception ex)
			{
				ProgramCore.LogManager.Logging(AppNotification.AppAuthUnknownException, ex);

				result = new AuthorizeResult(false, AuthorizeFailReason.Exception);
			}

			if (result.IsSuccess)
			{
				authorized();
				// Returning inside try still runs finally, which clears the busy flag.
				return;
			}

			// A message from the server is used first. Otherwise the resource key is the
			// description of the fail reason, or AuthorizationFailed when there is no reason, and
			// the localized text is wrapped at 40.
			string failureMessage = result.ServerMessage;
			if (string.IsNullOrWhiteSpace(failureMessage))
			{
				string resourceKey = result.FailReason is null ? "AuthorizationFailed" : result.FailReason.GetDescription();

				failureMessage = ProgramCore.Localizer[resourceKey].WordWrap(40);
			}

			await showError(failureMessage);
		}
		finally
		{
			// This runs on every exit, including when showError throws, so the form does not stay
			// busy.
			SetAuthorizingState(false);
		}
	}

	#endregion

	#region Methods::Protected

	protected virtual Task ShowAuthorizationErrorAsync(Window owner, string message)
	{
		// The dialog task is discarded, so this returns at once and the busy flag clears while the
		// dialog may still be open.
		_ = MessageBox.ShowDialog(owner, message, ProgramCore.Localizer["Notification"], MessageBox.ButtonsType.Ok, MessageBox.ConfirmationType.Message);
		return Task.CompletedTask;
	}

	/// <summary>
	/// For subclasses that change the credentials by other means; it raises all four names without
	/// checking for a change.
	/// </summary>
	protected void RaiseCredentialsChanged()
	{
		RaisePropertyChanged(nameof(Login));
		RaisePropertyChanged(nameof(Password));
		RaisePropertyChanged(nameof(IsValid));
		RaisePropertyChanged(nameof(CanAuthorize));
	}

	protected virtual void CreateAccount()
	{
	}

	#endregion

	#region Methods::Private

	private void OnCredentialsChanged(string propertyName)
	{
		RaisePropertyChanged(propertyName);
		RaisePropertyChanged(nameof(IsValid));
		RaisePropertyChanged(nameof(CanAuthorize));
	}

	private void SetAuthorizingState(bool isAuthorizing)
	{
		// Skips the notification when the state is already the requested one.
		if (_isAuthorizing == isAuthorizing)
		{
			return;
		}

		_isAuthorizing = isAuthorizing;

		RaisePropertyChanged(nameof(CanAuthorize));
	}

	/// <summary>
	/// Hides the window with result false; any other window type is ignored.
	/// </summary>
	private void Close(Window window)
	{
		if (window is AuthorizationWindowBase authorizationWindow)
		{
			authorizationWindow.HideWithResult(false);
		}
	}

	#endregion

	#endregion
}
