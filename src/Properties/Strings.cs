/*
 * Typed accessors for entries in Properties.Resources, grouped into nested static classes named
 * after the code that uses them. Properties return the resource text as stored. Methods take one
 * argument and format the resource with the current culture.
 */
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Globalization;
using System.Resources;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;

namespace Xamarin.Messaging.Properties
{
	[DebuggerNonUserCode, CompilerGenerated, GeneratedCode("TypedResx", "1.0.0.0")]
	internal static class Strings
	{
		[DebuggerNonUserCode, CompilerGenerated, GeneratedCode("TypedResx", "1.0.0.0")]
		public static class ByteExtensions
		{
			public static string InvalidBitPosition
			{
				// Returned raw, with no formatting applied.
				get { return Properties.Resources.ByteExtensions_InvalidBitPosition; }
			}

			public static string InvalidByteIndex
			{
				get { return Properties.Resources.ByteExtensions_InvalidByteIndex; }
			}
		}

		[DebuggerNonUserCode, CompilerGenerated, GeneratedCode("TypedResx", "1.0.0.0")]
		public static class MessageTypeExtensions
		{
			[DebuggerNonUserCode, CompilerGenerated, GeneratedCode("TypedResx", "1.0.0.0")]
			public static class TopicName
			{
				public static string NotSpecified(object arg0)
				{
					// Wrapping arg0 in an array keeps an arg0 that is itself an object[] from
					// being spread out as several format arguments.
					var args = new object[] { arg0 };
					// A resource with a placeholder above {0} would make string.Format throw a
					// FormatException, since only one argument is supplied.
					return string.Format(CultureInfo.CurrentCulture, Properties.Resources.MessageTypeExtensions_TopicName_NotSpecified, args);
				}
			}

			[DebuggerNonUserCode, CompilerGenerated, GeneratedCode("TypedResx", "1.0.0.0")]
			public static class Topic
			{
				public static string NotSpecified(object arg0)
				{
					var args = new object[] { arg0 };
					return string.Format(CultureInfo.CurrentCulture, Properties.Resources.MessageTypeExtensions_Topic_NotSpecified, args);
				}
			}
		}

		[DebuggerNonUserCode, CompilerGenerated, GeneratedCode("TypedResx", "1.0.0.0")]
		public static class MessagingConstants
		{
			public static string LastWillMessage(object arg0)
			{
				var args = new object[] { arg0 };
				// This is the same resource that MessagingContext.GetLastWillMessage formats.
				return string.Format(CultureInfo.CurrentCulture, Properties.Resources.MessagingConstants_LastWillMessage, args);
			}
		}

		[DebuggerNonUserCode, CompilerGenerated, GeneratedCode("TypedResx", "1.0.0.0")]
		public static class ProcessExtensions
		{
			public static string AlreadyRunning
			{
				get { return Properties.Resources.ProcessExtensions_AlreadyRunning; }
			}
		}

		[DebuggerNonUserCode, CompilerGenerated, GeneratedCode("TypedResx", "1.0.0.0")]
		public static class ReceiverNotFoundException
		{
			public static string Message(object arg0)
			{
				var args = new object[] { arg0 };
				return string.Format(CultureInfo.CurrentCulture, Properties.Resources.ReceiverNotFoundException_Message, args);
			}
		}
	}
}
