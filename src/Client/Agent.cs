using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Mqtt;
using System.Net.Mqtt.Sdk;
using System.Net.Mqtt.Sdk.Bindings;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using Xamarin.Messaging.Client.Properties;
using Xamarin.Messaging.Client.Serialization;

namespace Xamarin.Messaging.Client
{
	/// <summary>
	/// Represents a messaging client agent an app/tool can implement to communicate with
	/// a broker to subscribe to and publish requests over exposed services.
	/// </summary>
	public abstract class Agent
	{
		/// <summary>
		/// Created in StartAsync after connecting; null before start and after StopAsync, when
		/// RegisteredHandlers and TryRegisterHandlerAsync cannot be used.
		/// </summary>
		private MessageHandlerManager? messageHandlerManager;
		/// <summary>
		/// Lets only one StopAsync tear down at a time.
		/// </summary>
		private readonly AsyncLock asyncStopLockObject = new AsyncLock();
		/// <summary>
		/// Created by the first MonitorCompletionAsync call; cleared by StopAsync.
		/// </summary>
		private ClientMonitor? clientMonitor;
		protected readonly IMessagingSerializer serializer = SerializationManager.Default;
		protected readonly ITracer tracer;
		protected readonly ITopicGenerator topicGenerator;
		protected TaskRunner? agentTaskRunner;
		protected IMessagingConnection? connection;

		/// <summary>
		/// Occurs when the agent is disconnected from the broker.
		/// </summary>
		public event EventHandler<ClientDisconnectedEventArgs> Disconnected = (sender, e) => { };

		/// <summary>
		/// Initializes a new instance of the <see cref="Agent"/> class.
		/// </summary>
		public Agent()
			: this(new TopicGenerator())
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="Agent"/> class
		/// using the specified <see cref="ITopicGenerator"/>.
		/// </summary>
		/// <param name="topicGenerator">The topic generator to be used by the agent.</param>
		public Agent(ITopicGenerator topicGenerator)
		{
			this.topicGenerator = topicGenerator;

			tracer = Tracer.Get(GetType());
			agentTaskRunner = TaskRunner.Get();
			// Loopback by default, so the broker is looked for on this machine unless HostAddress
			// is changed before StartAsync.
			HostAddress = IPAddress.Loopback.ToString();
			// Default MQTT port; read only when StartAsync connects.
			Port = 1883;
			Tracing = new TracingConfigurator();

			// Virtual call from the constructor: an override runs before the derived constructor
			// body, so it must not rely on fields set there.
			ConfigureTracing(Tracing);
		}

		/// <summary>
		/// Gets or sets a value indicating whether this instance is running.
		/// </summary>
		public bool IsRunning { get; set; }

		/// <summary>
		/// Gets whether the client is connected.
		/// </summary>
		public bool IsConnected => connection?.IsConnected ?? false;

		/// <summary>
		/// Gets the underlying messaging client.
		/// </summary>
		public IMessagingClient? Client { get; private set; }

		/// <summary>
		/// Gets the service name implemented by the agent.
		/// </summary>
		public abstract string Name { get; }

		/// <summary>
		/// Gets the version of the agent (following semver).
		/// </summary>
		public abstract string Version { get; }

		/// <summary>
		/// Gets agent's version info (usually, a commit sha1).
		/// </summary>
		public abstract string VersionInfo { get; }

		/// <summary>
		/// Gets the IP or hostname of the broker.
		/// </summary>
		public string HostAddress { get; set; }

		/// <summary>
		/// Gets the port to be used to connect to.
		/// </summary>
		public int Port { get; set; }

