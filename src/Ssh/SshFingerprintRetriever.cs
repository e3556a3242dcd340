/*
 * Reads an SSH server's host key fingerprint by starting a connection and capturing the key during
 * the handshake. It tries the host name first, then the address text, and returns the key as
 * hyphen-separated hex pairs.
 */
using System;
using System.Net;
using System.Threading.Tasks;

using Xamarin.Messaging.Ssh.Properties;
using Renci.SshNet;

namespace Xamarin.Messaging.Ssh
{
	public class SshFingerprintRetriever
	{
		public async Task<string> RetrieveFingerprintAsync(string host, IPAddress address, int port = 0)
		{
			string result = null;

			try {
				// Any failure on the name is swallowed so the address attempt runs; a failure on
				// the address reaches the caller.
				result = await RetrieveFingerprintAsync(host, port).ConfigureAwait(false);
			} catch {}

			if (string.IsNullOrEmpty (result)) {
				result = await RetrieveFingerprintAsync (address.ToString(), port).ConfigureAwait (false);
			}

			return result;
		}

		Task<string> RetrieveFingerprintAsync(string host, int port = 0)
		{
			var tcs = new TaskCompletionSource<string>();
			// Port 0 selects the constructor that uses the library's default port.
			var client = port == 0 ? new SshClient (host, "a", "b") : new SshClient(host, port, "a", "b");
			client.HostKeyReceived += (s, e) =>
			{
				if (e.FingerPrint != null) {
					tcs.SetResult(BitConverter.ToString(e.FingerPrint));
					
				} else {
					tcs.SetException(new OperationCanceledException (Strings.SshFingerprintRetriever.Failed));
				}
			};

			Task.Run(() =>
			{
				try {
					client.Connect();
				} catch (Exception e) {
					// Connect can fail after the key event has already completed the task, and
					// completing it a second time would throw.
					if (!tcs.Task.IsCompleted)
						tcs.SetException(new OperationCanceledException(Strings.SshFingerprintRetriever.Failed, e));
				} finally {
					client.Dispose();
				}
			});

			return tcs.Task;
		}
	}
}
