namespace Xamarin.Messaging.Ssh
{
	using System;
	using System.Threading;
	using Xamarin.Messaging.Client;

	/// <summary>
	/// Exposes a cancellation token that is cancelled when the messaging service disconnects or the
	/// monitored agent stops, and replaced with a fresh token when it connects or the agent runs
	/// again.
	/// </summary>
	public class AgentMonitor : IDisposable
	{
		readonly AgentInfo agentInfo;
		readonly IMessagingService messagingService;

		CancellationTokenSource? cancellationSource;
		bool disposed;
		readonly object lockObject = new object();

		/// <summary>
		/// Begin the agent reconnection monitor.
		/// </summary>
		/// <param name="agentInfo"><see cref="AgentInfo"/> of the agent instance to monitor.</param>
		/// <param name="messagingService"><see cref="IMessagingService"/> to receive updates of the connection state to cancel the monitoring process and release resources.</param>
		public AgentMonitor (AgentInfo agentInfo, IMessagingService messagingService)
		{
			cancellationSource = new CancellationTokenSource();
			this.agentInfo = agentInfo;
			this.messagingService = messagingService;
			this.messagingService.Connected += OnConnected;
			this.messagingService.Disconnected += OnDisconnected;
			this.messagingService.AgentStatusChanged += OnAgentStatusChanged;
		}

		public CancellationToken CancellationToken {
			get {
				if (disposed)
					throw new ObjectDisposedException(nameof(AgentMonitor));

				lock (lockObject)
					return cancellationSource!.Token;
			}
		}

		public void Cancel ()
		{
			if (disposed)
				throw new ObjectDisposedException (nameof (AgentMonitor));

			lock (lockObject)
				cancellationSource!.Cancel ();
		}

		public void Dispose ()
		{
			Dispose (true);
			GC.SuppressFinalize (this);
		}

		/// <summary>
		/// Helper instance for disposal.
		/// </summary>
		/// <param name="disposing">True if should clean up/dispose managed resources, False for unmanaged resources only.</param>
		protected virtual void Dispose (bool disposing)
		{
			if (disposed) {
				return;
			}

			// Cancel must run before disposed is set, because Cancel throws once disposed is true.
			if (disposing) {
				Cancel();
				messagingService.Connected -= OnConnected;
				messagingService.Disconnected -= OnDisconnected;
				messagingService.AgentStatusChanged -= OnAgentStatusChanged;
				disposed = true;
			}
		}

		void OnConnected(object? sender, EventArgs e) => Reset();

		void OnDisconnected(object? sender, ClientDisconnectedReason e) => Cancel();

		void OnAgentStatusChanged(object? sender, AgentStatusData e)
		{
			// Status events for other agents are ignored; only the agent with this ClientId
			// cancels or resets the token.
			if (e.Agent.ClientId != agentInfo.ClientId)
				return;

			if (e.Status == AgentStatus.Running) {
				Reset ();
			} else if(e.Status == AgentStatus.Disconnected || e.Status == AgentStatus.Failed) {
				Cancel ();
			}
		}

		/// <summary>
		/// Checked again under the lock so two concurrent reconnect events create only one new
		/// source. Tokens already handed out stay cancelled; callers must read CancellationToken
		/// again to get the new one.
		/// </summary>
		void Reset()
		{
			if (cancellationSource!.Token.IsCancellationRequested) {
				lock (lockObject) {
					if (cancellationSource.Token.IsCancellationRequested) {
						cancellationSource = new CancellationTokenSource ();
					}
				}
			}
		}
	}
}
