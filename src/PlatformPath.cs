/*
 * Converts path separators between Unix "/" and Windows "\" by plain character replacement. It
 * also builds build paths in Unix form under MessagingContext.GetBuildPath, for a given app and
 * session.
 */
using System;
using System.IO;

namespace Xamarin.Messaging
{
    public static class PlatformPath
    {
        public static string GetPathForCurrentPlatform(string path)
        {
            // Null or empty is returned unchanged; the Replace helpers would throw on null.
            if (string.IsNullOrEmpty(path))
                return path;
            if (Environment.OSVersion.Platform == PlatformID.Unix || Environment.OSVersion.Platform == PlatformID.MacOSX)
                return GetPathForUnix(path);
            return GetPathForWindows(path);
        }

        public static string Combine(PlatformID platform, params string[] paths)
        {
            // Path.Combine uses the separator of the running OS. The result is converted only when
            // the target is Unix-like and is otherwise left as combined.
            var path = Path.Combine(paths);
            if (platform == PlatformID.Unix || platform == PlatformID.MacOSX)
                path = GetPathForUnix(path);
            return path;
        }

        public static string GetDirectoryNameForUnix(string path)
        {
            // The index is found in the converted path but used on the original. That works
            // because the replacement keeps the length: "a\b/c.txt" gives index 3 and returns
            // "a\b".
            var index = GetPathForUnix (path).LastIndexOf ("/");
            if (index == -1)
                return string.Empty;
            return path.Substring (0, index);
        }

        public static string GetFileNameForUnix(string path)
        {
            var index = GetPathForUnix (path).LastIndexOf ("/");
            // Without any separator, the whole input counts as the file name.
            if (index == -1)
                return path;
            return path.Substring (index+1);
        }

        public static string GetPathForUnix(string path) => path.Replace("\\", "/");

        public static string GetPathForWindows(string path) => path.Replace("/", "\\");

        public static string GetServerBuildPath(string appName, string sessionId, string path) => GetServerBuildPath(null, appName, sessionId, path);

        public static string GetServerBuildPath(string home, string appName, string sessionId, string path)
        {
            var serverAppPath = Path.Combine (MessagingContext.GetBuildPath(home), appName, sessionId);
            // Path.Combine would drop the base for a rooted path, so the path is appended instead.
            // On Windows "C:\p" becomes "...\S1\C:\p", and after conversion ".../S1/C:/p".
            if (Path.IsPathRooted (path))
                serverAppPath = serverAppPath + Path.DirectorySeparatorChar + path;
            else
                serverAppPath = Path.Combine (serverAppPath, path);
            // The result uses "/" whatever OS this runs on.
            return GetPathForUnix (serverAppPath);
        }

        public static string GetServerBuildPath(string home, string appName) => GetPathForUnix(Path.Combine(MessagingContext.GetBuildPath(home), appName));
    }
}
