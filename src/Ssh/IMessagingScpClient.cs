/*
 * Defines a disposable SCP client that moves streams, single files or whole directories in both
 * directions and reports progress through the Uploading and Downloading events.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace Xamarin.Messaging.Ssh
{
	public interface IMessagingScpClient : IDisposable
	{
		event EventHandler<DownloadProgressStatus> Downloading;
		event EventHandler<UploadProgressStatus> Uploading;

		Task DownloadAsync (string filename, Stream destination);
		Task DownloadAsync (string filename, FileInfo fileInfo);
		Task DownloadAsync (string directoryName, DirectoryInfo directoryInfo);
		Task UploadAsync (Stream source, string path);
		Task UploadAsync (FileInfo fileInfo, string path);
		Task UploadAsync (DirectoryInfo directoryInfo, string path);
	}
}
