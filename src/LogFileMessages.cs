namespace Xamarin.Messaging
{
	/// <summary>
	/// Request for list of available log files.
	/// </summary>
	[Topic("xma/list-log-files")]
	public class ListLogFilesMessage
	{
	}
	
	/// <summary>
	/// Message for getting a log file.
	/// </summary>
	[Topic("xma/list-log-file")]
	public class LogFileMessage
	{
		/// <summary>
		/// Gets or sets the log file.
		/// </summary>
		/// <value>The log file.</value>
		public string LogFile { get; set; }
	}
}
