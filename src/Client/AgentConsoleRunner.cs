/*
 * Hosts an agent as a console process. The constructor does several things before any run: it
 * hooks process-wide exception handlers, applies the requested culture, moves the working
 * directory to the agent's folder, records version and logs path, and configures the agent.
 * RunAsync starts the agent and reports the outcome. On success it sends a Running status and
 * writes the process id and an initialized line to the console. It then blocks on a static stop
 * signal until a disconnect or completion callback sets it, and stops the agent. Every path ends
 * by killing the current process.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Messaging.Client.Properties;

namespace Xamarin.Messaging.Client
{
    public class AgentConsoleRunner<T> where T : Agent
    {
        protected static readonly ITracer tracer = Tracer.Get<AgentConsoleRunner<T>>();
        /// <summary>
        /// This field is static per closed generic type, so every runner for the same T shares one
        /// signal. It is never reset here, so once it is set, any later wait returns at once.
        /// </summary>
        protected static readonly ManualResetEvent agentStoppedSignal = new ManualResetEvent(false);
        protected readonly T agent;
        protected readonly string sessionId;

        public AgentConsoleRunner(T agent, string[] arguments) : this(agent, new AgentArgumentsParser().ParseArguments(arguments))
        {
        }

        public AgentConsoleRunner(T agent, AgentArguments arguments)
            : this(
                agent,
                arguments.Port,
                arguments.ProcessId,
                arguments.DateTime,
                arguments.DeveloperMode,
                arguments.SessionId,
                arguments.Culture,
                arguments.LogsPath)
        {
        }

        public AgentConsoleRunner(T agent, int port, string processId, string dateTime, bool developerMode, string sessionId, string culture, string logsPath = null)
        {
            // Both process-wide handlers capture this agent and report through HandleAsync without
            // a session id, blocking until the report finishes.
            AppDomain.CurrentDomain.UnhandledException += (sender, e) => OnUnobservedAppDomainException(agent, e);
            TaskScheduler.UnobservedTaskException += (sender, e) => OnUnobservedTaskException(agent, e);

            SetCulture(culture);

            // Makes relative paths resolve against the folder holding the agent's assembly rather
            // than the folder the process was launched from.
            Directory.SetCurrentDirectory(Path.GetDirectoryName(agent.GetType().Assembly.Location));
            MessagingContext.SetVersion(agent.Version, agent.VersionInfo);

            // An empty or missing logs path leaves MessagingContext's existing setting in place.
            if (!string.IsNullOrEmpty(logsPath))
                MessagingContext.SetLogsPath(logsPath);

            agent.DeveloperMode = developerMode;
            agent.Port = port;
            // A disconnect releases the WaitOne in RunAsync.
            agent.Disconnected += (s, e) => agentStoppedSignal.Set();
            agent.Tracing.Setup(agent.Name, processId, dateTime, developerMode);

            this.agent = agent;
            this.sessionId = sessionId;
        }

        /// <summary>
        /// The finally block kills the process on every path, so the process ends whether the run
        /// succeeded, reported a failure or threw.
        /// </summary>
        public async Task RunAsync()
        {
            try
            {
                tracer.Info("==== :: Xamarin :: {0} ====", agent.VersionInfo);
                tracer.Info(Resources.AgentConsoleRunner_Starting, agent.Name, agent.Version);

                await OnBeforeRunningAsync().ConfigureAwait(false);

                await agent.StartAsync().ConfigureAwait(false);

                // StartAsync can return without connecting. That case is reported as a failure
                // instead of being thrown.
                if (agent.IsConnected)
                {
                    await InformInitializationAsync(agent, sessionId).ConfigureAwait(false);

                    // The callback passed here sets the same stop signal. WaitOne then blocks the
                    // current thread synchronously until the callback or a disconnect sets it.
                    await agent.MonitorCompletionAsync(
                        BrokerInfo.Instance.ClientId,
                        () => agentStoppedSignal.Set()).ConfigureAwait(false);

                    agentStoppedSignal.WaitOne();

                    await agent.StopAsync().ConfigureAwait(false);
                }
                else
                {
                    var message = string.Format(Resources.AgentConsoleRunner_ConnectFailed, agent.Name);
                    tracer.Error(message);

                    await InformFailureAsync(message, agent, sessionId).ConfigureAwait(false);
                }
            }
            catch (AggregateException ex)
            {
                // InnerException of the flattened aggregate is only its first wrapped exception,
                // so any others are neither logged nor reported.
                await HandleAsync(ex.Flatten().InnerException, agent, sessionId)
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                await HandleAsync(ex, agent, sessionId).ConfigureAwait(false);
            }
            finally
            {
                Process.GetCurrentProcess().Kill();
            }
        }

        protected virtual Task OnBeforeRunningAsync() => Task.CompletedTask;

        private void SetCulture(string culture)
        {
            // An empty culture keeps the thread's current culture.
            if (string.IsNullOrEmpty(culture))
                return;

            // Some names resolve to a culture whose display name contains "unknown". Those are
            // skipped instead of applied.
            var cultureInfo = CultureInfo.GetCultureInfo(culture);
            //We don't want to use it if it's unknown
            if (cultureInfo.DisplayName.ToLowerInvariant().Contains("unknown"))
                return;

            // Sets both the formatting culture and the UI culture, so Resources strings and
            // formatted values follow the same culture.
            Thread.CurrentThread.CurrentCulture = cultureInfo;
            Thread.CurrentThread.CurrentUICulture = cultureInfo;
        }

        private async Task HandleAsync(Exception ex, T agent, string sessionId = null)
        {
            tracer.Error(ex, Resources.AgentConsoleRunner_Error, agent.Name, agent.Version);

            await InformFailureAsync(ex, agent, sessionId)
                .ConfigureAwait(false);
        }

        private async Task InformInitializationAsync(T agent, string sessionId)
        {
            tracer.Info(Resources.Agent_Started, agent.Name, agent.Version);
            await agent.Client.SendAsync(new AgentStatusMessage
                {
                    Agent = agent.Name,
                    Version = agent.Version,
                    Status = AgentStatus.Running
                }).ConfigureAwait(false);

            // Both lines go to standard output only after the Running status has been sent.
            Console.WriteLine($"AgentProcessId:{Process.GetCurrentProcess().Id}");
            var message = MessagingContext.GetProcessInitializedMessage(sessionId);
            Console.WriteLine(message);
            tracer.Info(message);
        }

        private Task InformFailureAsync(Exception ex, T agent, string sessionId) =>
            InformFailureAsync(ex.Message, agent, sessionId);

        private async Task InformFailureAsync(string message, T agent, string sessionId)
        {
            // The failed message and the error text are joined by a dash; for example, "X" and "Y"
            // give "X-Y".
            var reason = $"{MessagingContext.GetProcessFailedMessage(sessionId)}-{message}";

            // A status message is sent only while connected; the console and trace output happen
            // either way.
            if (agent.IsConnected)
            {
                await agent.Client.SendAsync(new AgentStatusMessage
                {
                    Agent = agent.Name,
                    Version = agent.Version,
                    Status = AgentStatus.Failed,
                    Error = reason
                }).ConfigureAwait(false);
            }

            Console.WriteLine(reason);
            tracer.Error(reason);
        }

        /// <summary>
        /// Wait blocks because the event handler is synchronous and must finish reporting before it
        /// returns.
        /// </summary>
        private void OnUnobservedAppDomainException(T agent, UnhandledExceptionEventArgs e) =>
            HandleAsync(e.ExceptionObject as Exception, agent).Wait();

        private void OnUnobservedTaskException(T agent, UnobservedTaskExceptionEventArgs e)
        {
            // Marks the exception observed first, so the runtime's unobserved-task escalation,
            // where enabled, does not apply.
            e.SetObserved();
            HandleAsync(e.Exception.Flatten().InnerException, agent).Wait();
        }
    }
}
