/*
 * Reads the product manifest JSON from disk, checks its schema version and product identifier, and
 * turns the identifier into a ProductProfile through ProductCatalog. A bad path argument raises an
 * ArgumentException. File I/O errors from opening the stream propagate unchanged. Every other
 * configuration problem surfaces as a ProductConfigurationException.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace TradeApp.Core.Product;

/// <summary>
/// Loads and validates the product manifest.
/// </summary>
internal static class ProductManifestLoader
{
    /// <summary>
    /// Loads a product profile from a manifest file.
    /// </summary>
    internal static ProductProfile Load(string manifestPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(manifestPath);

        if (!File.Exists(manifestPath))
        {
            throw new ProductConfigurationException($"Product manifest was not found at '{manifestPath}'.");
        }

        ProductManifest? manifest;

        try
        {
            using FileStream stream = File.OpenRead(manifestPath);
            // A document that is just the JSON null deserializes to null. Missing properties keep
            // their defaults, so SchemaVersion stays 0 and ProductId stays empty, and the checks
            // below reject both.
            manifest = JsonSerializer.Deserialize<ProductManifest>(stream);
        }
        catch (JsonException exception)
        {
            // Only JsonException is wrapped; the original is kept as the inner exception.
            throw new ProductConfigurationException(
                $"Product manifest at '{manifestPath}' contains invalid JSON.",
                exception);
        }

        if (manifest is null)
        {
            throw new ProductConfigurationException($"Product manifest at '{manifestPath}' is empty.");
        }

        // Only an exact match with CurrentSchemaVersion passes, so a file declaring 0 or 2 is
        // rejected.
        if (manifest.SchemaVersion != ProductManifest.CurrentSchemaVersion)
        {
            throw new ProductConfigurationException(
                $"Product manifest schema version '{manifest.SchemaVersion.ToString(CultureInfo.InvariantCulture)}' is not supported. " +
                $"Expected version '{ProductManifest.CurrentSchemaVersion.ToString(CultureInfo.InvariantCulture)}'.");
        }

        if (string.IsNullOrWhiteSpace(manifest.ProductId))
        {
            throw new ProductConfigurationException("Product manifest does not contain a product identifier.");
        }

        // The catalog lookup ignores case, and an identifier it does not know throws from there.
        return ProductCatalog.GetProfile(manifest.ProductId);
    }
}
