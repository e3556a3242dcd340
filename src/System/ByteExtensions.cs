using System;
using System.Linq;
using Xamarin.Messaging.Properties;

namespace System
{
	// Extension methods for System.Byte
	public static class ByteExtensions
	{
		// Tests whether a bit is set
		public static bool IsSet (this byte @byte, int bit)
		{
			if (bit > 7)
				throw new ArgumentOutOfRangeException ("bit", Xamarin.Messaging.Properties.Resources.ByteExtensions_InvalidBitPosition);
			return (@byte & (1 << bit)) != 0;
		}

		// Sets a bit
		public static byte Set (this byte @byte, int bit)
		{
			if (bit > 7)
				throw new ArgumentOutOfRangeException ("bit", Xamarin.Messaging.Properties.Resources.ByteExtensions_InvalidBitPosition);
			// The OR of a byte with a bit from 0 to 7 stays within 0..255, so ToByte does not
			// overflow. For example, setting bit 3 of 1 gives 9.
			return Convert.ToByte (@byte | (1 << bit));
		}

		// Unsets a bit
		public static byte Unset (this byte @byte, int bit)
		{
			if (bit > 7)
				throw new ArgumentOutOfRangeException ("bit", Xamarin.Messaging.Properties.Resources.ByteExtensions_InvalidBitPosition);
			// ~(1 << bit) is a negative int, but the AND with a byte keeps only the low eight
			// bits. For example, unsetting bit 0 of 255 gives 254.
			return Convert.ToByte (@byte & ~(1 << bit));
		}

		// Gets the first n bits
		public static byte Bits (this byte @byte, int count)
		{
			// Counts from the most significant bit. For example, count 3 of 0b1011_0000 gives
			// 0b101 (5).
			return Convert.ToByte (@byte >> (8 - count));
		}

		// Gets the n bits starting at a specific position
		public static byte Bits (this byte @byte, int index, int count)
		{
			// The index is 1-based from the most significant bit. The leading bits are cleared
			// before the left shift so the shifted value stays under 256 and ToByte does not
			// throw.
			if (index < 1 || index > 8)
				throw new ArgumentOutOfRangeException ("index", Xamarin.Messaging.Properties.Resources.ByteExtensions_InvalidByteIndex);
			// Get a new byte with the bytes we want to return
			if (index > 1) 
				// Clear out first n bits
				for (int idx = 1; idx < index; idx++)
					@byte = @byte.Unset (8 - idx);
			// Use bit shifting to get the bits
			byte shifted = Convert.ToByte (@byte << (index - 1));
			// For example, index 3, count 2 of 0b1011_0110 clears to 0b0011_0110, shifts to
			// 0b1101_1000 and returns 0b11 (3).
			return Convert.ToByte (shifted >> (8 - count));
		}

		public static byte Byte (this byte[] bytes, int index)
		{
			// An index past the end gives 0 instead of throwing, and a negative index reads the
			// first byte.
			return bytes.Skip (index).Take (1).FirstOrDefault ();
		}

		public static byte[] Bytes (this byte[] bytes, int fromIndex)
		{
			return bytes.Skip (fromIndex).ToArray ();
		}

		public static byte[] Bytes (this byte[] bytes, int fromIndex, int count)
		{
			// Returns fewer than count bytes when the array ends first.
			return bytes.Skip (fromIndex).Take (count).ToArray ();
		}
	}
}
