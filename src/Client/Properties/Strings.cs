/*
 * Gives typed access to the localized messages held in Resources. The messages are grouped into
 * nested static classes whose path mirrors each resource key split at its underscores, so
 * Agent.RegisterHandler.Error reads the key Agent_RegisterHandler_Error. Messages that take no
 * arguments are read-only properties that return the stored text. Messages that take arguments are
 * methods that pack them into an object array and fill the text's placeholders with string.Format.
 * Every lookup goes through the lazily created ResourceManager in Resources, using whatever
 * culture Resources.Culture holds, while the formatting itself uses the current thread culture.
 */
namespace Xamarin.Messaging.Client.Properties
{
	using System.Globalization;
	using System.Resources;

	/// <summary>
	/// Holds no state of its own, so each access reads the resource afresh and picks up any change
	/// made to Resources.Culture in between.
	/// </summary>
	[global::System.CodeDom.Compiler.GeneratedCodeAttribute("TypedResx", "1.0.0.0")]
	[global::System.Diagnostics.DebuggerNonUserCode]
	internal static class Strings
	{
		[global::System.CodeDom.Compiler.GeneratedCodeAttribute("TypedResx", "1.0.0.0")]
		[global::System.Diagnostics.DebuggerNonUserCode]
		public static class AgentConsoleRunner
		{
			/// <summary>
			/// arg0 fills placeholder {0} of the resource text; a null argument formats as empty
			/// text rather than throwing.
			/// </summary>
			public static string ConnectFailed(object arg0)
			{
				// Wrapping the arguments in one array lets the same string.Format overload serve
				// every arity in this class.
				var args = new object[] {arg0};
				// Lookup and formatting use two cultures. With Resources.Culture set to fr-FR and
				// a thread culture of en-US, the French text is chosen but an argument of 1234.5
				// is written as 1,234.5. string.Format throws FormatException if the text names a
				// placeholder index at or above the argument count, such as {1} with only arg0. It
				// throws ArgumentNullException if the key is missing and GetString returns null.
				return string.Format(CultureInfo.CurrentCulture, Resources.AgentConsoleRunner_ConnectFailed, args);
			}
			/// <summary>
			/// The two arguments map in order to {0} and {1}, so the order at call sites must match
			/// the order the resource text expects.
			/// </summary>
			public static string Error(object arg0, object arg1)
			{
				var args = new object[] {arg0, arg1};
				return string.Format(CultureInfo.CurrentCulture, Resources.AgentConsoleRunner_Error, args);
			}
			public static string Starting(object arg0, object arg1)
			{
				var args = new object[] {arg0, arg1};
				return string.Format(CultureInfo.CurrentCulture, Resources.AgentConsoleRunner_Starting, args);
			}
		}

		/// <summary>
		/// Mixes plain properties, formatting methods and two nested classes for keys that have
		/// three segments.
		/// </summary>
		[global::System.CodeDom.Compiler.GeneratedCodeAttribute("TypedResx", "1.0.0.0")]
		[global::System.Diagnostics.DebuggerNonUserCode]
		public static class Agent
		{
			/// <summary>
			/// Property messages return the resource text untouched, so any braces in it appear
			/// literally instead of acting as placeholders.
			/// </summary>
			public static string Connecting
			{
				get { return Resources.Agent_Connecting; }
			}
			public static string Initializing
			{
				get { return Resources.Agent_Initializing; }
			}

