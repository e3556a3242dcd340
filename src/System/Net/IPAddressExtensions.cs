/*
 * Classifies an address as local, first by its lowercase text form for IPv6 and then by its
 * leading bytes.
 */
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
			const byte IPv4Class172SecondByteMin = 16;
			const byte IPv4Class172SecondByteMax = 31;
			const byte IPv4Class192 = 192;
			const byte IPv4Class192SecondByte = 168;

			var ip = address.ToString ().ToLowerInvariant ();

			// Matches the loopback "::1" and any text starting with "fd", the unique-local prefix.
			if (ip == IPv6Local || ip.StartsWith (IPv6UniqueLocalPrefix))
				return true;

			var bytes = address.GetAddressBytes ();

			switch (bytes[0]) {
			// Addresses starting with 127 or 10 are local whatever follows.
			case IPv4Local:
			case IPv4Class10:
				return true;
			case IPv4Class172:
				return bytes[1] >= IPv4Class172SecondByteMin && bytes[1] <= IPv4Class172SecondByteMax;
			case IPv4Class192:
				return bytes[1] == IPv4Class192SecondByte;
			default:
				return false;
			}
		}
	}
}
