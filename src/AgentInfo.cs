using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using static Xamarin.Messaging.MessagingContext;

namespace Xamarin.Messaging
{
	/// <summary>
	/// Describes an agent.
	/// </summary>
	public class AgentInfo
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="Xamarin.Messaging.AgentInfo"/> class.
		/// </summary>
		/// <param name="name">Name.</param>
		public AgentInfo(string name) : this(name, GetVersion())
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="Xamarin.Messaging.AgentInfo"/> class.
		/// </summary>
		/// <param name="name">Name.</param>
		/// <param name="version">Version.</param>
		[JsonConstructor]
		public AgentInfo(string name, string version) : this(name, version, GetInstanceId())
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="Xamarin.Messaging.AgentInfo"/> class.
		/// </summary>
		/// <param name="name">Name.</param>
		/// <param name="version">Version.</param>
		/// <param name="instanceId">Instance identifier.</param>
		public AgentInfo(string name, string version, string instanceId)
		{
			Name = name;
			Version = version;
			// An empty or null instanceId falls back to the version, so InstanceId is empty only
			// when both are.
			InstanceId = string.IsNullOrEmpty(instanceId) ? version : instanceId;
			// Must run after Name and Version are assigned, because GenerateClientId reads both.
			ClientId = GenerateClientId();
		}

		/// <summary>
		/// Gets the display name.
		/// </summary>
		/// <value>The display name.</value>
		public string DisplayName => Name + " " + Version;

		/// <summary>
		/// Gets the name.
		/// </summary>
		/// <value>The name.</value>
		public string Name { get; }

		/// <summary>
		/// Gets the identifier.
		/// </summary>
		/// <value>The identifier.</value>
		public string InstanceId { get; }

		/// <summary>
		/// Gets the version.
		/// </summary>
		/// <value>The version.</value>
		public string Version { get; }

		/// <summary>
		/// Gets the client identifier.
		/// </summary>
		/// <value>The client identifier.</value>
		public string ClientId { get; }

		string targetPath;
		/// <summary>
		/// Gets or sets the target path.
		/// </summary>
		/// <value>The target path.</value>
		public string TargetPath
		{
			get
			{
				// A null or empty value, including one set through the setter, is replaced by the
				// default under the Agents folder on the next read.
				if (string.IsNullOrEmpty(targetPath))
					targetPath = Path.Combine(GetXmaPath(null), "Agents", Name, Version);

				return targetPath;
			}
			set
			{
				targetPath = value;
			}
		}

		/// <summary>
		/// Gets the name of the zip file.
		/// </summary>
		/// <value>The name of the zip file.</value>
		public string ZipFilename => Name + ".zip";

		/// <summary>
		/// Gets the target file.
		/// </summary>
		/// <value>The target file.</value>
		public string TargetFile => Path.Combine(TargetPath, Name + ".exe");

		string GenerateClientId()
		{
			var clientId = Name + Version;
			// Keeps only letters and digits. For example, Name "Broker" with Version "1.2.3" gives
			// "Broker123". Different pairs can give the same id, such as "A1"+"2" and "A"+"12".
			return string.Concat(clientId.Where(x => char.IsLetterOrDigit(x)));
		}
	}
}