			/// <summary>
			/// Exists only to give the key Agent_RegisterHandler_Error the path
			/// Agent.RegisterHandler.Error.
			/// </summary>
			[global::System.CodeDom.Compiler.GeneratedCodeAttribute("TypedResx", "1.0.0.0")]
			[global::System.Diagnostics.DebuggerNonUserCode]
			public static class RegisterHandler
			{
				/// <summary>
				/// Two arguments, filling {0} and {1} in that order.
				/// </summary>
				public static string Error(object arg0, object arg1)
				{
					var args = new object[] {arg0, arg1};
					return string.Format(CultureInfo.CurrentCulture, Resources.Agent_RegisterHandler_Error, args);
				}
			}
			public static string RegisteringHandlers
			{
				get { return Resources.Agent_RegisteringHandlers; }
			}
			public static string Shutdown
			{
				get { return Resources.Agent_Shutdown; }
			}
			/// <summary>
			/// Started and Starting share a prefix but read separate keys and take different
			/// argument counts, two and three.
			/// </summary>
			public static string Started(object arg0, object arg1)
			{
				var args = new object[] {arg0, arg1};
				return string.Format(CultureInfo.CurrentCulture, Resources.Agent_Started, args);
			}
			/// <summary>
			/// The only helper in this file with three arguments, which fill {0}, {1} and {2}.
			/// </summary>
			public static string Starting(object arg0, object arg1, object arg2)
			{
				var args = new object[] {arg0, arg1, arg2};
				return string.Format(CultureInfo.CurrentCulture, Resources.Agent_Starting, args);
			}
			public static string Stopping(object arg0)
			{
				var args = new object[] {arg0};
				return string.Format(CultureInfo.CurrentCulture, Resources.Agent_Stopping, args);
			}
			/// <summary>
			/// Nested so that Agent_MonitorCompletion_Unresponsive is reached as
			/// Agent.MonitorCompletion.Unresponsive.
			/// </summary>
			[global::System.CodeDom.Compiler.GeneratedCodeAttribute("TypedResx", "1.0.0.0")]
			[global::System.Diagnostics.DebuggerNonUserCode]
			public static class MonitorCompletion
			{
				public static string Unresponsive(object arg0)
				{
					var args = new object[] {arg0};
					return string.Format(CultureInfo.CurrentCulture, Resources.Agent_MonitorCompletion_Unresponsive, args);
				}
			}
		}
		/// <summary>
		/// Holds only argument-free messages, returned as stored.
		/// </summary>
		[global::System.CodeDom.Compiler.GeneratedCodeAttribute("TypedResx", "1.0.0.0")]
		[global::System.Diagnostics.DebuggerNonUserCode]
		public static class ApplicationMessageBuilder
		{
			public static string SenderIdRequired
			{
				get { return Resources.ApplicationMessageBuilder_SenderIdRequired; }
			}
			public static string TopicRequired
			{
				get { return Resources.ApplicationMessageBuilder_TopicRequired; }
			}
		}

		/// <summary>
		/// Three members here are formatting methods and one is a property, so the call shapes
		/// differ within the group.
		/// </summary>
		[global::System.CodeDom.Compiler.GeneratedCodeAttribute("TypedResx", "1.0.0.0")]
		[global::System.Diagnostics.DebuggerNonUserCode]
		public static class ApplicationMessageExtensions
		{
			public static string ContentSerializerError(object arg0)
			{
				var args = new object[] {arg0};
				return string.Format(CultureInfo.CurrentCulture, Resources.ApplicationMessageExtensions_ContentSerializerError, args);
			}
			public static string ExceptionSerializerError(object arg0)
			{
				var args = new object[] {arg0};
				return string.Format(CultureInfo.CurrentCulture, Resources.ApplicationMessageExtensions_ExceptionSerializerError, args);
			}
			/// <summary>
			/// Exposed as a property, so callers receive the text without any placeholder
			/// substitution.
			/// </summary>
			public static string HeaderSerializerError
			{
				get { return Resources.ApplicationMessageExtensions_HeaderSerializerError; }
			}
			/// <summary>
			/// Takes two arguments, filling {0} and {1} in that order.
			/// </summary>
			public static string IncompatibleContentType(object arg0, object arg1)
			{
				var args = new object[] {arg0, arg1};
				return string.Format(CultureInfo.CurrentCulture, Resources.ApplicationMessageExtensions_IncompatibleContentType, args);
			}
		}

		/// <summary>
		/// InvalidType reads its own key, separate from StringSerializer.InvalidType, though the
		/// member names match.
		/// </summary>
		[global::System.CodeDom.Compiler.GeneratedCodeAttribute("TypedResx", "1.0.0.0")]
		[global::System.Diagnostics.DebuggerNonUserCode]
		public static class ExceptionSerializer
		{
			public static string InvalidType(object arg0)
			{
				var args = new object[] {arg0};
				return string.Format(CultureInfo.CurrentCulture, Resources.ExceptionSerializer_InvalidType, args);
			}
			/// <summary>
			/// Here Error is a class rather than a method, because the key
			/// ExceptionSerializer_Error_OriginalType has three segments.
			/// </summary>
			[global::System.CodeDom.Compiler.GeneratedCodeAttribute("TypedResx", "1.0.0.0")]
			[global::System.Diagnostics.DebuggerNonUserCode]
			public static class Error
			{
				public static string OriginalType(object arg0, object arg1)
				{
					var args = new object[] {arg0, arg1};
					return string.Format(CultureInfo.CurrentCulture, Resources.ExceptionSerializer_Error_OriginalType, args);
				}
			}
		}

