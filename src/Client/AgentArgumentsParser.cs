/*
 * Turns an agent's command-line array into an AgentArguments by looking up each setting as a
 * "-name=value" token and converting the text after the equals sign to the property's type with
 * its TypeConverter.
 */
using System;
using System.Linq;

namespace Xamarin.Messaging.Client
{
    public class AgentArgumentsParser
    {
        public AgentArguments ParseArguments(string[] arguments)
        {
            var result = new AgentArguments
            {
                Port = GetArgument<int>("port", arguments),
                ProcessId = GetArgument<string>("processId", arguments),
                DateTime = GetArgument<string>("dateTime", arguments),
                DeveloperMode = GetArgument<bool>("developerMode", arguments),
                SessionId = GetArgument<string>("sessionId", arguments),
                Culture = GetArgument<string>("culture", arguments),
                LogsPath = GetArgument<string>("logsPath", arguments),
                Version = GetArgument<string>("version", arguments),
                VersionInfo = GetArgument<string>("versionInfo", arguments),
            };

            return result;
        }

        T GetArgument<T>(string name, string[] arguments)
        {
            var expression = $"-{name}=";

            // The first token starting with the prefix wins, so later duplicates are ignored, and
            // matching is case-sensitive; for example, "-port=5000" yields "5000".
            var value = arguments
                .Where(a => a.StartsWith(expression))
                .Select(a => a.Substring(a.IndexOf(expression) + expression.Length))
                .FirstOrDefault();

            var converter = System.ComponentModel.TypeDescriptor.GetConverter(typeof(T));

            // A setting that is absent keeps the type's default (0, false or null). Text the
            // converter cannot parse makes ConvertFrom throw rather than fall back to the default.
            var result = default(T);
            if (value != null && converter.CanConvertFrom(typeof(string)))
                result = (T)converter.ConvertFrom(value);

            return result;
        }
    }
}
