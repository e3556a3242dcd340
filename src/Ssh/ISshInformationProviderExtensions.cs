using System;
using System.IO;
using System.Security;

namespace Xamarin.Messaging.Ssh
{
	/// <summary>
	/// I ssh information provider extensions required to simplify ssh interop.
	/// </summary>
	public static class ISshInformationProviderExtensions
	{
		/// <summary>
		/// Determines if is supported private key.
		/// </summary>
		/// <returns>true if supported; otherwise false.</returns>
		/// <param name="sshInformationProvider">Ssh information provider.</param>
		public static bool HasOpenSshKeys (this ISshInformationProvider sshInformationProvider)
		{
			// Checked first so the key file is never opened when no keys exist.
			if (!sshInformationProvider.HasKeys ())
				return false;

			var privateKey = sshInformationProvider.GetPrivateKeyFile ();

			using (var streamReader = new StreamReader (privateKey)) {
				string line = streamReader.ReadLine ();

				// Only the first line is examined; an empty file yields null, reported as false.
				return line != null && line.Contains ("BEGIN OPENSSH PRIVATE KEY");
			}
		}
	}
}