		/// <summary>
		/// The two handler-error methods and the two registering methods each take one argument and
		/// read distinct keys.
		/// </summary>
		[global::System.CodeDom.Compiler.GeneratedCodeAttribute("TypedResx", "1.0.0.0")]
		[global::System.Diagnostics.DebuggerNonUserCode]
		public static class MessageHandlerManager
		{
			public static string MessageHandlerError(object arg0)
			{
				var args = new object[] {arg0};
				return string.Format(CultureInfo.CurrentCulture, Resources.MessageHandlerManager_MessageHandlerError, args);
			}
			public static string RegisteringMessageHandler(object arg0)
			{
				var args = new object[] {arg0};
				return string.Format(CultureInfo.CurrentCulture, Resources.MessageHandlerManager_RegisteringMessageHandler, args);
			}
			public static string RegisteringRequestHandler(object arg0)
			{
				var args = new object[] {arg0};
				return string.Format(CultureInfo.CurrentCulture, Resources.MessageHandlerManager_RegisteringRequestHandler, args);
			}
			public static string RequestHandlerError(object arg0)
			{
				var args = new object[] {arg0};
				return string.Format(CultureInfo.CurrentCulture, Resources.MessageHandlerManager_RequestHandlerError, args);
			}

			/// <summary>
			/// Register.Error reads MessageHandlerManager_Register_Error, which is a separate entry
			/// from the Register_Error key under Agent.
			/// </summary>
			[global::System.CodeDom.Compiler.GeneratedCodeAttribute("TypedResx", "1.0.0.0")]
			[global::System.Diagnostics.DebuggerNonUserCode]
			public static class Register
			{
				public static string Error(object arg0)
				{
					var args = new object[] {arg0};
					return string.Format(CultureInfo.CurrentCulture, Resources.MessageHandlerManager_Register_Error, args);
				}
			}
		}
		/// <summary>
		/// The largest group here, and every member except ClientStopped formats arguments. Members
		/// that share a name with MessagingReceiver read different keys, so editing one resource
		/// leaves the other class unchanged.
		/// </summary>
		[global::System.CodeDom.Compiler.GeneratedCodeAttribute("TypedResx", "1.0.0.0")]
		[global::System.Diagnostics.DebuggerNonUserCode]
		public static class MessagingClient
		{
			/// <summary>
			/// Reads MessagingClient_ClientStopped, not MessagingReceiver_ClientStopped.
			/// </summary>
			public static string ClientStopped
			{
				get { return Resources.MessagingClient_ClientStopped; }
			}
			/// <summary>
			/// The three Post helpers each take two arguments and read three separate keys.
			/// </summary>
			public static string PostCancelled(object arg0, object arg1)
			{
				var args = new object[] {arg0, arg1};
				return string.Format(CultureInfo.CurrentCulture, Resources.MessagingClient_PostCancelled, args);
			}
			public static string PostError(object arg0, object arg1)
			{
				var args = new object[] {arg0, arg1};
				return string.Format(CultureInfo.CurrentCulture, Resources.MessagingClient_PostError, args);
			}
			public static string PostTimeout(object arg0, object arg1)
			{
				var args = new object[] {arg0, arg1};
				return string.Format(CultureInfo.CurrentCulture, Resources.MessagingClient_PostTimeout, args);
			}
			/// <summary>
			/// PublishIncomplete and PublishReceiverError read different keys, although both take
			/// two arguments.
			/// </summary>
			public static string PublishIncomplete(object arg0, object arg1)
			{
				var args = new object[] {arg0, arg1};
				return string.Format(CultureInfo.CurrentCulture, Resources.MessagingClient_PublishIncomplete, args);
			}
			public static string PublishReceiverError(object arg0, object arg1)
			{
				var args = new object[] {arg0, arg1};
				return string.Format(CultureInfo.CurrentCulture, Resources.MessagingClient_PublishReceiverError, args);
			}
			public static string ReceivedResponse(object arg0, object arg1)
			{
				var args = new object[] {arg0, arg1};
				return string.Format(CultureInfo.CurrentCulture, Resources.MessagingClient_ReceivedResponse, args);
			}
			public static string ReceiverNotFound(object arg0, object arg1)
			{
				var args = new object[] {arg0, arg1};
				return string.Format(CultureInfo.CurrentCulture, Resources.MessagingClient_ReceiverNotFound, args);
			}
			public static string ReplyError(object arg0, object arg1)
			{
				var args = new object[] {arg0, arg1};
				return string.Format(CultureInfo.CurrentCulture, Resources.MessagingClient_ReplyError, args);
			}
			public static string SendError(object arg0, object arg1)
			{
				var args = new object[] {arg0, arg1};
				return string.Format(CultureInfo.CurrentCulture, Resources.MessagingClient_SendError, args);
			}
			/// <summary>
			/// The three Sending helpers share an arity of two, so passing arguments to the wrong
			/// one still compiles and only the text differs.
			/// </summary>
			public static string SendingMessage(object arg0, object arg1)
			{
				var args = new object[] {arg0, arg1};
				return string.Format(CultureInfo.CurrentCulture, Resources.MessagingClient_SendingMessage, args);
			}
			public static string SendingReply(object arg0, object arg1)
			{
				var args = new object[] {arg0, arg1};
				return string.Format(CultureInfo.CurrentCulture, Resources.MessagingClient_SendingReply, args);
			}
			public static string SendingRequest(object arg0, object arg1)
			{
				var args = new object[] {arg0, arg1};
				return string.Format(CultureInfo.CurrentCulture, Resources.MessagingClient_SendingRequest, args);
			}
			/// <summary>
			/// Unlike most members of this class, the Subscribe helpers take a single argument.
			/// </summary>
			public static string SubscribeError(object arg0)
			{
				var args = new object[] {arg0};
				return string.Format(CultureInfo.CurrentCulture, Resources.MessagingClient_SubscribeError, args);
			}
			public static string SubscribeIncomplete(object arg0)
			{
				var args = new object[] {arg0};
				return string.Format(CultureInfo.CurrentCulture, Resources.MessagingClient_SubscribeIncomplete, args);
			}
			public static string ThrowError(object arg0, object arg1)
			{
				var args = new object[] {arg0, arg1};
				return string.Format(CultureInfo.CurrentCulture, Resources.MessagingClient_ThrowError, args);
			}
			public static string ThrowingException(object arg0, object arg1)
			{
				var args = new object[] {arg0, arg1};
				return string.Format(CultureInfo.CurrentCulture, Resources.MessagingClient_ThrowingException, args);
			}
			/// <summary>
			/// One argument, in contrast to the two taken by the Throw helpers above.
			/// </summary>
			public static string UnderlyingClientDisconnected(object arg0)
			{
				var args = new object[] {arg0};
				return string.Format(CultureInfo.CurrentCulture, Resources.MessagingClient_UnderlyingClientDisconnected, args);
			}
		}

