/*
 * Copies one SCP download progress event into a settable snapshot, computing the percentage once
 * at construction while completion is rechecked from the current sizes.
 */
using System;
using Renci.SshNet.Common;

namespace Xamarin.Messaging.Ssh
{
	public class DownloadProgressStatus
	{
		public DownloadProgressStatus (ScpDownloadEventArgs args)
		{
			Filename = args.Filename;
			Size = args.Size;
			Downloaded = args.Downloaded;
			// The cast to double avoids integer division: 512 of 2048 bytes gives 25. Later
			// changes to Size or Downloaded do not update this value.
			Progress = (double)Downloaded / Size * 100d;
		}

		public string Filename { get; set; }

		public long Size { get; set; }

		public long Downloaded { get; set; }

		public double Progress { get; set; }

		public bool IsCompleted => Downloaded == Size;
	}
}
