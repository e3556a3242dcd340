/*
 * Defines the build client contract: associating an app name, running a named task with string
 * inputs to get an ExecuteTaskResult, and uploading, downloading, deleting, checksumming and
 * checking the existence of files and directories, plus a cancellation check.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;

using Microsoft.Build.Framework;
using Xamarin.Messaging.Build.Contracts;
using Xamarin.Messaging.Ssh;

namespace Xamarin.Messaging.Build.Client
{
	public interface IBuildClient
	{
		string AppName { get; }
		bool IsConnected { get; }
		IMessagingService MessagingService { get; }
		void AssociateApp(string appName);
		Task<ExecuteTaskResult> ExecuteTaskAsync(string task, string inputs);
		/// <summary>
		/// Takes two per-item delegates, each turning an ITaskItem into a source or target path
		/// string, and asynchronously returns a sequence of strings.
		/// </summary>
		Task<IEnumerable<string>> GetItemsToCopyAsync(IEnumerable<ITaskItem> items, Func<ITaskItem, string> sourcePath, Func<ITaskItem, string> targetPath);
		Task UploadItemAsync(string path);
		Task UploadItemAsync(string sourcePath, string targetPath);
		Task UploadUnixExecutableAsync(string path);
		Task DownloadItemAsync(string sourcePath, string targetPath);
		Task DeleteDirectoryAsync(string path);
		Task DeleteFileAsync(string path);
		Task<IEnumerable<string>> GetDirectoryChecksumAsync(string path);
		Task<string> GetFileChecksumAsync(string path);
		Task<bool> FileExistsAsync(string path);
		void ThrowIfCancelled();
	}
}