		/// <summary>
		/// Combines a property, two methods and two nested classes for keys that have a third
		/// segment.
		/// </summary>
		[global::System.CodeDom.Compiler.GeneratedCodeAttribute("TypedResx", "1.0.0.0")]
		[global::System.Diagnostics.DebuggerNonUserCode]
		public static class MessagingConnection
		{
			public static string ClientAlreadyConnected
			{
				get { return Resources.MessagingConnection_ClientAlreadyConnected; }
			}
			public static string ConnectionIncomplete(object arg0)
			{
				var args = new object[] {arg0};
				return string.Format(CultureInfo.CurrentCulture, Resources.MessagingConnection_ConnectionIncomplete, args);
			}
			public static string UnderlyingClientError(object arg0)
			{
				var args = new object[] {arg0};
				return string.Format(CultureInfo.CurrentCulture, Resources.MessagingConnection_UnderlyingClientError, args);
			}
			/// <summary>
			/// Groups one formatting method and two plain properties under the Disconnected
			/// segment.
			/// </summary>
			[global::System.CodeDom.Compiler.GeneratedCodeAttribute("TypedResx", "1.0.0.0")]
			[global::System.Diagnostics.DebuggerNonUserCode]
			public static class Disconnected
			{
				/// <summary>
				/// Only Error takes an argument, while Remote and Self return their text as stored.
				/// </summary>
				public static string Error(object arg0)
				{
					var args = new object[] {arg0};
					return string.Format(CultureInfo.CurrentCulture, Resources.MessagingConnection_Disconnected_Error, args);
				}
				public static string Remote
				{
					get { return Resources.MessagingConnection_Disconnected_Remote; }
				}
				public static string Self
				{
					get { return Resources.MessagingConnection_Disconnected_Self; }
				}
			}
			/// <summary>
			/// Named after the key segment, so it shares the name Dispose with the IDisposable
			/// method but holds only a message.
			/// </summary>
			[global::System.CodeDom.Compiler.GeneratedCodeAttribute("TypedResx", "1.0.0.0")]
			[global::System.Diagnostics.DebuggerNonUserCode]
			public static class Dispose
			{
				public static string Error
				{
					get { return Resources.MessagingConnection_Dispose_Error; }
				}
			}
		}

