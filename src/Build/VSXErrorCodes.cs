/*
 * Holds an error code string for the build code.
 */
namespace Xamarin.Messaging.Build
{
    public class VSXErrorCodes
    {
        public static readonly string VSXRunBuildLocally = "VSX1000";
	}
}
