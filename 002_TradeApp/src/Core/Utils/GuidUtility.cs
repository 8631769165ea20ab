/*
 * Generates random identifiers: a GUID from a non-cryptographic random source and a 22-character
 * URL-friendly form of it. It also makes order IDs that end in an HMAC-SHA256 check over their
 * random part, which VerifyOrderID recomputes with the same key.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace TradeApp.Core.Utils
{
	internal static class GuidUtility
	{
		private const string BraroroOrderIdPrefix = "EVLAVO";

		/// <summary>
		/// Generation and verification share this key, so changing it makes every previously issued
		/// order ID fail VerifyOrderID.
		/// </summary>
		private static readonly byte[] OrderIdHmacKey = Encoding.UTF8.GetBytes("ORDER_ID_HMAC_KEY_PLACEHOLDER");

		[System.Runtime.CompilerServices.SkipLocalsInit]
		public static unsafe Guid GenerateNotCryptoQualityGuid()
		{
			byte* bytes = stackalloc byte[16];
			Random.Shared.NextBytes(new Span<byte>(bytes, 16));

			return *(Guid*)bytes;
		}

		public static string GenerateShortGuid()
				=> Convert.ToBase64String(GenerateNotCryptoQualityGuid().ToByteArray())[..22].Replace('+', '-').Replace('/', '_');

		internal static string GenerateOrderID()
		{
			var randomBytes = new byte[10];
			var randomPart = new StringBuilder(16);
			const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";

			for(var i = 0; i < 10; i++)
			{
				var value = RandomNumberGenerator.GetInt32(Alphabet.Length);
				randomPart.Append(Alphabet[value]);
				// The HMAC is computed over the alphabet indices (0 to 61), not the characters.
				// VerifyOrderID reproduces them by mapping characters back with IndexOf.
				randomBytes[i] = (byte)value;
			}

			using var hmac = new HMACSHA256(OrderIdHmacKey);
			var hash = hmac.ComputeHash(randomBytes);

			for(var i = 0; i < 6; i++)
				randomPart.Append(Alphabet[hash[i] % Alphabet.Length]);

			return $"{BraroroOrderIdPrefix}{randomPart}";
		}

		internal static string GenerateHexOrderID()
		{
			var randomBytes = new byte[10];
			var randomPart = new StringBuilder(16);
			const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";

			for(var i = 0; i < 10; i++)
			{
				var value = RandomNumberGenerator.GetInt32(Alphabet.Length);
				randomPart.Append(Alphabet[value]);
				randomBytes[i] = (byte)value;
			}

			using var hmac = new HMACSHA256(OrderIdHmacKey);
			var hash = hmac.ComputeHash(randomBytes);

			var customId = new byte[16];
			Array.Copy(hash, 0, customId, 0, 16);

			// Only the first 16 hash bytes are returned, as "0x" plus 32 lowercase hex digits; the
			// random characters themselves are not part of this ID.
			return $"0x{Convert.ToHexStringLower(customId)}";
		}

		internal static bool VerifyOrderID(string customId)
		{
			if(string.IsNullOrWhiteSpace(customId) || !customId.StartsWith(BraroroOrderIdPrefix, StringComparison.Ordinal))
				return false;

			var encodedRandomBytes = customId[BraroroOrderIdPrefix.Length..];

			if(encodedRandomBytes.Length != 16)
				return false;

			try
			{
				const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
				var randomBytes = new byte[10];

				for(var i = 0; i < 10; i++)
				{
					var value = Alphabet.IndexOf(encodedRandomBytes[i], StringComparison.Ordinal);

					if(value < 0)
						return false;

					randomBytes[i] = (byte)value;
				}

				using var hmac = new HMACSHA256(OrderIdHmacKey);
				var hash = hmac.ComputeHash(randomBytes);
				var expectedSuffix = new StringBuilder(16);

				for(var i = 0; i < 10; i++)
					expectedSuffix.Append(Alphabet[randomBytes[i]]);

				for(var i = 0; i < 6; i++)
					expectedSuffix.Append(Alphabet[hash[i] % Alphabet.Length]);

				return CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(expectedSuffix.ToString()), Encoding.ASCII.GetBytes(encodedRandomBytes));
			}
			catch
			{
				return false;
			}
		}
	}
}
