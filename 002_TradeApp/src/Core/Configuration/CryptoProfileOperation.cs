/*
 * Parses command-line arguments into one configuration operation: a layout import, a layout reset
 * or a TradingView layout path. The operation can carry an account key and an operation
 * identifier. Arguments take the form "name:::value" and are split only at the first separator.
 * Parse gathers these pieces, and BindToProfile uses Parse to tie an argument list to one Crypto
 * profile. BindToProfile rejects operations that name another account, and appends the account and
 * identifier arguments when they are missing. Parsing the returned list then yields the same
 * account key and Id.
 */
using System.Collections.Generic;
using System.Linq;

namespace TradeApp.Core.Configuration;

internal sealed class CryptoProfileOperation
{
    internal const string AccountArgument = "/profile_account";
    internal const string IdArgument = "/profile_operation";

    /// <summary>
    /// Id defaults to a new GUID in the 32-hex-digit "N" form, and a supplied id must use that form
    /// too; a value with hyphens or braces throws ArgumentException.
    /// </summary>
    internal CryptoProfileOperation(
        CryptoProfileOperationKind kind,
        string? path = null,
        string? accountKey = null,
        string? id = null)
    {
        Kind = kind;
        Path = path;
        AccountKey = accountKey;
        Id = id ?? System.Guid.NewGuid().ToString("N");
        if (!System.Guid.TryParseExact(Id, "N", out _))
        {
            throw new System.ArgumentException("Invalid configuration operation identifier.", nameof(id));
        }
    }

    internal CryptoProfileOperationKind Kind { get; }

    internal string? Path { get; }

    internal string? AccountKey { get; }

    internal string Id { get; }

    internal static CryptoProfileOperation? Parse(IEnumerable<string> arguments)
    {
        CryptoProfileOperationKind? kind = null;
        string? path = null;
        string? accountKey = null;
        string? id = null;

        foreach (var argument in arguments)
        {
            // Splitting with a count of 2 keeps everything after the first separator, so
            // "/layout_path:::C:\a:::b" gives the value "C:\a:::b"; a bare "/profile_account"
            // gives one element and throws below.
            var values = argument.Split(":::", 2, System.StringSplitOptions.None);
            if (values[0].Equals(AccountArgument, System.StringComparison.OrdinalIgnoreCase))
            {
                if (values.Length != 2)
                {
                    throw new System.ArgumentException("Missing configuration account key.");
                }

                // A repeated account argument overwrites the earlier value; the identifier
                // argument behaves the same way.
                accountKey = values[1];
                continue;
            }

            if (values[0].Equals(IdArgument, System.StringComparison.OrdinalIgnoreCase))
            {
                if (values.Length != 2)
                {
                    throw new System.ArgumentException("Missing configuration operation identifier.");
                }

                id = values[1];
                continue;
            }

            // Action names are matched case-insensitively, and any argument that is neither an
            // action nor the account or identifier argument is ignored.
            CryptoProfileOperationKind? operationKind = values[0].ToLowerInvariant() switch
            {
                "/layout_path" => CryptoProfileOperationKind.Import,
                "/layout_reset" => CryptoProfileOperationKind.Reset,
                "/tv_layout_path" => CryptoProfileOperationKind.TradingView,
                _ => null
            };

            if (operationKind is null)
            {
                continue;
            }

            // Only one action is allowed, so a second one throws even when it repeats the first.
            if (kind is not null)
            {
                throw new System.ArgumentException("Multiple configuration actions were requested.");
            }

            kind = operationKind;
            path = values.Length == 2 ? values[1] : null;
        }

        if (kind is null)
        {
            return null;
        }

        // Import and TradingView need a non-blank path, while Reset drops any value given after
        // its separator.
        if (kind != CryptoProfileOperationKind.Reset && string.IsNullOrWhiteSpace(path))
        {
            throw new System.ArgumentException("Missing configuration path.");
        }

        return new CryptoProfileOperation(
            kind.Value,
            kind == CryptoProfileOperationKind.Reset ? null : path,
            accountKey,
            id);
    }

    internal static List<string> BindToProfile(IEnumerable<string> arguments, CryptoProfilePaths profile)
    {
        // Copying the sequence leaves the caller's arguments untouched and lets new arguments be
        // appended.
        var bound = arguments.ToList();
        var operation = Parse(bound);
        if (operation is null)
        {
            return bound;
        }

        // The key is compared ordinally and case-sensitively, unlike the argument names.
        if (operation.AccountKey is not null &&
            !string.Equals(operation.AccountKey, profile.AccountKey, System.StringComparison.Ordinal))
        {
            throw new System.InvalidOperationException(
                "The configuration operation belongs to another Crypto account.");
        }

        // Strips any value from a reset argument, so "/layout_reset:::x" becomes "/layout_reset",
        // which matches Parse ignoring the path for Reset.
        for (var i = 0; i < bound.Count; i++)
        {
            if (bound[i].Split(":::", 2, System.StringSplitOptions.None)[0]
                .Equals("/layout_reset", System.StringComparison.OrdinalIgnoreCase))
            {
                bound[i] = "/layout_reset";
            }
        }

        if (operation.AccountKey is null)
        {
            bound.Add(AccountArgument + ":::" + profile.AccountKey);
        }

        // The identifier argument is checked by prefix and appended only when none is present; the
        // appended value is the Id that Parse generated.
        if (!bound.Any(arg => arg.StartsWith(IdArgument + ":::", System.StringComparison.OrdinalIgnoreCase)))
        {
            bound.Add(IdArgument + ":::" + operation.Id);
        }

        return bound;
    }
}
