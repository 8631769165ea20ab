/*
 * Supplies the Braroro PROP login window with its fixed UI switches, localized hints and the list
 * of login environments. It hands the entered login, password and chosen environment to the
 * injected authorizer. The selected environment is not kept in the view model but read from and
 * written to the shared PropLogin configuration, so a change made here is stored there and seen by
 * any other reader of that setting.
 */
namespace TradeApp.ViewModels;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TradeApp.Core;
using TradeApp.Core.Enums;
using TradeApp.Models.Authorization;
using TradeApp.Models.TradingSystem.Exchanges.PropBraroro.Login;
using PropBraroroLoginEndpoint = TradeApp.TradingSystem.Prop.Login.PropBraroroLoginEndpoint;
using PropBraroroLoginEndpointCatalog = TradeApp.TradingSystem.Prop.Login.PropBraroroLoginEndpointCatalog;

/// <summary>
/// ViewModel окна входа Braroro PROP.
/// Конфигурация авторизации — в <see cref="SelectedEnvironment"/>, дальше работаем через
/// <see cref="IPropBraroroAuthorizer"/>.
/// </summary>
internal sealed class PropBraroroAuthorizationWindowViewModel : AuthorizationWindowViewModelBase
{
    private readonly IPropBraroroAuthorizer mAuthorizer;

    /// <summary>
    /// Built once for the type from the endpoint catalog, with one entry per endpoint in catalog
    /// order; Select does not remove duplicates, so two endpoints sharing an environment give two
    /// entries.
    /// </summary>
    private static readonly IReadOnlyList<PropBraroroLoginEnvironment> mEnvironments =
        [
            .. PropBraroroLoginEndpointCatalog.All
                .Select((PropBraroroLoginEndpoint endpoint) => endpoint.Environment),
        ];

    internal PropBraroroAuthorizationWindowViewModel(IPropBraroroAuthorizer authorizer)
        : base()
    {
        // A null authorizer fails construction at once instead of failing later at the first
        // submit.
        this.mAuthorizer = authorizer ?? throw new ArgumentNullException(nameof (authorizer));
    }

    public override bool ShowEnvironmentSelector =>
        true;

    public override IReadOnlyList<PropBraroroLoginEnvironment> Environments =>
        mEnvironments;

    public override PropBraroroLoginEnvironment SelectedEnvironment
    {
        get =>
            ProgramCore.ConfigManager.PropLogin.SelectedEnvironment;
        set
        {
            // An unchanged value returns early, so there is no configuration write and no
            // notification.
            if (ProgramCore.ConfigManager.PropLogin.SelectedEnvironment == value)
            {
                return;
            }

            ProgramCore.ConfigManager.PropLogin.SelectedEnvironment = value;
            RaisePropertyChanged(nameof (SelectedEnvironment));
            // The environment is one of the values AuthorizeCoreAsync sends, so the credentials
            // notification follows the property notification.
            RaiseCredentialsChanged();
        }
    }

    public override bool ShowCreateAccount =>
        false;

    public override bool ShowCloseButton =>
        true;

    public override string LoginHint =>
        ProgramCore.Localizer["PropAuthLoginHint"];

    public override string PasswordHint =>
        ProgramCore.Localizer["PropAuthPassHint"];

    public override string SubmitButtonText =>
        ProgramCore.Localizer["PropLoginButton"];

    /// <summary>
    /// Login, Password and the environment read from configuration at call time are passed on; the
    /// task is returned unawaited, so its result or fault goes straight to the base caller.
    /// </summary>
    protected override Task<AuthorizeResult> AuthorizeCoreAsync() =>
        mAuthorizer.AuthorizeAsync(Login, Password, SelectedEnvironment);
}
