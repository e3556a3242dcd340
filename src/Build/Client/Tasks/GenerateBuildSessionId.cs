using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using System.Text;
using Xamarin.Messaging.Build.Client.Properties;
using Xamarin.Messaging.Build.Contracts;

namespace Xamarin.Messaging.Build.Client.Tasks
{
	/// <summary>
	///   Task that generates a build session id for the project when none was given, and an application
	///   name made from the project name by keeping only letters, digits, '_' and '.' characters.
	/// </summary>
	public class GenerateBuildSessionId : Task
	{
		/// <summary>
		/// Optional; when null, this assembly's own version is used.
		/// </summary>
		public string MessagingVersion { get; set; }

		/// <summary>
		///   Full path to the project executing current MSBuild task.
		/// </summary>
		[Required]
		public string ProjectFullPath { get; set; }

		/// <summary>
		///   Name for the project being compiled. Usually the application Id (e.g. HelloWorldApp)
		/// </summary>
		[Required]
		public string ProjectName { get; set; }

		/// <summary>
		///   Build SessionId received as parameter, or generated from the project path when empty.
		/// </summary>
		[Output]
		public string BuildSessionId { get; set; }

		/// <summary>
		///   Project name keeping only letters, digits, '_' and '.' characters.
		/// </summary>
		[Output]
		public string BuildAppName { get; set; }

		public override bool Execute()
		{
			// Version and logger are set before GetSessionId runs, so the connection code sees
			// them.
			MessagingBuildContext.Initialize(MessagingVersion ?? ThisAssembly.Version);
			MessagingBuildContext.SetLogger(Log);
			// A session id passed in is kept as is; only a null or empty one is generated from the
			// project path.
			if (string.IsNullOrEmpty(BuildSessionId))
			{
				BuildSessionId = BuildConnection.GetSessionId(ProjectFullPath);
				Log.LogMessage(MessageImportance.Normal, string.Format(Resources.GenerateBuildSessionId_Generated, BuildSessionId));
			}
			else
			{
				Log.LogMessage(MessageImportance.Normal, string.Format(Resources.GenerateBuildSessionId_Using, BuildSessionId));
			}

			BuildAppName = SanitizeName(ProjectName);
			Log.LogMessage(MessageImportance.Normal, string.Format(Resources.GenerateBuildSessionId_GeneratedApp, BuildAppName));
			// Always reports success; nothing here logs an error.
			return true;
		}

		/// <summary>
		/// Example: "My App-2.0" becomes "MyApp2.0". Unicode letters are kept, a name with no
		/// allowed character gives an empty string, and a null name throws.
		/// </summary>
		private static string SanitizeName(string name)
		{
			var sanitized = new StringBuilder(name.Length);
			foreach (var c in name)
			{
				if (char.IsLetterOrDigit(c) || c == '_' || c == '.') sanitized.Append(c);
			}

			return sanitized.ToString();
		}
	}
}
