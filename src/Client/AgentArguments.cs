/*
 * Holds the settings an agent process receives on its command line. AgentArgumentsParser fills it
 * from the raw arguments, and AgentConsoleRunner copies the values onto the agent and its tracing.
 */
namespace Xamarin.Messaging.Client
{
    public class AgentArguments
    {
        public int Port
        {
            get;
            set;
        }

        public string ProcessId
        {
            get;
            set;
        }

        /// <summary>
        /// Kept as the raw command-line text. Nothing here parses it as a date; it is passed
        /// through to tracing setup as is.
        /// </summary>
        public string DateTime
        {
            get;
            set;
        }

        public bool DeveloperMode
        {
            get;
            set;
        }

        public string SessionId
        {
            get;
            set;
        }

        public string Culture
        {
            get;
            set;
        }

        public string LogsPath
        {
            get;
            set;
        }

        public string Version
        {
            get;
            set;
        }

        public string VersionInfo
        {
            get;
            set;
        }

    }
}
