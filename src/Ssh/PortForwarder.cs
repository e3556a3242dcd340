/*
 * Sets up and tears down SSH port forwards between loopback addresses, in either direction, over
 * the client held by a messaging connection. Started forwards are tracked in two dictionaries
 * keyed by bound port, one per direction, so a repeated start does nothing and a stop can find the
 * port to detach. Port numbers come from a process-wide random picker that does not hand the same
 * number out twice. After Dispose, every start or stop throws ObjectDisposedException.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;


using Renci.SshNet;

namespace Xamarin.Messaging.Ssh
{
	public class PortForwarder : IPortForwarder, IDisposable
	{
		static readonly ITracer tracer = Tracer.Get<PortForwarder> ();
		static readonly Random random = new Random ();
		/// <summary>
		/// Shared by every instance, with numbers added and never removed here; the bag also serves
		/// as the lock that guards the shared Random.
		/// </summary>
		static readonly ConcurrentBag<int> usedPorts = new ConcurrentBag<int> ();
		readonly SshMessagingConnection connection;
		readonly ConcurrentDictionary<int, ForwardedPort> localPorts;
		readonly ConcurrentDictionary<int, ForwardedPort> remotePorts;

		bool disposed;

		public PortForwarder (SshMessagingConnection connection)
		{
			this.connection = connection;

			localPorts = new ConcurrentDictionary<int, ForwardedPort> ();
			remotePorts = new ConcurrentDictionary<int, ForwardedPort> ();
		}

		public static int GetAvailablePort() {
			return GetAvailablePort (new ConnectionSettings ());
		}

		public static int GetAvailablePort(ConnectionSettings settings) {
			// A fixed TcpPort is returned as is and is not recorded in usedPorts.
			if (settings.TcpPort > 0) {
				return settings.TcpPort;
			}

			lock (usedPorts) {
				// The upper bound is exclusive: with a range of 5000 to 5003 the result is 5000,
				// 5001 or 5002, and a number already taken causes another draw that re-enters the
				// same lock.
				var port = random.Next (settings.MinPortRange, settings.MaxPortRange);
				if (usedPorts.Contains (port)) {
					return GetAvailablePort (settings);
				} else {
					usedPorts.Add (port);
				}

				return port;
			}
		}

		public int StartForwardedPort (ForwardedPortType type = ForwardedPortType.Local)
		{
			var port = GetAvailablePort ();
			StartForwardedPort (port, type);
			return port;
		}

		public void StartForwardedPort (int port, ForwardedPortType type = ForwardedPortType.Local)
		{
			StartForwardedPort (port, port, type);
		}

		public void StartForwardedPort (int boundPort, int port, ForwardedPortType type = ForwardedPortType.Local)
		{
			CheckDisposed ();

			try {
				ForwardedPort pf = null;
				if (type == ForwardedPortType.Local) {
					localPorts.TryGetValue (boundPort, out pf);
				} else {
					remotePorts.TryGetValue (boundPort, out pf);
				}

				if (pf != null) {
					if (pf.IsStarted) {
						// The port is already forwarded, nothing to do
						return;
					} else {
						// Stop forwaring and remove the invalid reference
						StopForwardedPort (boundPort, port, type);
					}
				}

				if (type == ForwardedPortType.Local) {
					pf = new ForwardedPortLocal ("127.0.0.1", (uint)boundPort, "127.0.0.1", (uint)port);
					localPorts.TryAdd (boundPort, pf);
				} else {
					pf = new ForwardedPortRemote ("127.0.0.1", (uint)boundPort, "127.0.0.1", (uint)port);
					remotePorts.TryAdd (boundPort, pf);
				}

				connection?.SshClient?.AddForwardedPort (pf);
				pf.Start ();
			} catch (Exception e) {
				// On failure the half-made entry is removed so that a later start can retry, and
				// the error is then rethrown to the caller.
				tracer.Warn (e, Properties.Resources.PortForwarder_Start_Error, boundPort, port);
				StopForwardedPort (boundPort, port, type);
				throw;
			}
		}

		public void StopForwardedPort (int port, ForwardedPortType type = ForwardedPortType.Local)
		{
			StopForwardedPort (port, port, type);
		}

		public void StopForwardedPort (int boundPort, int port, ForwardedPortType type = ForwardedPortType.Local)
		{
			CheckDisposed ();

			try {
				ForwardedPort pf = null;
				if (type == ForwardedPortType.Local) {
					localPorts.TryRemove (boundPort, out pf);	
				} else {
					remotePorts.TryRemove (boundPort, out pf);
				}

				// A port that was never started, or was already stopped, is ignored, so stopping
				// twice does nothing the second time.
				if (pf == null) {
					return;
				}

				connection?.SshClient?.RemoveForwardedPort (pf);
			} catch (Exception e) {
				tracer.Warn (e, Properties.Resources.PortForwarder_Stop_Error, boundPort, port);
			}
		}

		public void Dispose ()
		{
			Dispose (true);
			GC.SuppressFinalize (this);
		}

		protected virtual void Dispose (bool disposing)
		{
			if (disposed) {
				return;
			}

			// A finalizer-path call returns without marking the object disposed.
			if (!disposing) {
				return;
			}

			// Runs before disposed is set, because StopForwardedPort would otherwise throw; the
			// concurrent dictionaries allow removal while they are being enumerated.
			foreach (var pf in localPorts.Select (p => p.Value).OfType<ForwardedPortLocal> ()) {
				StopForwardedPort ((int)pf.BoundPort, (int)pf.Port, ForwardedPortType.Local);
			}

			foreach (var pf in remotePorts.Select (p => p.Value).OfType<ForwardedPortRemote> ()) {
				StopForwardedPort ((int)pf.BoundPort, (int)pf.Port, ForwardedPortType.Remote);
			}

			localPorts.Clear ();
			remotePorts.Clear ();

			disposed = true;
		}

		void CheckDisposed ()
		{
			if (disposed) {
				throw new ObjectDisposedException ("PortForwarder");
			}
		}
	}
}
