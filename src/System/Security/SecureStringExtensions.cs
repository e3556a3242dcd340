using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace System.Security
{
	/// <summary>
	/// Secure string extensions.
	/// </summary>
	public static class SecureStringExtensions
	{
		/// <summary>
		/// Converts a secure string to an unsecure string.
		/// </summary>
		/// <returns>The unsecure string.</returns>
		/// <param name="input">Input.</param>
		public static string ToUnsecureString(this SecureString input)
		{
			var ptr = IntPtr.Zero;

			try
			{
				// Creates a plaintext copy in unmanaged memory.
				ptr = Marshal.SecureStringToGlobalAllocUnicode(input);
				return Marshal.PtrToStringUni(ptr);
			}
			finally
			{
				// Zeroes and frees the unmanaged copy on every path. The returned managed string
				// still holds the plaintext.
				Marshal.ZeroFreeGlobalAllocUnicode(ptr);
			}
		}

		/// <summary>
		/// Converts an unsecure string to a secure string.
		/// </summary>
		/// <returns>The secure string.</returns>
		/// <param name="input">Input.</param>
		public static SecureString ToSecureString(this IEnumerable<char> input)
		{
			// Null gives null, not an empty SecureString.
			if (input == null)
				return null;

			var secure = new SecureString();

			foreach (var c in input)
				secure.AppendChar(c);

			// After this, AppendChar and other changes throw.
			secure.MakeReadOnly();

			return secure;
		}

		/// <summary>
		/// Encrypts the contents of this instance.
		/// </summary>
		/// <returns>The encrypted string.</returns>
		/// <param name="content">Content.</param>
		public static string Encrypt(this SecureString content)
		{
			return content.ToUnsecureString().EncryptString();
		}

		/// <summary>
		/// Decrypts the string.
		/// </summary>
		/// <returns>The decrypted secure string.</returns>
		/// <param name="encryptedData">Encrypted data.</param>
		public static SecureString Decrypt(this string encryptedData)
		{
			try
			{
				// A null or empty input yields null here, because DecryptString returns null and
				// ToSecureString(null) returns null. Only an exception yields an empty
				// SecureString.
				return encryptedData.DecryptString().ToSecureString();
			}
			catch
			{
				return new SecureString();
			}
		}
	}
}
