/*
 * Resolves a product identifier into one of two fixed ProductProfile instances, one per
 * ProductMode; the manifest loader calls GetProfile once it has validated the manifest.
 */
using System;

namespace TradeApp.Core.Product;

internal static class ProductCatalog
{
    internal const string CryptoProductId = "crypto";
    internal const string PropProductId = "prop";

    /// <summary>
    /// Each lookup returns this same instance, so all callers share one profile object.
    /// </summary>
    private static readonly ProductProfile CryptoProfile = new(
        ProductMode.Crypto,
        CryptoProductId,
        "Braroro.terminal",
        "Braroro.terminal",
        "Braroro.terminal",
        "Braroro.terminal",
        5005,
        "Braroro.TradeApp.Crypto",
        "avares://TradeApp/Assets/PropTrader.ico");

    private static readonly ProductProfile PropProfile = new(
        ProductMode.Prop,
        PropProductId,
        "Braroro.Prop",
        "Braroro.terminal Prop",
        "Braroro.Prop",
        "Braroro.Prop",
        5006,
        "Braroro.TradeApp.Prop",
        "avares://TradeApp/Assets/Braroro.Prop.ico");

    /// <summary>
    /// The comparison ignores case, so "CRYPTO" or "Prop" also match. Any other value, including
    /// null or empty, throws ProductConfigurationException and never falls back to a default
    /// profile.
    /// </summary>
    internal static ProductProfile GetProfile(string productId)
    {
        if (string.Equals(productId, CryptoProductId, StringComparison.OrdinalIgnoreCase))
        {
            return CryptoProfile;
        }

        if (string.Equals(productId, PropProductId, StringComparison.OrdinalIgnoreCase))
        {
            return PropProfile;
        }

        throw new ProductConfigurationException($"Product '{productId}' is not supported.");
    }
}
