/*
 * Encrypts chat text with AES-GCM under an optional session key set from hex, and passes text
 * through unchanged while no key is set. EncryptOrPlain packs a random 12-byte nonce, the
 * ciphertext and a 16-byte tag into one Base64 string, and DecryptOrPlain splits that layout back
 * apart.
 */
namespace Elvilin.Chat.Core.Protocol;

using System.Security.Cryptography;
using System.Text;

public sealed class ChatCrypto
{
	private byte[]? _sessionKey;

	/// <summary>
	/// A null or blank hex clears the key, so both methods go back to returning their input
	/// unchanged.
	/// </summary>
	public void SetSessionKeyHex(string? hex)
	{
		if (string.IsNullOrWhiteSpace(hex))
		{
			_sessionKey = null;
			return;
		}

		_sessionKey = Convert.FromHexString(hex);
	}

	public string EncryptOrPlain(string text)
	{
		if (_sessionKey is null || string.IsNullOrEmpty(text))
		{
			return text;
		}

		var plain = Encoding.UTF8.GetBytes(text);
		// A fresh random nonce is drawn for every call. The GCM ciphertext has the same length as
		// the plaintext.
		var nonce = RandomNumberGenerator.GetBytes(12);
		var cipher = new byte[plain.Length];
		var tag = new byte[16];
		using var aes = new AesGcm(_sessionKey, tagSizeInBytes: tag.Length);
		aes.Encrypt(nonce, plain, cipher, tag);

		// Layout is nonce|cipher|tag: a 5-byte text packs to 12+5+16 = 33 bytes, which is 44
		// Base64 characters.
		var packed = new byte[nonce.Length + cipher.Length + tag.Length];
		Buffer.BlockCopy(nonce, 0, packed, 0, nonce.Length);
		Buffer.BlockCopy(cipher, 0, packed, nonce.Length, cipher.Length);
		Buffer.BlockCopy(tag, 0, packed, nonce.Length + cipher.Length, tag.Length);
		return Convert.ToBase64String(packed);
	}

	/// <summary>Plain text without a session key; with one, null for text that isn't its cipher.</summary>
	public string? DecryptOrPlain(string encoded)
	{
		if (_sessionKey is null || string.IsNullOrEmpty(encoded))
		{
			return encoded;
		}

		try
		{
			var packed = Convert.FromBase64String(encoded);
			// Anything under 28 bytes cannot hold both the nonce and the tag. Exactly 28 bytes
			// decrypts to an empty string.
			if (packed.Length < 12 + 16)
			{
				return null;
			}

			var nonce = packed.AsSpan(0, 12);
			var cipher = packed.AsSpan(12, packed.Length - 12 - 16);
			var tag = packed.AsSpan(packed.Length - 16, 16);
			var plain = new byte[cipher.Length];
			using var aes = new AesGcm(_sessionKey, tagSizeInBytes: tag.Length);
			// A wrong key or altered bytes make Decrypt throw CryptographicException, which the
			// catch below turns into null.
			aes.Decrypt(nonce, cipher, tag, plain);
			return Encoding.UTF8.GetString(plain);
		}
		catch (FormatException)
		{
			return null;
		}
		catch (CryptographicException)
		{
			return null;
		}
	}
}
