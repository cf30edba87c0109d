/*
 * Encrypts and decrypts strings with AES and splits delimited text into a typed array. Encrypt and
 * Decrypt derive the same key from the CryptoKey setting, so text from one can be read by the
 * other only while that setting stays unchanged.
 */
using System;
using System.Configuration;
using System.Security.Cryptography;
using System.Text;

namespace Aldabex.Helpers
{
	// AES with the key from the CryptoKey setting; the text is base64 of IV + cipher
	public class Cryptography
	{
		/// <summary>
		/// Hashes the setting's UTF-8 bytes with SHA-256, which gives the 32-byte key that AES-256
		/// needs. The key is recomputed on each call.
		/// </summary>
		private static byte[] Key()
		{
			using (var sha = SHA256.Create())
				return sha.ComputeHash(Encoding.UTF8.GetBytes(ConfigurationManager.AppSettings["CryptoKey"]));
		}

		public string Encrypt(string plainText)
		{
			using (var aes = Aes.Create())
			{
				aes.Key = Key();
				// A fresh random IV on each call means encrypting the same text twice gives
				// different output. Decrypt reads this IV back from the front of the bytes.
				aes.GenerateIV();
				var plain = Encoding.UTF8.GetBytes(plainText);
				var cipher = aes.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length);
				var all = new byte[aes.IV.Length + cipher.Length];
				aes.IV.CopyTo(all, 0);
				cipher.CopyTo(all, aes.IV.Length);
				return Convert.ToBase64String(all);
			}
		}

		public string Decrypt(string encryptedText)
		{
			var all = Convert.FromBase64String(encryptedText);
			using (var aes = Aes.Create())
			{
				aes.Key = Key();
				// AES has a 128-bit block, so the IV is the first 16 bytes and the cipher is the
				// rest.
				var iv = new byte[aes.BlockSize / 8];
				Array.Copy(all, iv, iv.Length);
				aes.IV = iv;
				var plain = aes.CreateDecryptor().TransformFinalBlock(all, iv.Length, all.Length - iv.Length);
				return Encoding.UTF8.GetString(plain);
			}
		}
	}

	public static class StringExtensions
	{
		public static T[] CsvToArray<T>(this string text, char separator = ',')
		{
			var list = new System.Collections.Generic.List<T>();
			// Blank parts are dropped, so "1, ,2" gives [1, 2] for int. A part that cannot be
			// converted makes ChangeType throw.
			foreach (var part in text.Split(separator))
				if (part.Trim() != "")
					list.Add((T)Convert.ChangeType(part.Trim(), typeof(T)));
			return list.ToArray();
		}
	}
}
