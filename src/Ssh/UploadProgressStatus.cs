using Renci.SshNet.Common;

namespace Xamarin.Messaging.Ssh
{
    /// <summary>
    /// An upload progress status.
    /// </summary>
    public class UploadProgressStatus
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="UploadProgressStatus"/> class.
        /// </summary>
        /// <param name="args">Arguments.</param>
        public UploadProgressStatus(ScpUploadEventArgs args)
        {
            Filename = args.Filename;
            Size = args.Size;
            Uploaded = args.Uploaded;

            // The cast avoids integer division: 512 of 2048 bytes gives 25.0 rather than 0. When
            // Size and Uploaded are both zero, the result is NaN while IsCompleted is true.
            Progress = ((double)Uploaded / Size) * 100;
        }

        /// <summary>
        /// Gets or sets the name of the file.
        /// </summary>
        /// <value>The name of the file.</value>
        public string Filename { get; set; }

        /// <summary>
        /// Gets or sets the size.
        /// </summary>
        /// <value>The size.</value>
        public long Size { get; set; }

        /// <summary>
        /// Gets or sets the uploaded.
        /// </summary>
        /// <value>The uploaded.</value>
        public long Uploaded { get; set; }

        /// <summary>
        /// Gets or sets the progress.
        /// </summary>
        /// <value>The progress.</value>
        public double Progress { get; set; }

        /// <summary>
        /// Gets a value indicating whether this <see cref="UploadProgressStatus"/> is completed.
        /// </summary>
        /// <value><c>true</c> if is completed; otherwise, <c>false</c>.</value>
        public bool IsCompleted => Uploaded == Size;
    }
}
