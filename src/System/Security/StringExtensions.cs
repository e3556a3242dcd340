using System.Security.Cryptography;
using System.Text;

namespace System.Security
{
	/// <summary>
	/// String extensions.
	/// </summary>
	public static class StringExtensions
	{
		/// <summary>
		/// Protect and Unprotect must use the same entropy bytes. Changing them makes every stored
		/// value fail to decrypt.
		/// </summary>
		static readonly byte[] entropy = Encoding.Unicode.GetBytes("Xamarin Pass Phrase Entropy");

		/// <summary>
		/// Encrypts the string.
		/// </summary>
		/// <returns>The string.</returns>
		/// <param name="content">Content.</param>
		public static string EncryptString(this string content)
		{
			// CurrentUser scope means only the same user account can unprotect the data.
			var data = ProtectedData.Protect(
				Encoding.Unicode.GetBytes(content),
				entropy,
				DataProtectionScope.CurrentUser
			);

			return Convert.ToBase64String(data);
		}

		/// <summary>
		/// Decrypts the string.
		/// </summary>
		/// <returns>The string.</returns>
		/// <param name="encryptedData">Encrypted data.</param>
		public static string DecryptString(this string encryptedData)
		{
			// Null or empty input gives null, while a failed decrypt gives string.Empty, so
			// callers can tell the two apart.
			if (string.IsNullOrEmpty(encryptedData))
				return null;

			try
			{
				var data = ProtectedData.Unprotect(
						Convert.FromBase64String(encryptedData),
						entropy,
						DataProtectionScope.CurrentUser
				);

				return Encoding.Unicode.GetString(data);
			}
			catch
			{
				return string.Empty;
			}
		}
	}
}
