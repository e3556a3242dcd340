using System.IO;
using System.Security.Cryptography;

namespace Xamarin.Messaging
{
	/// <summary>
	/// Hashing helpers.
	/// </summary>
	public class Hash
	{
		/// <summary>
		/// Gets the algorithm.
		/// </summary>
		/// <returns>The algorithm.</returns>
		public static HashAlgorithm GetAlgorithm() =>
			SHA256.Create();
	}
}
