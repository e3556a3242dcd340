// Stand-in for the Mac-side Broker agent, which is not in this tree: an Agent named "Broker" (so its
// client id is BrokerInfo.Instance.ClientId), started by AgentConsoleRunner from its command line.
// Before it runs it starts mosquitto on 127.0.0.1 at its -port, and stops it when it stops, which it
// does once the main clients that registered stop answering pings. When a registered agent stops
// answering, it forgets it and tells the clients (a ClientStatusMessage, Disconnected).
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xamarin.Messaging.Client;
using Xamarin.Messaging.Messages;

namespace Xamarin.Messaging.Broker
{
	static class Program
	{
		static void Main (string[] args)
		{
			var arguments = new AgentArgumentsParser ().ParseArguments (args);
			var agent = new BrokerAgent (arguments.Version ?? MessagingContext.GetVersion (), arguments.VersionInfo);
			new BrokerRunner (agent, arguments).RunAsync ().Wait ();
		}
	}

	class BrokerRunner : AgentConsoleRunner<BrokerAgent>
	{
		public BrokerRunner (BrokerAgent agent, AgentArguments arguments) : base (agent, arguments)
		{
		}

		protected override Task OnBeforeRunningAsync () => agent.StartMosquittoAsync ();
	}

	public class BrokerAgent : Agent
	{
		readonly ConcurrentDictionary<string, AgentInfo> agents = new ConcurrentDictionary<string, AgentInfo> ();
		readonly ConcurrentDictionary<string, ClientMonitor> mainClients = new ConcurrentDictionary<string, ClientMonitor> ();
		readonly ConcurrentDictionary<string, ClientMonitor> agentMonitors = new ConcurrentDictionary<string, ClientMonitor> ();
		Process mosquitto;

		public BrokerAgent (string version, string versionInfo)
		{
			Version = version;
			VersionInfo = versionInfo ?? version;
			// Once the agent has left it, mosquitto stops too.
			Disconnected += (sender, e) => {
				if (mosquitto != null && !mosquitto.HasExited)
					mosquitto.Kill ();
			};
		}

		public override string Name => "Broker";

		public override string Version { get; }

		public override string VersionInfo { get; }

		public async Task StartMosquittoAsync ()
		{
			var config = Path.Combine (Path.GetTempPath (), $"xma-broker-{Port}.conf");
			File.WriteAllText (config, $"listener {Port} 127.0.0.1\nallow_anonymous true\nlog_dest stderr\n");
			mosquitto = Process.Start (new ProcessStartInfo ("mosquitto", $"-c \"{config}\"") { UseShellExecute = false });
			for (var attempt = 0; attempt < 100; attempt++) {
				try {
					using (var client = new TcpClient ()) {
						await client.ConnectAsync (HostAddress, Port).ConfigureAwait (false);
						return;
					}
				} catch (SocketException) {
					await Task.Delay (100).ConfigureAwait (false);
				}
			}
			throw new InvalidOperationException ($"mosquitto did not start on {HostAddress}:{Port}");
		}

		protected override async Task RegisterCustomHandlersAsync (MessageHandlerManager manager)
		{
			await TryRegisterHandlerAsync (new DefaultHandler<RegisterAgentMessage> (OnAgentAsync)).ConfigureAwait (false);
			await TryRegisterHandlerAsync (new DefaultHandler<RegisterMainClient> (OnMainClientAsync)).ConfigureAwait (false);
			await TryRegisterHandlerAsync (new ActiveAgentsHandler (this)).ConfigureAwait (false);
		}

		Task OnMainClientAsync (RegisterMainClient message) =>
			MonitorAsync (mainClients, message.ClientId, () => mainClients.IsEmpty ? StopAsync () : Task.CompletedTask);

		Task OnAgentAsync (RegisterAgentMessage message)
		{
			var id = message.Agent.ClientId;
			agents[id] = message.Agent;
			return MonitorAsync (agentMonitors, id, () => {
				agents.TryRemove (id, out _);
				return Client.SendAsync (new ClientStatusMessage { ClientId = id, Status = ClientStatus.Disconnected });
			});
		}

		// Pings the client until it stops answering, then forgets it and calls left.
		async Task MonitorAsync (ConcurrentDictionary<string, ClientMonitor> monitors, string clientId, Func<Task> left)
		{
			var monitor = new ClientMonitor (clientId, Client);
			if (!monitors.TryAdd (clientId, monitor))
				return;

			monitor.ClientNotResponsive += async (sender, e) => {
				if (monitors.TryRemove (clientId, out _)) {
					monitor.Dispose ();
					await left ().ConfigureAwait (false);
				}
			};
			await monitor.StartAsync ().ConfigureAwait (false);
		}

		// The registered agents that still answer a ping.
		async Task<AgentInfo[]> GetActiveAgentsAsync ()
		{
			var answers = await Task.WhenAll (agents.Values.Select (async agent => {
				if (agent.ClientId == Client.Id)
					return agent;
				try {
					await Client.PostAsync<PingMessage, AckMessage> (new PingMessage { ClientId = agent.ClientId }, false, 5).ConfigureAwait (false);
					return agent;
				} catch (Exception) {
					agents.TryRemove (agent.ClientId, out _);
					return null;
				}
			})).ConfigureAwait (false);

			return answers.Where (agent => agent != null).ToArray ();
		}

		class ActiveAgentsHandler : RequestHandler<GetActiveAgentsMessage, GetActiveAgentsResult>
		{
			readonly BrokerAgent broker;

			public ActiveAgentsHandler (BrokerAgent broker) => this.broker = broker;

			protected override async Task<GetActiveAgentsResult> ExecuteAsync (GetActiveAgentsMessage message) =>
				new GetActiveAgentsResult { ActiveAgents = await broker.GetActiveAgentsAsync ().ConfigureAwait (false) };
		}
	}
}
