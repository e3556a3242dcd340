/*
 * Abstracts a directory so callers can query it, reach its parent and create it.
 */
namespace Xamarin.Messaging.Build
{
	public interface IDirectoryInfo
	{
		string Name { get; }
		string FullName { get; }
		bool IsLongPath { get; }
		IDirectoryInfo Parent { get; }
		bool Exists();
		void Create();
	}
}
