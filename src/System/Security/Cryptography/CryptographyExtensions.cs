using System.IO;
using System.Linq;
using System.Text;

namespace System.Security.Cryptography
{
	/// <summary>
	/// Cryptography extensions.
	/// </summary>
	public static class CryptographyExtensions
	{
		/// <summary>
		/// Computes the hash as a string.
		/// </summary>
		/// <returns>The hash as string.</returns>
		/// <param name="hashAlgorithm">Hash algorithm.</param>
		/// <param name="input">Input.</param>
		public static string ComputeHashAsString(this HashAlgorithm hashAlgorithm, Stream input) =>
			string.Concat(hashAlgorithm.ComputeHash(input).Select(x => x.ToString("x2")));

		/// <summary>
		/// Computes the hash as a string.
		/// </summary>
		/// <returns>The hash as string.</returns>
		/// <param name="hashAlgorithm">Hash algorithm.</param>
		/// <param name="input">Input.</param>
		public static string ComputeHashAsString(this HashAlgorithm hashAlgorithm, byte[] input) =>
			string.Concat(hashAlgorithm.ComputeHash(input).Select(x => x.ToString("x2")));

		/// <summary>
		/// Computes the hash as a string.
		/// </summary>
		/// <returns>The hash as string.</returns>
		/// <param name="hashAlgorithm">Hash algorithm.</param>
		/// <param name="input">Input.</param>
		public static string ComputeHashAsString(this HashAlgorithm hashAlgorithm, string input)
		{
			// The input is lowercased before UTF-8 encoding, so "ABC" and "abc" hash the same. A
			// null input throws.
			var inputBytes = Encoding.UTF8.GetBytes(input.ToLowerInvariant());
			// The result is lowercase hex with two characters per byte. With Hash.GetAlgorithm
			// (SHA-256), 32 bytes give 64 characters.
			return ComputeHashAsString(hashAlgorithm, inputBytes);
		}
	}
}
