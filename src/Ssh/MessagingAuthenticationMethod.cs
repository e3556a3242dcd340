/*
 * Combines private-key, keyboard-interactive and password authentication behind one SSH.NET
 * AuthenticationMethod. The constructors build only the methods whose inputs are available.
 * Authenticate tries them in that fixed order until one succeeds, and treats missing methods and
 * thrown exceptions as failures.
 */
using System;
using System.IO;
using System.Security;
using Renci.SshNet;
using Renci.SshNet.Common;
using Xamarin.Messaging.Ssh.Properties;

namespace Xamarin.Messaging.Ssh
{
	public class MessagingAuthenticationMethod : AuthenticationMethod
	{
		static readonly ITracer tracer = Tracer.Get<MessagingAuthenticationMethod>();

		PrivateKeyAuthenticationMethod privateKeyBasedAuthentication;
		KeyboardInteractiveAuthenticationMethod interactiveBasedAuthentication;
		PasswordAuthenticationMethod passwordBasedAuthentication;

		public MessagingAuthenticationMethod(string username, Func<SecureString> passwordProvider)
			: this(username, passwordProvider, default(ISshInformationProvider))
		{
		}

		public MessagingAuthenticationMethod(string username, ISshInformationProvider sshInformationProvider)
			: this(username, default(Func<SecureString>), sshInformationProvider)
		{
		}

		public MessagingAuthenticationMethod(string username, Func<SecureString> passwordProvider, ISshInformationProvider sshInformationProvider)
			: base(username)
		{
			InitializePrivateKeyAuthentication(username, sshInformationProvider);
			InitializePasswordAuthentication(username, passwordProvider);
		}

		/// <summary>
		/// Reports itself under the public-key method name, whichever inner method actually
		/// succeeds.
		/// </summary>
		public override string Name => "publickey";

		public bool UseSshKeys => privateKeyBasedAuthentication != null;

		public override AuthenticationResult Authenticate(Session session)
		{
			var result = AuthenticationResult.Success;
			// Order matters: keys first, then keyboard-interactive, then password. The loop always
			// runs, so the initial Success is always replaced; if none succeed, the last method's
			// result is returned.
			foreach (var method in new AuthenticationMethod[] { privateKeyBasedAuthentication, interactiveBasedAuthentication, passwordBasedAuthentication })
			{
				result = TryAuthenticate(session, method);
				if (result == AuthenticationResult.Success)
					break;
			}
			return result;
		}

		void InitializePrivateKeyAuthentication(string username, ISshInformationProvider sshInformationProvider)
		{
			// Without a provider or an existing key file, no key method is created and UseSshKeys
			// stays false.
			if (sshInformationProvider == default(ISshInformationProvider))
				return;

			var privateKeyFile = sshInformationProvider.GetPrivateKeyFile();
			if (string.IsNullOrEmpty(privateKeyFile) || !File.Exists(privateKeyFile))
				return;

			// Blocks on the asynchronous passphrase lookup; a null passphrase loads the key as
			// unencrypted.
			var passPhrase = sshInformationProvider.GetPassPhraseAsync().Result;
			var privateKey = passPhrase == null
							 ? new PrivateKeyFile(privateKeyFile)
							 : new PrivateKeyFile(privateKeyFile, passPhrase.ToUnsecureString());

			privateKeyBasedAuthentication = new PrivateKeyAuthenticationMethod(username, new[] { privateKey });
		}

		void InitializePasswordAuthentication(string username, Func<SecureString> passwordProvider)
		{
			if (passwordProvider == default(Func<SecureString>))
				return;

			// The provider is called once here, and both password-based methods share the
			// resulting plain string.
			var password = passwordProvider().ToUnsecureString();
			interactiveBasedAuthentication = new KeyboardInteractiveAuthenticationMethod(username);
			interactiveBasedAuthentication.AuthenticationPrompt += delegate (object sender, AuthenticationPromptEventArgs e)
			{
				// Every server prompt gets the same password as its answer.
				foreach (var prompt in e.Prompts)
					prompt.Response = password;
			};

			passwordBasedAuthentication = new PasswordAuthenticationMethod(username, password);
		}

		AuthenticationResult TryAuthenticate(Session session, AuthenticationMethod method)
		{
			if (method == default(AuthenticationMethod))
				return AuthenticationResult.Failure;

			try
			{
				return method.Authenticate(session);
			}
			catch(Exception ex)
			{
				// The exception is logged and turned into Failure so that Authenticate can move on
				// to the next method.
				tracer.Warn(ex, Resources.MessagingAuthenticationMethod_Error, method.GetType().Name);
				return AuthenticationResult.Failure;	
			}
		}
	}
}
