using System.IO;

namespace Xamarin.Messaging.Build
{
	/// <summary>
	/// Mirrors the members of System.IO.FileInfo. Each CopyTo returns a new IFileInfo for the copy
	/// and leaves this instance pointing at the source.
	/// </summary>
	public interface IFileInfo
	{
		string Name { get; }

		string FullName { get; }

		string Extension { get; }

		bool IsReadOnly { get; }

		/// <summary>
		/// This is a long, so sizes past int.MaxValue (2,147,483,647 bytes, about 2 GB) still fit.
		/// Don't narrow it to int.
		/// </summary>
		long Length { get; }

		bool IsLongPath { get; }

		/// <summary>
		/// Gives the parent folder as an IDirectoryInfo, so callers stay within the abstraction.
		/// </summary>
		IDirectoryInfo Directory { get; }

		/// <summary>
		/// This is a method, so the answer can change between calls as the disk changes.
		/// </summary>
		bool Exists();

		/// <summary>
		/// Create the specified file.
		/// </summary>
		/// <returns><c>true</c>, if the file was created or already exists, <c>false</c> otherwise.</returns>
		/// <param name="content">Optional content to write to the file.</param>
		bool Create(string content = null);

		/// <summary>
		/// Returns a raw FileStream, which the caller owns and must dispose.
		/// </summary>
		FileStream Open(FileMode mode, FileAccess access);

		/// <summary>
		/// Copies the file to the specified destination.
		/// </summary>
		/// <returns>A <see cref="IFileInfo"/> for the new copy</returns>
		/// <param name="destFileName">Path for the new copy</param>
		/// <exception cref="FileNotFoundException">The source file doesn't exists</exception>
		/// <exception cref="UnauthorizedAccessException">Not allowed to access/overwrite the file</exception>
		/// <exception cref="IOException">When trying to overwrite an existing file</exception>
		IFileInfo CopyTo(string destFileName);

		/// <summary>
		/// Copies the file to the specified destination.
		/// </summary>
		/// <returns>A <see cref="IFileInfo"/> for the new copy</returns>
		/// <param name="destFile"><see cref="IFileInfo"/> for the new copy</param>
		/// <exception cref="FileNotFoundException">The source file doesn't exists</exception>
		/// <exception cref="UnauthorizedAccessException">Not allowed to access/overwrite the file</exception>
		/// <exception cref="IOException">When trying to overwrite an existing file</exception>
		IFileInfo CopyTo(IFileInfo destFile);

		/// <summary>
		/// Copies the file to the specified destination, allow the destination file to be overwritten
		/// </summary>
		/// <returns>A <see cref="IFileInfo"/> for the new copy</returns>
		/// <param name="destFileName">Path for the new copy</param>
		/// <param name="overwrite">true to allow the destination file to be overwritten, false otherwise</param>
		/// <exception cref="FileNotFoundException">The source file doesn't exists</exception>
		/// <exception cref="UnauthorizedAccessException">Not allowed to access/overwrite the file</exception>
		/// <exception cref="IOException">When <c>overwrite</c> is false and the destination file exists</exception>
		IFileInfo CopyTo(string destFileName, bool overwrite);

		/// <summary>
		/// Copies the file to the specified destination, allow the destination file to be overwritten
		/// </summary>
		/// <returns>A <see cref="IFileInfo"/> for the new copy</returns>
		/// <param name="destFile"><See cref="IFileInfo"/> for the new copy</param>
		/// <param name="overwrite">true to allow the destination file to be overwritten, false otherwise</param>
		/// <exception cref="FileNotFoundException">The source file doesn't exists</exception>
		/// <exception cref="UnauthorizedAccessException">Not allowed to access/overwrite the file</exception>
		/// <exception cref="IOException">When <c>overwrite</c> is false and the destination file exists</exception>
		IFileInfo CopyTo(IFileInfo destFile, bool overwrite);

		/// <summary>
		/// Unlike Create, this returns nothing. A caller that needs confirmation can call Exists
		/// afterwards.
		/// </summary>
		void Delete();
	}
}
