namespace System.Net
{
	public static class IPAddressExtensions
	{
		public static bool IsLocal (this IPAddress address)
		{
			const string IPv6Local = "::1";
			const string IPv6UniqueLocalPrefix = "fd";
			const byte IPv4Local = 127;
			const byte IPv4Class10 = 10;
			const byte IPv4Class172 = 172;
			const byte IPv412 = 16;
			const byte IPv431 = 31;
			const byte IPv4Class192 = 192;
			const byte IPv4 = 168;

			var ip = address.ToString ().ToLowerInvariant ();

			if (ip == IPv6Local || ip.StartsWith (IPv6UniqueLocalPrefix))
				return true;

			var bytes = address.GetAddressBytes ();

			switch (bytes[0]) {
			case IPv4Local:
			case IPv4Class10:
				return true;
			case IPv4Class172:
				return bytes[1] >= IPv412 && bytes[1] <= IPv431;
			case IPv4Class192:
				return bytes[1] == IPv4;
			default:
				return false;
			}
		}
	}
}
