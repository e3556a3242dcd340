/*
 * Enumerates Apple platforms, with None as the default value 0.
 */
namespace Xamarin.Utils {
	public enum ApplePlatform {
		None,
		MacOSX,
		iOS,
		WatchOS,
		TVOS,
		MacCatalyst,
	}
}
