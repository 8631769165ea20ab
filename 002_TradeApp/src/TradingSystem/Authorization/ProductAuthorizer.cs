/*
 * Chooses how to authorize a login and password according to the product mode. Crypto mode wraps
 * them in a NetworkCredential and passes it to the injected delegate. Prop mode hands them,
 * together with the chosen environment, to the prop authorizer.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using TradeApp.Core.Enums;
using TradeApp.Core.Product;
using TradeApp.Models.Authorization;
using TradeApp.Models.TradingSystem.Exchanges.PropBraroro.Login;

namespace TradeApp.TradingSystem.Authorization;

internal sealed class ProductAuthorizer
{
    private readonly Func<NetworkCredential, Task<AuthorizeResult>> _cryptoAuthorizer;
    private readonly IPropBraroroAuthorizer _propAuthorizer;

    internal ProductAuthorizer(Func<NetworkCredential, Task<AuthorizeResult>> cryptoAuthorizer,
                              IPropBraroroAuthorizer propAuthorizer)
    {
        // Both authorizers are required up front, so a bad setup fails here rather than at the
        // first login.
        _cryptoAuthorizer = cryptoAuthorizer ?? throw new ArgumentNullException(nameof(cryptoAuthorizer));
        _propAuthorizer = propAuthorizer ?? throw new ArgumentNullException(nameof(propAuthorizer));
    }

    internal Task<AuthorizeResult> AuthorizeAsync(ProductMode mode, string? login, string? password, PropBraroroLoginEnvironment propEnvironment)
    {
        // The task is returned without awaiting it. For Crypto mode the environment argument is
        // ignored, and any other mode throws ArgumentOutOfRangeException.
        return mode switch
        {
            ProductMode.Crypto => _cryptoAuthorizer(new NetworkCredential(login, password)),
            ProductMode.Prop => _propAuthorizer.AuthorizeAsync(login, password, propEnvironment),
            _ => throw new ArgumentOutOfRangeException(nameof(mode), mode, "Product mode is not supported."),
        };
    }
}
