using System;
using System.IO;

namespace Xamarin.Messaging.Ssh
{
    /// <summary>
    /// A class for extracting a zip file.
    /// </summary>
    internal class ZipFile : IDisposable
    {
        /// <summary>
        /// The zip.
        /// </summary>
        private Ionic.Zip.ZipFile zip;

        /// <summary>
        /// The disposed.
        /// </summary>
        private bool disposed;

        /// <summary>
        /// Initializes a new instance of the <see cref="ZipFile"/> class.
        /// </summary>
        /// <param name="fileName">File name.</param>
        internal ZipFile(string fileName)
        {
            zip = OpenZipFile(fileName);
        }

        /// <summary>
        /// Unzip the specified directory.
        /// </summary>
        /// <param name="directory">Directory.</param>
        internal void Unzip(string directory)
        {
            // Extraction after Dispose is refused because the underlying archive has been
            // released.
            if (disposed)
                throw new ObjectDisposedException("ZipFile");

            if (string.IsNullOrEmpty(directory))
                throw new ArgumentNullException("directory");

            // The target is created up front, so even an archive with no entries leaves the
            // directory in place.
            EnsureDirectoryExists(directory);

            // Entries are written in archive order. If one entry fails the path check, the entries
            // already extracted stay on disk.
            foreach (var entry in zip)
                UnzipEntry(directory, entry);
        }

        /// <para>Releases all resource used by the <see cref="ZipFile" /> object.</para>
        /// <summary>Call <see cref="Dispose()" /> when you are finished using the <see cref="ZipFile" />. The
        /// <see cref="Dispose()" />
        /// method leaves the <see cref="ZipFile" /> in an unusable state. After
        /// calling
        /// <see cref="Dispose()" />, you must release all references to the <see cref="ZipFile" /> so the garbage
        /// collector can reclaim the memory that the <see cref="ZipFile" /> was occupying.</summary>
        public void Dispose()
        {
            // cleanup
            Dispose(true);

            // disposed
            GC.SuppressFinalize(this);
        }

        /// <para>Releases the unmanaged resources used by the <see cref="ZipFile" />
        /// and optionally releases the managed resources.</para>
        /// <summary>This method is an overridable method to release allocated resources.</summary>
        /// <param name="disposing">Is disposing
        /// <para>A <see cref="bool" /></para>
        /// <para>Disposing - true to release both managed and unmanaged resources; false to release only unmanaged
        /// resources</para>
        /// </param>
        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
                return;

            if (disposing)
            {
                if (zip != null)
                {
                    zip?.Dispose();
                    zip = null;
                }

                disposed = true;
            }
        }

        /// <summary>
        /// Opens the zip file.
        /// </summary>
        /// <returns>The zip file.</returns>
        /// <param name="fileName">File name.</param>
        private Ionic.Zip.ZipFile OpenZipFile(string fileName)
        {
            // Entry lookup by name is case-sensitive, even on case-insensitive file systems.
            var file = new Ionic.Zip.ZipFile {CaseSensitiveRetrieval = true};
            file.Initialize(fileName);
            return file;
        }

        /// <summary>
        /// Unzips the entry.
        /// </summary>
        /// <param name="baseDirectory">Base directory.</param>
        /// <param name="entry">Entry.</param>
        private void UnzipEntry(string baseDirectory, Ionic.Zip.ZipEntry entry)
        {
            // Entries without a name are skipped rather than treated as errors.
            if (string.IsNullOrEmpty(entry?.FileName))
                return;

            // The trailing separator stops the prefix check from accepting a sibling. For a base
            // of "/out", a path under "/out-x" would otherwise pass.
            var basePath = Path.GetFullPath(baseDirectory);
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
                basePath += Path.DirectorySeparatorChar;

            // GetFullPath resolves ".." segments, so an entry like "../a.txt" ends up outside the
            // base and is caught below.
            var fileName = Path.GetFullPath(Path.Combine(baseDirectory, entry.FileName));

            // The second condition allows an entry that resolves to the base directory itself,
            // which has no trailing separator.
            if (!fileName.StartsWith(basePath, StringComparison.Ordinal) &&
                !string.Equals(fileName + Path.DirectorySeparatorChar, basePath, StringComparison.Ordinal))
                throw new InvalidDataException($"Zip entry '{entry.FileName}' is outside of the target directory.");

            if (entry.IsDirectory)
            {
                EnsureDirectoryExists(fileName);
                return;
            }

            // The parent is created because archives need not contain explicit directory entries.
            var directory = Path.GetDirectoryName(fileName);
            EnsureDirectoryExists(directory);

            // FileMode.Create overwrites an existing file at the same path without warning.
            using (var stream = new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.None))
                entry.Extract(stream);
        }

        /// <summary>
        /// Ensures the directory exists.
        /// </summary>
        /// <param name="directory">Directory.</param>
        private void EnsureDirectoryExists(string directory)
        {
            if (string.IsNullOrEmpty(directory))
                throw new ArgumentNullException("directory");

            if (Directory.Exists(directory) == false)
                Directory.CreateDirectory(directory);
        }
    }
}