		/// <summary>
		/// Same member names as parts of MessagingClient, but each member here reads a key prefixed
		/// MessagingReceiver_.
		/// </summary>
		[global::System.CodeDom.Compiler.GeneratedCodeAttribute("TypedResx", "1.0.0.0")]
		[global::System.Diagnostics.DebuggerNonUserCode]
		public static class MessagingReceiver
		{
			public static string ClientStopped
			{
				get { return Resources.MessagingReceiver_ClientStopped; }
			}
			/// <summary>
			/// Each of the three one-argument methods in this class reads its own key.
			/// </summary>
			public static string SubscribeError(object arg0)
			{
				var args = new object[] {arg0};
				return string.Format(CultureInfo.CurrentCulture, Resources.MessagingReceiver_SubscribeError, args);
			}
			public static string SubscribeIncomplete(object arg0)
			{
				var args = new object[] {arg0};
				return string.Format(CultureInfo.CurrentCulture, Resources.MessagingReceiver_SubscribeIncomplete, args);
			}
			public static string UnderlyingClientDisconnected(object arg0)
			{
				var args = new object[] {arg0};
				return string.Format(CultureInfo.CurrentCulture, Resources.MessagingReceiver_UnderlyingClientDisconnected, args);
			}
			public static string UnsubscribeError(object arg0)
			{
				var args = new object[] {arg0};
				return string.Format(CultureInfo.CurrentCulture, Resources.MessagingReceiver_UnsubscribeError, args);
			}
		}

		/// <summary>
		/// Holds a single one-argument message for its key.
		/// </summary>
		[global::System.CodeDom.Compiler.GeneratedCodeAttribute("TypedResx", "1.0.0.0")]
		[global::System.Diagnostics.DebuggerNonUserCode]
		public static class RequestHandler
		{
			public static string WrongType(object arg0)
			{
				var args = new object[] {arg0};
				return string.Format(CultureInfo.CurrentCulture, Resources.RequestHandler_WrongType, args);
			}
		}

		/// <summary>
		/// Reads StringSerializer_InvalidType, separate from the ExceptionSerializer message of the
		/// same name.
		/// </summary>
		[global::System.CodeDom.Compiler.GeneratedCodeAttribute("TypedResx", "1.0.0.0")]
		[global::System.Diagnostics.DebuggerNonUserCode]
		public static class StringSerializer
		{
			public static string InvalidType(object arg0)
			{
				var args = new object[] {arg0};
				return string.Format(CultureInfo.CurrentCulture, Resources.StringSerializer_InvalidType, args);
			}
		}

		/// <summary>
		/// PingNotAck takes two arguments while PingAck and PingStarting take one.
		/// </summary>
		[global::System.CodeDom.Compiler.GeneratedCodeAttribute("TypedResx", "1.0.0.0")]
		[global::System.Diagnostics.DebuggerNonUserCode]
		public static class ClientMonitor
		{
			public static string PingAck(object arg0)
			{
				var args = new object[] {arg0};
				return string.Format(CultureInfo.CurrentCulture, Resources.ClientMonitor_PingAck, args);
			}
			/// <summary>
			/// The two arguments fill {0} and {1} in that order.
			/// </summary>
			public static string PingNotAck(object arg0, object arg1)
			{
				var args = new object[] {arg0, arg1};
				return string.Format(CultureInfo.CurrentCulture, Resources.ClientMonitor_PingNotAck, args);
			}
			public static string PingStarting(object arg0)
			{
				var args = new object[] {arg0};
				return string.Format(CultureInfo.CurrentCulture, Resources.ClientMonitor_PingStarting, args);
			}
		}
		/// <summary>
		/// Holds a single one-argument message, formatted like the others in this file.
		/// </summary>
		[global::System.CodeDom.Compiler.GeneratedCodeAttribute("TypedResx", "1.0.0.0")]
		[global::System.Diagnostics.DebuggerNonUserCode]
		public static class PingHandler
		{
			public static string Received(object arg0)
			{
				var args = new object[] {arg0};
				return string.Format(CultureInfo.CurrentCulture, Resources.PingHandler_Received, args);
			}
		}
	}
}
