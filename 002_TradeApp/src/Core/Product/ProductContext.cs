using System;
using System.IO;

namespace TradeApp.Core.Product;

/// <summary>
/// Holds the product profile selected for the current process.
/// </summary>
internal static class ProductContext
{
    /// <summary>
    /// Set once per process by Initialize; only the test helpers replace or clear it.
    /// </summary>
    private static ProductProfile? profile;

    /// <summary>
    /// Indicates whether the product profile has been initialized.
    /// </summary>
    internal static bool IsInitialized => profile is not null;

    /// <summary>
    /// Gets the product profile for the current process.
    /// </summary>
    internal static ProductProfile Current => profile
        ?? throw new InvalidOperationException("Product context has not been initialized.");

    /// <summary>
    /// Loads and stores the build-time product profile.
    /// </summary>
    internal static void Initialize()
    {
        // A second call throws instead of swapping the product profile while the process runs.
        if (profile is not null)
        {
            throw new InvalidOperationException("Product context has already been initialized.");
        }

        // The manifest is read from the application folder, not the working directory, so launch
        // location does not matter.
        profile = ProductManifestLoader.Load(Path.Combine(AppContext.BaseDirectory, "product.manifest.json"));
    }

    /// <summary>
    /// Stores a product profile for focused tests.
    /// </summary>
    internal static void InitializeForTests(ProductProfile profile)
    {
        ProductContext.profile = profile ?? throw new ArgumentNullException(nameof(profile));
    }

    /// <summary>
    /// Clears the product profile for focused tests.
    /// </summary>
    internal static void ResetForTests()
    {
        profile = null;
    }
}
