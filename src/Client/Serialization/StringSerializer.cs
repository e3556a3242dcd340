/*
 * Sends strings as raw UTF-8 bytes in both directions; any type other than exactly string, on
 * either side, is refused with MessagingException.
 */
using System;
using System.Text;
using Xamarin.Messaging.Client.Properties;
using Xamarin.Messaging.Exceptions;

namespace Xamarin.Messaging.Client.Serialization
{
	public class StringSerializer : IMessagingSerializer
	{
        public T Deserialize<T>(byte[] buffer)
		{
			Validate(typeof(T));
			// After validation, ChangeType only converts a string to string.
			return (T) Convert.ChangeType(Encoding.UTF8.GetString(buffer), typeof(T));
		}

        public byte[] Serialize(object instance)
		{
			Validate(instance.GetType());
			return Encoding.UTF8.GetBytes(instance.ToString());
		}

        private static void Validate(Type type)
		{
			if (typeof(string) != type)
				throw new MessagingException(
					string.Format(Resources.StringSerializer_InvalidType, type));
		}
	}
}
