/*
 * Plugs the login flow of the base class into one back end. It sends the entered Login and
 * Password as a NetworkCredential to BraroroLK.AuthorizeUserAsync, shows a server label only when
 * the configured server type is not Prod, opens a registration page for account creation, and
 * shows errors in a modal message box that it awaits.
 */
using Avalonia.Controls;
using JetBrains.Annotations;
using System.ComponentModel.DataAnnotations;
using System.Net;
using System.Threading.Tasks;
using TradeApp.Core;
using TradeApp.Core.Enums;
using TradeApp.Core.Localization;
using TradeApp.Core.Utils;
using TradeApp.Models.Authorization;
using TradeApp.TradingSystem.Braroro;
using TradeApp.Windows;
using Braroro.Utils;

namespace TradeApp.ViewModels;

[UsedImplicitly]
internal sealed class AuthorizationWindowViewModel : AuthorizationWindowViewModelBase
{
	#region Properties

	#region Properties::Public

	public override bool ShowServerTypeTitle => TradingSystem.TradingCore.BraroroLK.ServerType != AppAuthorizationServerType.Prod;

	/// <summary>
	/// Puts the enum name in brackets, so a value named X is shown as "[X]".
	/// </summary>
	public override string ServerTypeTitle => $"[{TradingSystem.TradingCore.BraroroLK.ServerType}]";

	#endregion

	#endregion

	#region Methods

	#region Methods::Protected

	protected override Task<AuthorizeResult> AuthorizeCoreAsync() => BraroroLK.AuthorizeUserAsync(new NetworkCredential(Login, Password));

	protected override void CreateAccount() =>
		HttpUtility.OpenUrl("https://accounts.example/register/");

	/// <summary>
	/// Unlike the base version, this awaits the dialog, so the base AuthorizeAsync keeps the
	/// authorizing state until the user closes the message.
	/// </summary>
	protected override async Task ShowAuthorizationErrorAsync(Window owner, string message) =>
		await MessageBox.ShowDialog(owner, message, ProgramCore.Localizer["Notification"], MessageBox.ButtonsType.Ok, MessageBox.ConfirmationType.Message);

	#endregion

	#endregion
}
