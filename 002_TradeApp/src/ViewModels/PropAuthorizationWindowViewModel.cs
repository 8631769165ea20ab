/*
 * View model for the Prop login window: it shows an environment picker, hides account creation,
 * shows a close button and supplies localized hint and button texts. The selected environment is
 * kept in the shared login config. When the base class asks for authorization, login, password and
 * that environment go to the injected authorizer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TradeApp.Core.Enums;
using static TradeApp.Core.ProgramCore;
using TradeApp.Models.Authorization;
using TradeApp.TradingSystem.Prop.Login;
using TradeApp.ViewModels;

namespace TradeApp.ViewModels;

internal sealed class PropAuthorizationWindowViewModel : AuthorizationWindowViewModelBase
{
    private readonly IPropAuthorizer _authorizer;

    /// <summary>
    /// Built once from the endpoint catalog, in catalog order, so the picker offers each catalog
    /// entry's environment.
    /// </summary>
    private static readonly IReadOnlyList<PropLoginEnvironment> SupportedEnvironments =
        [.. PropLoginEndpointCatalog.All.Select(e => e.Environment)];

    internal PropAuthorizationWindowViewModel(IPropAuthorizer authorizer)
    {
        _authorizer = authorizer ?? throw new ArgumentNullException(nameof(authorizer));
    }

    public override bool ShowEnvironmentSelector => true;

    public override IReadOnlyList<PropLoginEnvironment> Environments => SupportedEnvironments;

    public override PropLoginEnvironment SelectedEnvironment
    {
        get => ConfigManager.PropLogin.SelectedEnvironment;
        set
        {
            // Setting the same value does nothing and raises no notifications.
            if (ConfigManager.PropLogin.SelectedEnvironment == value)
                return;

            ConfigManager.PropLogin.SelectedEnvironment = value;
            RaisePropertyChanged(nameof(SelectedEnvironment));
            // Also raises the credentials notification, because the environment is sent together
            // with login and password.
            RaiseCredentialsChanged();
        }
    }

    public override bool ShowCreateAccount => false;

    public override bool ShowCloseButton => true;

    public override string LoginHint => Localizer["PropAuthLoginHint"];

    public override string PasswordHint => Localizer["PropAuthPassHint"];

    public override string SubmitButtonText => Localizer["PropLoginButton"];

    protected override Task<AuthorizeResult> AuthorizeCoreAsync() =>
        _authorizer.AuthorizeAsync(Login, Password, SelectedEnvironment);
}
