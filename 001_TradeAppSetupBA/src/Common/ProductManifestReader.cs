/*
 * Reads product.manifest.json from an install folder and reduces it to a three-way state plus the
 * product id. Missing means there is no folder name or no file. Invalid covers path errors,
 * unreadable or malformed JSON, a schema version other than the expected one, and a blank product
 * id. Valid carries the trimmed id. Every exception is caught, so callers only branch on State.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace TradeApp.Setup.BA.Common
{
    internal sealed class ProductManifestReadResult
    {
        internal ProductManifestReadResult(ProductManifestReadState state, string productId)
        {
            State = state;
            ProductId = productId;
        }

        internal ProductManifestReadState State { get; }

        internal string ProductId { get; }
    }

    internal static class ProductManifestReader
    {
        internal const string FileName = "product.manifest.json";

        internal static ProductManifestReadResult Read(
            string installationDirectory,
            int expectedSchemaVersion)
        {
            if (string.IsNullOrWhiteSpace(installationDirectory))
            {
                return new ProductManifestReadResult(ProductManifestReadState.Missing, null);
            }

            string manifestPath;
            try
            {
                manifestPath = Path.Combine(installationDirectory, FileName);
            }
            catch (Exception)
            {
                return new ProductManifestReadResult(ProductManifestReadState.Invalid, null);
            }
            if (!File.Exists(manifestPath))
            {
                return new ProductManifestReadResult(ProductManifestReadState.Missing, null);
            }

            try
            {
                // Sharing read, write and delete lets the file open even while another handle has
                // it open for writing.
                var serializer = new DataContractJsonSerializer(typeof(ProductManifestData));
                using (var stream = new FileStream(
                    manifestPath,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete))
                {
                    // A JSON null or a wrong root yields no ProductManifestData. An absent
                    // schemaVersion reads as 0, which never matches the positive version
                    // InstallerProductIdentity supplies. Example: {"schemaVersion":1,"productId":"
                    // crypto "} with expected 1 gives Valid "crypto", and with expected 2 gives
                    // Invalid.
                    if (!(serializer.ReadObject(stream) is ProductManifestData data) ||
                        data.SchemaVersion != expectedSchemaVersion ||
                        string.IsNullOrWhiteSpace(data.ProductId))
                    {
                        return new ProductManifestReadResult(
                            ProductManifestReadState.Invalid,
                            null);
                    }
                    return new ProductManifestReadResult(
                        ProductManifestReadState.Valid,
                        data.ProductId.Trim());
                }
            }
            catch (Exception)
            {
                return new ProductManifestReadResult(ProductManifestReadState.Invalid, null);
            }
        }

        /// <summary>
        /// Maps the JSON keys schemaVersion and productId; other keys in the file are ignored.
        /// </summary>
        [DataContract]
        private sealed class ProductManifestData
        {
            [DataMember(Name = "schemaVersion")]
            public int SchemaVersion { get; set; }

            [DataMember(Name = "productId")]
            public string ProductId { get; set; }
        }
    }
}
