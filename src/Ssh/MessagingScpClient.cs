/*
 * Pools SCP clients so that downloads and uploads of streams, files and directories can run at the
 * same time, up to a set limit of clients. Each public transfer checks disposal and hands a
 * delegate to ExecuteAsync. ExecuteAsync takes a client from the pool, connects it if needed, runs
 * the transfer and then returns the client to the available queue. A client that throws is removed
 * and disposed, and the transfer is tried once more on another client. Changes to both collections
 * go through asyncLock, and progress from every pooled client is raised again as this object's
 * Downloading and Uploading.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading.Tasks;
using System.Timers;
using Renci.SshNet;
using Renci.SshNet.Common;
using Xamarin.Messaging.Ssh.Properties;

namespace Xamarin.Messaging.Ssh
{
	public class MessagingScpClient : IMessagingScpClient
	{
		static readonly ITracer tracer = Tracer.Get<MessagingScpClient> ();

		readonly ConnectionInfo connectionInfo;
		/// <summary>
		/// Caps how many clients may be busy at once; it is read only once, in the constructor.
		/// </summary>
		readonly int maxClientsAllowed;
		bool disposed;

		/// <summary>
		/// Idle clients that have already been created; GetAvailableClientAsync takes from here
		/// before it creates a new client.
		/// </summary>
		readonly ConcurrentQueue<IdentifiableScpClient> availableClients = new ConcurrentQueue<IdentifiableScpClient>();
		/// <summary>
		/// Clients in use, keyed by Id; its count is what is checked against maxClientsAllowed.
		/// </summary>
		readonly ConcurrentDictionary<string, IdentifiableScpClient> busyClients = new ConcurrentDictionary<string, IdentifiableScpClient>();
		readonly AsyncLock asyncLock = new AsyncLock();

		public MessagingScpClient (ConnectionInfo connectionInfo)
		{
			this.connectionInfo = connectionInfo;
			maxClientsAllowed = GetMaxClientsAllowed ();
		}

		public event EventHandler<DownloadProgressStatus> Downloading;
		public event EventHandler<UploadProgressStatus> Uploading;

		public async Task DownloadAsync (string filename, Stream destination)
		{
			CheckDisposed ();
			// The position is taken once, before the first try, so both tries start at the same
			// point: a stream at 100 is set back to 100.
			var position = destination.Position;

			await ExecuteAsync (client => {
				tracer.Verbose (Resources.MessagingScpClient_Downloading, filename);
				// A retry writes again over what a failed try wrote.
				destination.Position = position;
				client.Download (filename, destination);
			}).ConfigureAwait (false);
		}

		public async Task DownloadAsync (string filename, FileInfo fileInfo)
		{
			CheckDisposed ();

			await ExecuteAsync (client => {
				tracer.Verbose (Resources.MessagingScpClient_Downloading, filename);
				client.Download (filename, fileInfo);
			}).ConfigureAwait (false);
		}

		public async Task DownloadAsync (string directoryName, DirectoryInfo directoryInfo)
		{
			CheckDisposed ();

			await ExecuteAsync (client => {
				tracer.Verbose (Resources.MessagingScpClient_Downloading, directoryName);
				client.Download (directoryName, directoryInfo);
			}).ConfigureAwait (false);
		}

		public async Task UploadAsync (Stream source, string path)
		{
			CheckDisposed ();
			var position = source.Position;

			await ExecuteAsync (client => {
				tracer.Verbose (Resources.MessagingScpClient_Uploading, path);
				// A retry reads again what a failed try read.
				source.Position = position;
				client.Upload (source, path);
			}).ConfigureAwait (false);
		}

		public async Task UploadAsync (FileInfo fileInfo, string path)
		{
			CheckDisposed ();

			await ExecuteAsync (client => {
				tracer.Verbose (Resources.MessagingScpClient_Uploading, path);
				client.Upload (fileInfo, path);
			}).ConfigureAwait (false);
		}

		public async Task UploadAsync (DirectoryInfo directoryInfo, string path)
		{
			CheckDisposed ();

			await ExecuteAsync (client => {
				tracer.Verbose (Resources.MessagingScpClient_Uploading, path);
				client.Upload (directoryInfo, path);
			}).ConfigureAwait (false);
		}

		public void Dispose ()
		{
			Dispose (true);
			GC.SuppressFinalize (this);
		}

		/// <summary>
		/// The flag is set only when disposing is true; clients in both collections are disposed.
		/// </summary>
		protected virtual void Dispose (bool disposing)
		{
			if (disposed)
				return;

			if (disposing) {
				foreach (var client in availableClients)
					client?.Dispose ();

				foreach (var client in busyClients.Values)
					client?.Dispose ();

				disposed = true;
			}
		}

		void CheckDisposed ()
		{
			if (disposed)
				throw new ObjectDisposedException (nameof (MessagingScpClient));
		}

		/// <summary>
		/// The first call passes retry as true and the retry passes false, so an action runs at
		/// most twice.
		/// </summary>
		async Task ExecuteAsync (Action<ScpClient> action, bool retry = true)
		{
			IdentifiableScpClient client = null;
			try {
				client = await GetAvailableClientAsync ().ConfigureAwait (false);

				tracer.Verbose (Resources.MessagingScpClient_UsingClient, client.Id);
				tracer.Verbose (Resources.MessagingScpClient_ClientsSummary, availableClients.Count, busyClients.Count);
				if (!client.IsConnected) {
					tracer.Verbose (Resources.MessagingScpClient_ConnectingClient, client.Id);
					client.Connect ();
				}

				action (client);

				// This is reached only if the action returned, so only a working client goes back
				// to the queue.
				await ExecuteThreadSafeAsync (() => {
					busyClients.TryRemove (client.Id, out IdentifiableScpClient _);
					availableClients.Enqueue (client);
				}).ConfigureAwait (false);

			} catch (Exception ex) {
				// The failed client leaves busyClients, which frees its slot for the retry or for
				// a waiting caller.
				if (client != null) {
					await ExecuteThreadSafeAsync (() => {
						busyClients.TryRemove (client.Id, out IdentifiableScpClient _);
						client?.Dispose ();
					}).ConfigureAwait (false);
				}

				if (retry) {
					// NOTE: attempt to run the operation one more time (the SSH tunnel might have been
					//       closed prematurely, the user could have been disconnected, etc...)
					tracer.Verbose (ex, Resources.MessagingScpClient_Warning);
					await ExecuteAsync (action, retry: false).ConfigureAwait (false);
				} else {
					tracer.Error (ex, Resources.MessagingScpClient_Error, ex.Message);
					throw;
				}
			}
		}

		int GetMaxClientsAllowed ()
		{
			// A user-scope variable that is missing or not an integer gives 5; a value of "3"
			// gives 3.
			if (!int.TryParse (Environment.GetEnvironmentVariable ("XMA_SCP_MAX_CONCURRENT", EnvironmentVariableTarget.User), out int result))
				result = 5;
			return result;
		}

		/// <summary>
		/// A queued client is reused first, then a new one is created if busy clients are under the
		/// limit; otherwise the call waits.
		/// </summary>
		async Task<IdentifiableScpClient> GetAvailableClientAsync ()
		{
			IdentifiableScpClient client = null;
			await ExecuteThreadSafeAsync (() => {
				if (availableClients.TryDequeue (out client)) {
					busyClients.TryAdd (client.Id, client);
				} else if (busyClients.Count < maxClientsAllowed) {
					client = CreateClient ();
					busyClients.TryAdd (client.Id, client);
				}
			}).ConfigureAwait (false);

			if (client == null) {
				// Starts at zero with a maximum of one, and is released once, when the timer
				// handler claims a client.
				var signal = new System.Threading.SemaphoreSlim (0, 1);
				// With AutoReset off, the handler restarts the timer itself after each miss, so
				// checks happen one second apart and never overlap.
				var timer = new Timer { Interval = 1000, AutoReset = false };
				timer.Elapsed += async (sender, e) => {
					await ExecuteThreadSafeAsync (() => {
						// A client that failed is disposed, not queued again: its place can be taken.
						if (availableClients.TryDequeue (out client) || busyClients.Count < maxClientsAllowed) {
							client = client ?? CreateClient ();
							busyClients.TryAdd (client.Id, client);
							timer.Stop ();
							signal.Release ();
						} else {
							timer.Start ();
						}
					}).ConfigureAwait (false);
				};
				timer.Start ();

				tracer.Verbose (Resources.MessagingScpClient_Waiting);
				await signal.WaitAsync ().ConfigureAwait (false);
				timer.Dispose ();
			}

			return client;
		}

		IdentifiableScpClient CreateClient ()
		{
			// Each client gets the shared SSH keep-alive interval from MessagingContext.
			var result = new IdentifiableScpClient (connectionInfo) {
				KeepAliveInterval = MessagingContext.SSHKeepAliveInterval,
			};

			// The pool is passed as the sender, so subscribers see one source whichever client did
			// the work.
			result.Downloading += (sender, args) => {
				Downloading?.Invoke (this, new DownloadProgressStatus (args));
			};
			result.Uploading += (sender, args) => {
				Uploading?.Invoke (this, new UploadProgressStatus (args));
			};

			return result;
		}

		async Task ExecuteThreadSafeAsync(Action action)
		{
			// Actions run one at a time under the async lock, so the checks and moves between the
			// queue and the dictionary happen as one step.
			using (await asyncLock.LockAsync ().ConfigureAwait (false))
				action ();
		}
	}
}
