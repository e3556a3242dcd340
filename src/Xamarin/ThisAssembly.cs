/*
 * Compile-time constants that describe this assembly's version and the source-control state it was
 * built from, grouped into nested classes for the repository, base version and semantic version
 * parts.
 */
namespace Xamarin
{
	using System;
	using System.Runtime.Versioning;

	internal class ThisAssembly
	{
		public const string SimpleVersion = "1.3.0";
		public const string Version = "1.3.0.26";
		public const string InformationalVersion = "1.3.0.26-main+75c7996";
		public class Git
		{
			/// <summary>
			/// IsDirty is the only non-string constant; IsDirtyString holds the same value as text.
			/// </summary>
			public const bool IsDirty = true;
			public const string IsDirtyString = "true";
			public const string RepositoryUrl = "https://repo.example/messaging";
			public const string Branch = "main";
			public const string Commit = "75c7996";
			public const string Sha = "75c7996cfc815c2010251169d99045bcb34f7e0e";
			public const string CommitDate = "2021-06-23T18:37:06-03:00";
			public const string Commits = "26";
			/// <summary>
			/// An empty string means no tag was recorded.
			/// </summary>
			public const string Tag = "";
			public const string BaseTag = "";
			public class BaseVersion
			{
				public const string Major = "1";
				public const string Minor = "3";
				public const string Patch = "0";
			}

			/// <summary>
			/// Here SemVer.Patch equals the Commits count, while BaseVersion.Patch keeps the base
			/// value.
			/// </summary>
			public class SemVer
			{
				public const string Major = "1";
				public const string Minor = "3";
				public const string Patch = "26";
				public const string Label = "";
				public const string DashLabel = "";
				public const string Source = "File";
			}
		}
	}
}