		/// <summary>
		/// Gets the registered handlers enumeration.
		/// </summary>
		public IEnumerable<IRequestHandler> RegisteredHandlers
		{
			get
			{
				// Enumerate only while started; the manager is null otherwise and the first step
				// throws.
				foreach (IRequestHandler registeredHandler in messageHandlerManager!.RequestHandlers)
				{
					yield return registeredHandler;
				}
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether this instance is running on Developer Mode.
		/// </summary>
		public bool DeveloperMode { get; internal set; }

		/// <summary>
		/// Gets the tracing configurator.
		/// </summary>
		/// <value>The instance of the <see cref="TracingConfigurator"/> being used by the agent.</value>
		public TracingConfigurator Tracing { get; }

		/// <summary>
		/// Starts this instance asynchronously.
		/// </summary>
		/// <returns>A task that represents the asynchronous operation.</returns>
		public async Task StartAsync()
		{
			// Initialization errors are collected instead of thrown, so handlers are still
			// registered and the agent announced; they are handled at the end.
			var initializationErrors = new List<ExceptionDispatchInfo>();

			// A second call while running does nothing.
			if (IsRunning)
			{
				return;
			}

            AgentInfo agentInfo = new AgentInfo(Name, Version);

            tracer.Info(Resources.Agent_Starting, agentInfo.Name, agentInfo.Version, Process.GetCurrentProcess().Id);

			// Set before ConnectAsync, which hands this generator to the connection.
			topicGenerator.AddReplacement("{agent}", Name);
			topicGenerator.AddReplacement("{client}", agentInfo.ClientId);

			// A failed connection throws out of StartAsync with IsRunning still false.
			await ConnectAsync(agentInfo, topicGenerator).ConfigureAwait(false);	// Connect to the broker

			try // Initialize
			{
				tracer.Info(Resources.Agent_Initializing);
				// Main-thread initialization runs first; an exception there also skips
				// InitializeAsync.
				await InitializeOnMainThreadAsync().ConfigureAwait(false);
				await InitializeAsync().ConfigureAwait(false);
			}
			catch (Exception initializationException)
			{
				initializationErrors.Add(ExceptionDispatchInfo.Capture(initializationException));
			}

			tracer.Info(Resources.Agent_RegisteringHandlers);
			// Needs the Client set by ConnectAsync.
			messageHandlerManager = new MessageHandlerManager(Client);
			// A handler that fails to register is only traced; startup goes on.
			await TryRegisterHandlerAsync(new PingHandler()).ConfigureAwait(false);
			await TryRegisterHandlerAsync(new TestHandler()).ConfigureAwait(false);
			await TryRegisterHandlerAsync(new AgentVersionHandler(this)).ConfigureAwait(false);
			await TryRegisterHandlerAsync(new StopAgentHandler(this)).ConfigureAwait(false);
			await TryRegisterHandlerAsync(new DefaultHandler<ShutdownMessage>(OnShutdown)).ConfigureAwait(false);
			await TryRegisterHandlerAsync(new DefaultHandler<ListLogFilesMessage>(async _ => await SendLogFileMessagesAsync().ConfigureAwait(false))).ConfigureAwait(false);
			await RegisterCustomHandlersAsync(messageHandlerManager).ConfigureAwait(false);

			await SendLogFileMessagesAsync().ConfigureAwait(false); // Send log files
			// Sent after every handler is registered, so the agent is announced only once it can
			// answer.
			await Client!.SendAsync(new RegisterAgentMessage { Agent = agentInfo }).ConfigureAwait(false);

			// Running, so that StopAsync releases all of the above even if initialization failed.
			IsRunning = true;

			// The default handler rethrows the first error with its original stack, so StartAsync
			// fails with the agent left running and StopAsync able to clean up.
			await HandleInitializationErrorsAsync(initializationErrors).ConfigureAwait(false);
		}

		/// <summary>
		/// The agent's own OnDisconnected runs before the event subscribers.
		/// </summary>
		private void OnConnectionDisconnected(object sender, ClientDisconnectedEventArgs e)
		{
			OnDisconnected();
			Disconnected(this, e);
		}

		/// <summary>
		/// Monitors the completion asynchronous.
		/// </summary>
		/// <param name="clientId">The client identifier.</param>
		/// <param name="completionAction">The completion action.</param>
		/// <returns>A task that represents the asynchronous operation.</returns>
		public virtual async Task MonitorCompletionAsync(string clientId, Action completionAction)
		{
			// Only the first call starts a monitor; later calls, even with another clientId or
			// action, do nothing until StopAsync clears it.
			if (clientMonitor == null)
			{
				clientMonitor = new ClientMonitor(clientId, Client!);
				clientMonitor.ClientNotResponsive += (sender, e) => completionAction();
				await clientMonitor.StartAsync().ConfigureAwait(false);
			}
		}

		/// <summary>
		/// Stops this instance asynchronously.
		/// </summary>
		/// <returns></returns>
		public async Task StopAsync()
		{
			// Unlocked check for the common case, repeated under the lock since another StopAsync
			// may have finished while this one waited.
			if (!IsRunning)
			{
				return;
			}

			using (await asyncStopLockObject.LockAsync())
			{
				if (!IsRunning)
				{
					return;
				}

				tracer.Info(Resources.Agent_Stopping, Name);

				// Overrides run while handlers and the connection are still in place.
				await OnStoppingAsync().ConfigureAwait(false);

				messageHandlerManager?.Dispose(); // Dispose handlers first
				messageHandlerManager = null;

				agentTaskRunner?.Dispose();
				agentTaskRunner = null;

				if (connection != null)
				{
					// Unsubscribed only after disconnecting, so a Disconnected raised by this call
					// still reaches OnConnectionDisconnected.
					await connection.DisconnectAsync().ConfigureAwait(false);

					connection.Disconnected -= OnConnectionDisconnected;
					connection = null;
				}

				clientMonitor?.Dispose();
				clientMonitor = null;

				IsRunning = false;
			}
		}

		/// <summary>
		/// Sends the log file messages asynchronous.
		/// </summary>
		/// <returns></returns>
		protected async Task SendLogFileMessagesAsync()
		{
			// Nothing is sent while disconnected.
			if (IsConnected)
			{
                // The tracing log name gets a ".log" extension, e.g. "agent" becomes "agent.log".
                LogFileMessage tracingLogFilenameMessage = new LogFileMessage
                {
                    LogFile = $"{Tracing.GetLogFileNameWithoutExtension()}.log"
                };
                await Client!.SendAsync(tracingLogFilenameMessage).ConfigureAwait(false);

				await SendCustomLogFileMessagesAsync().ConfigureAwait(false);
			}
		}

		/// <summary>
		/// Configures the tracing.
		/// </summary>
		/// <param name="configurator">The configurator.</param>
		protected virtual void ConfigureTracing(TracingConfigurator configurator)
		{
			// Called from the constructor; overrides can call base to keep these sources and add
			// their own.
			configurator.AddTraceSource("System.Net.Mqtt", SourceLevels.Information);
			configurator.AddTraceSource("Xamarin.Messaging", SourceLevels.Information);
			configurator.AddTraceListener(new TracingConfigurator.TraceTraceListener());
		}

		/// <summary>
		/// Initializes the on main thread asynchronous.
		/// </summary>
		/// <returns>The completed task.</returns>
		protected virtual Task InitializeOnMainThreadAsync() => Task.FromResult(true);

		/// <summary>
		/// Initializes this instance asynchronous.
		/// </summary>
		/// <returns>The completed task.</returns>
		protected virtual Task InitializeAsync() => Task.FromResult(true);

		/// <summary>
		/// Registers the custom handler asynchronous.
		/// </summary>
		/// <param name="manager">Manager.</param>
		/// <returns>The completed task.</returns>
		protected virtual Task RegisterCustomHandlersAsync(MessageHandlerManager manager) =>
			Task.FromResult(true);

		/// <summary>
		/// Tries the register handler asynchronous.
		/// </summary>
		/// <param name="handler">Handler.</param>
		/// <returns></returns>
		protected async Task TryRegisterHandlerAsync(IRequestHandler handler)
		{
			if (!await messageHandlerManager!.RegisterHandlerAsync(handler).ConfigureAwait(false))
			{
				// Topic is null when the message type has no TopicAttribute.
				var attrib = handler.MessageType.GetCustomAttributes(typeof(TopicAttribute), false).FirstOrDefault() as TopicAttribute;
				var topic = attrib?.PublishTopic;
				tracer.Error(Resources.Agent_RegisterHandler_Error, handler.MessageType.Name, topic);
			}
		}

		/// <summary>
		/// Sends the custom log file messages asynchronous.
		/// </summary>
		/// <returns></returns>
		protected virtual Task SendCustomLogFileMessagesAsync() => Task.CompletedTask;

		/// <summary>
		/// Handles the initialization error asynchronous.
		/// </summary>
		/// <param name="initializationError">Initialization error.</param>
		/// <returns></returns>
		protected virtual Task HandleInitializationErrorAsync(ExceptionDispatchInfo initializationError)
		{
			// Rethrows with the original stack trace; the return is never reached.
			initializationError.Throw();
			return Task.FromResult(false);
		}

		/// <summary>
		/// Called when the agent is stopping.
		/// </summary>
		/// <returns></returns>
		protected virtual Task OnStoppingAsync() => Task.CompletedTask;

		/// <summary>
		/// Raised when the client gets disconnected.
		/// </summary>
		protected virtual void OnDisconnected()
		{
		}

		/// <summary>
		/// Connects to the broker asynchronously using the specified <see cref="AgentInfo"/>
		/// and <see cref="ITopicGenerator"/> as main parameters.
		/// </summary>
		/// <param name="agentInfo">The specific configuration using in the agent message exchange.</param>
		/// <param name="topicGenerator">The topic generator to use for agent communication.</param>
		/// <returns>A <see cref="Task"/> responsible for the connection flow.</returns>
		private async Task ConnectAsync(AgentInfo agentInfo, ITopicGenerator topicGenerator)
		{
			tracer.Info(Resources.Agent_Connecting);

			var configuration = new MqttConfiguration().AsMessagingDefault();
			// Port is read here, so a change made after StartAsync takes effect only on the next
			// start.
			configuration.Port = Port;

			IMqttClient client = await MqttClient
				.CreateAsync(HostAddress, configuration, null)
				.ConfigureAwait(false);

			MqttTopicEvaluator topicEvaluator = new MqttTopicEvaluator(configuration);
			// The agent's ClientId is its MQTT client identity.
			MqttClientCredentials credentials = new MqttClientCredentials(agentInfo.ClientId);
			// Messages default to medium priority and wait as long as the MQTT configuration's
			// timeout.
			MessagingConfiguration messagingConfiguration = new MessagingConfiguration { DefaultMessagePriority = MessagePriority.Medium, DefaultWaitingTimeoutSecs = configuration.WaitTimeoutSecs, };

			connection = new MessagingConnection(client, topicEvaluator, topicGenerator, serializer, credentials, messagingConfiguration);
			connection.Disconnected += OnConnectionDisconnected;
			Client = await connection.ConnectAsync().ConfigureAwait(false);
		}

		/// <summary>
		/// Handles the initialization errors asynchronous.
		/// </summary>
		/// <param name="initializationErrors">The initialization errors.</param>
		/// <returns></returns>
		private async Task HandleInitializationErrorsAsync(IEnumerable<ExceptionDispatchInfo> initializationErrors)
		{
			foreach (var initializationError in initializationErrors)
			{
				await HandleInitializationErrorAsync(initializationError).ConfigureAwait(false);
			}
		}

		private void OnShutdown(ShutdownMessage msg)
		{
			tracer.Warn(Resources.Agent_Shutdown);
			// Kill ends the process at once: StopAsync and finally blocks do not run, so nothing
			// is disconnected or flushed.
			Process.GetCurrentProcess().Kill();
		}
    }
}
