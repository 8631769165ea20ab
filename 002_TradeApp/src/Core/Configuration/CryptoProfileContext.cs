/*
 * Derives a stable per-account key as the SHA-256 hex of a versioned string made from the backend
 * name and the normalized email. It fixes one profile per instance: the first Select stores the
 * paths under a lock, and later calls with the same key return that same object. A different key
 * throws. Current throws until Select has run, while GetPaths computes paths for any account
 * without selecting one.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using TradeApp.Core.Enums;

namespace TradeApp.Core.Configuration;

/// <summary>Maps one authenticated account to one private crypto workspace.</summary>
internal sealed class CryptoProfileContext
{
    private readonly string _rootPath;
    private readonly Lock _syncRoot = new();
    private CryptoProfilePaths? _current;

    internal CryptoProfileContext(string rootPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(rootPath);
        // Resolving the full path once means later changes to the working directory do not move
        // the profile root.
        _rootPath = Path.GetFullPath(rootPath);
    }

    internal CryptoProfilePaths Current
    {
        get
        {
            using var lockScope = _syncRoot.EnterScope();
            return _current ?? throw new InvalidOperationException("Crypto profile has not been selected.");
        }
    }

    internal static string NormalizeEmail(string email)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(email);
        // Trimming and lowercasing make emails that differ only in case or outer whitespace
        // produce the same account key.
        return email.Trim().ToLowerInvariant();
    }

    /// <summary>
    /// The digest includes account and backend only; it must never contain a
    /// password or any other secret.
    /// </summary>
    internal static string GetAccountKey(string email, AppAuthorizationServerType serverType)
    {
        // Fixed strings keep the key stable even if the enum members are renamed, and an unlisted
        // value throws.
        var backend = serverType switch
        {
            AppAuthorizationServerType.Prod => "Prod",
            AppAuthorizationServerType.Stage => "Stage",
            AppAuthorizationServerType.DevTest => "DevTest",
            AppAuthorizationServerType.Sandbox => "Sandbox",
            _ => throw new ArgumentOutOfRangeException(nameof(serverType))
        };
        // Because the backend is part of the material, the same email on Prod and Stage yields two
        // different keys and workspaces.
        var material = $"Crypto:v1:{backend}:{NormalizeEmail(email)}";
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(material)));
    }

    internal CryptoProfilePaths GetPaths(string email, AppAuthorizationServerType serverType)
        => new(_rootPath, GetAccountKey(email, serverType));

    /// <summary>Owns the one active profile for this process.</summary>
    internal CryptoProfilePaths Select(string email, AppAuthorizationServerType serverType)
    {
        // The hash is computed before taking the lock, so the locked section only compares and
        // assigns.
        var accountKey = GetAccountKey(email, serverType);
        using var lockScope = _syncRoot.EnterScope();
        if (_current is not null)
        {
            // Ordinal comparison is enough because both keys are lowercase hex from the same
            // method.
            if (!string.Equals(_current.AccountKey, accountKey, StringComparison.Ordinal))
                throw new InvalidOperationException(
                    "Changing the Crypto profile requires an application restart.");
            return _current;
        }

        _current = new CryptoProfilePaths(_rootPath, accountKey);
        return _current;
    }
}
