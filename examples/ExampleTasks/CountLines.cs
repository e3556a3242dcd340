using System.IO;
using System.Linq;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using Newtonsoft.Json;
using Xamarin.Messaging.Build.Client;

namespace Example.Tasks
{
	/// <summary>
	/// Counts the lines of its files on the build host: on the client it hands itself to TaskRunner,
	/// which copies the files, runs it in the Build agent and brings back its output and log.
	/// </summary>
	public class CountLines : Task
	{
		/// <summary>
		/// The build session; only the client has it, so the task runs remotely from there.
		/// </summary>
		[JsonIgnore]
		public string SessionId { get; set; }

		[Required]
		public ITaskItem[] Files { get; set; }

		public string ReportFile { get; set; }

		[Output]
		public string Summary { get; set; }

		public override bool Execute ()
		{
			if (!string.IsNullOrEmpty (SessionId))
				return new TaskRunner (SessionId, BuildEngine4).RunAsync (this).Result;

			var counts = Files.Where (file => {
				if (File.Exists (file.ItemSpec))
					return true;
				Log.LogError (null, "EX001", null, null, 0, 0, 0, 0, "{0} is not on the build host", file.ItemSpec);
				return false;
			}).Select (file => $"{file.ItemSpec}: {File.ReadAllLines (file.ItemSpec).Length} lines").ToList ();

			counts.ForEach (count => Log.LogMessage (MessageImportance.High, "On the build host, {0}", count));
			Summary = string.Join ("; ", counts);
			if (!string.IsNullOrEmpty (ReportFile))
				File.WriteAllText (ReportFile, Summary);

			return !Log.HasLoggedErrors;
		}
	}
}
