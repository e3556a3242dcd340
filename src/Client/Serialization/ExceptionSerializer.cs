/*
 * Carries exceptions as BinaryFormatter bytes for Exception and every type derived from it.
 * Serialize first replaces exceptions that aren't serializable with plain Exception chains that
 * keep each original type name and message. Deserialize reads back through ExceptionBinder, which
 * limits the types that may be created. Both directions use a cross-app-domain streaming context
 * and simple assembly names.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters;
using System.Runtime.Serialization.Formatters.Binary;
using Xamarin.Messaging.Client.Properties;
using Xamarin.Messaging.Exceptions;

namespace Xamarin.Messaging.Client.Serialization
{
	public class ExceptionSerializer : IMessagingSerializer
	{
        public T Deserialize<T>(byte[] buffer)
		{
			Validate(typeof(T));

			using (var stream = new MemoryStream(buffer)) {
                var formatter = new BinaryFormatter(null, new StreamingContext(StreamingContextStates.CrossAppDomain)) {
                    Binder = new ExceptionBinder(),
                    AssemblyFormat = FormatterAssemblyStyle.Simple
                };
                return (T) formatter.Deserialize(stream);
			}
		}

		public byte[] Serialize(object instance)
		{
			Validate(instance.GetType());

			using (var stream = new MemoryStream()) {
				var exception = GetSerializableException(instance as Exception);
                var formatter = new BinaryFormatter(null, new StreamingContext(StreamingContextStates.CrossAppDomain))  {
                    AssemblyFormat = FormatterAssemblyStyle.Simple };
                formatter.Serialize(stream, exception);
				return stream.ToArray();
			}
		}

        private static void Validate(Type type)
		{
			if (!IsException(type))
				throw new MessagingException(
					string.Format(Resources.ExceptionSerializer_InvalidType, type));
		}

		private static bool IsException(Type type) =>
			typeof(Exception).IsAssignableFrom(type);

		private static Exception GetSerializableException(Exception ex)
		{
			// Exceptions for which IsSerializable returns true are written unchanged.
			if (ex.IsSerializable())
				return ex;

			// A MessagingRemoteException keeps its own type and message, and only its inner chain
			// is simplified.
			if (ex is MessagingRemoteException) {
				// The inner exception should always be serializable
				var innerException = Simplify(ex.InnerException);
				return new MessagingRemoteException(ex.Message, innerException);
			}

			return Simplify(ex);
		}

		// Inner exceptions might not be serializable so simplify them by just saving
		// their message and the original type.
		private static Exception Simplify(Exception ex)
		{
			// Recursion covers the whole inner chain, so an exception with two inner levels
			// becomes three nested plain Exceptions.
			var innerEx = ex.InnerException == null ? ex.InnerException : Simplify(ex.InnerException);
			var message = string.Format(Resources.ExceptionSerializer_Error_OriginalType, ex.GetType().Name, ex.Message);
			return new Exception(message, innerEx);
		}
	}
}
