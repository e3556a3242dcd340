namespace Xamarin.Messaging.Client.Properties
{
	using System;
	
	
	[global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "16.0.0.0")]
	[global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
	[global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
	internal class Resources
	{
		private static global::System.Resources.ResourceManager resourceMan;
		
		private static global::System.Globalization.CultureInfo resourceCulture;
		
		[global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
		internal Resources()
		{
		}
		
		[global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
		internal static global::System.Resources.ResourceManager ResourceManager
		{
			get
			{
				if (object.Equals(null, resourceMan)) {
					global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Xamarin.Messaging.Client.Properties.Resources", typeof(Resources).Assembly);
					resourceMan = temp;
				}
				return resourceMan;
			}
		}
		
		[global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
		internal static global::System.Globalization.CultureInfo Culture
		{
			get
			{
				return resourceCulture;
			}
			set
			{
				resourceCulture = value;
			}
		}
		
		internal static string Agent_Connecting
		{
			get
			{
				return ResourceManager.GetString("Agent_Connecting", resourceCulture);
			}
		}
		
		internal static string Agent_Initializing
		{
			get
			{
				return ResourceManager.GetString("Agent_Initializing", resourceCulture);
			}
		}
		
		internal static string Agent_MonitorCompletion_Unresponsive
		{
			get
			{
				return ResourceManager.GetString("Agent_MonitorCompletion_Unresponsive", resourceCulture);
			}
		}
		
		internal static string Agent_RegisterHandler_Error
		{
			get
			{
				return ResourceManager.GetString("Agent_RegisterHandler_Error", resourceCulture);
			}
		}
		
		internal static string Agent_RegisteringHandlers
		{
			get
			{
				return ResourceManager.GetString("Agent_RegisteringHandlers", resourceCulture);
			}
		}
		
		internal static string Agent_Shutdown
		{
			get
			{
				return ResourceManager.GetString("Agent_Shutdown", resourceCulture);
			}
		}
		
		internal static string Agent_Started
		{
			get
			{
				return ResourceManager.GetString("Agent_Started", resourceCulture);
			}
		}
		
		internal static string Agent_Starting
		{
			get
			{
				return ResourceManager.GetString("Agent_Starting", resourceCulture);
			}
		}
		
		internal static string Agent_Stopping
		{
			get
			{
				return ResourceManager.GetString("Agent_Stopping", resourceCulture);
			}
		}
		
		internal static string AgentConsoleRunner_ConnectFailed
		{
			get
			{
				return ResourceManager.GetString("AgentConsoleRunner_ConnectFailed", resourceCulture);
			}
		}
		
		internal static string AgentConsoleRunner_Error
		{
			get
			{
				return ResourceManager.GetString("AgentConsoleRunner_Error", resourceCulture);
			}
		}
		
		internal static string AgentConsoleRunner_Starting
		{
			get
			{
				return ResourceManager.GetString("AgentConsoleRunner_Starting", resourceCulture);
			}
		}
		
		internal static string ApplicationMessageBuilder_SenderIdRequired
		{
			get
			{
				return ResourceManager.GetString("ApplicationMessageBuilder_SenderIdRequired", resourceCulture);
			}
		}
		
		internal static string ApplicationMessageBuilder_TopicRequired
		{
			get
			{
				return ResourceManager.GetString("ApplicationMessageBuilder_TopicRequired", resourceCulture);
			}
		}
		
		internal static string ApplicationMessageExtensions_ContentSerializerError
		{
			get
			{
				return ResourceManager.GetString("ApplicationMessageExtensions_ContentSerializerError", resourceCulture);
			}
		}
		
		internal static string ApplicationMessageExtensions_ExceptionSerializerError
		{
			get
			{
				return ResourceManager.GetString("ApplicationMessageExtensions_ExceptionSerializerError", resourceCulture);
			}
		}
		
		internal static string ApplicationMessageExtensions_HeaderSerializerError
		{
			get
			{
				return ResourceManager.GetString("ApplicationMessageExtensions_HeaderSerializerError", resourceCulture);
			}
		}
		
		internal static string ApplicationMessageExtensions_IncompatibleContentType
		{
			get
			{
				return ResourceManager.GetString("ApplicationMessageExtensions_IncompatibleContentType", resourceCulture);
			}
		}
		
		internal static string ClientMonitor_PingAck
		{
			get
			{
				return ResourceManager.GetString("ClientMonitor_PingAck", resourceCulture);
			}
		}
		
		internal static string ClientMonitor_PingNotAck
		{
			get
			{
				return ResourceManager.GetString("ClientMonitor_PingNotAck", resourceCulture);
			}
		}
		
		internal static string ClientMonitor_PingStarting
		{
			get
			{
				return ResourceManager.GetString("ClientMonitor_PingStarting", resourceCulture);
			}
		}
		
		internal static string ExceptionSerializer_Error_OriginalType
		{
			get
			{
				return ResourceManager.GetString("ExceptionSerializer_Error_OriginalType", resourceCulture);
			}
		}
		
		internal static string ExceptionSerializer_InvalidType
		{
			get
			{
				return ResourceManager.GetString("ExceptionSerializer_InvalidType", resourceCulture);
			}
		}
		
		internal static string MessageHandlerManager_MessageHandlerError
		{
			get
			{
				return ResourceManager.GetString("MessageHandlerManager_MessageHandlerError", resourceCulture);
			}
		}
		
		internal static string MessageHandlerManager_Register_Error
		{
			get
			{
				return ResourceManager.GetString("MessageHandlerManager_Register_Error", resourceCulture);
			}
		}
		
		internal static string MessageHandlerManager_RegisteringMessageHandler
		{
			get
			{
				return ResourceManager.GetString("MessageHandlerManager_RegisteringMessageHandler", resourceCulture);
			}
		}
		
		internal static string MessageHandlerManager_RegisteringRequestHandler
		{
			get
			{
				return ResourceManager.GetString("MessageHandlerManager_RegisteringRequestHandler", resourceCulture);
			}
		}
		
		internal static string MessageHandlerManager_RequestHandlerError
		{
			get
			{
				return ResourceManager.GetString("MessageHandlerManager_RequestHandlerError", resourceCulture);
			}
		}
		
		internal static string MessagingClient_ClientStopped
		{
			get
			{
				return ResourceManager.GetString("MessagingClient_ClientStopped", resourceCulture);
			}
		}
		
		internal static string MessagingClient_PostCancelled
		{
			get
			{
				return ResourceManager.GetString("MessagingClient_PostCancelled", resourceCulture);
			}
		}
		
		internal static string MessagingClient_PostError
		{
			get
			{
				return ResourceManager.GetString("MessagingClient_PostError", resourceCulture);
			}
		}
		
		internal static string MessagingClient_PostTimeout
		{
			get
			{
				return ResourceManager.GetString("MessagingClient_PostTimeout", resourceCulture);
			}
		}
		
		internal static string MessagingClient_PublishIncomplete
		{
			get
			{
				return ResourceManager.GetString("MessagingClient_PublishIncomplete", resourceCulture);
			}
		}
		
		internal static string MessagingClient_PublishReceiverError
		{
			get
			{
				return ResourceManager.GetString("MessagingClient_PublishReceiverError", resourceCulture);
			}
		}
		
		internal static string MessagingClient_ReceivedResponse
		{
			get
			{
				return ResourceManager.GetString("MessagingClient_ReceivedResponse", resourceCulture);
			}
		}
		
		internal static string MessagingClient_ReceiverNotFound
		{
			get
			{
				return ResourceManager.GetString("MessagingClient_ReceiverNotFound", resourceCulture);
			}
		}
		
		internal static string MessagingClient_ReplyError
		{
			get
			{
				return ResourceManager.GetString("MessagingClient_ReplyError", resourceCulture);
			}
		}
		
		internal static string MessagingClient_SendError
		{
			get
			{
				return ResourceManager.GetString("MessagingClient_SendError", resourceCulture);
			}
		}
		
		internal static string MessagingClient_SendingMessage
		{
			get
			{
				return ResourceManager.GetString("MessagingClient_SendingMessage", resourceCulture);
			}
		}
		
		internal static string MessagingClient_SendingReply
		{
			get
			{
				return ResourceManager.GetString("MessagingClient_SendingReply", resourceCulture);
			}
		}
		
		internal static string MessagingClient_SendingRequest
		{
			get
			{
				return ResourceManager.GetString("MessagingClient_SendingRequest", resourceCulture);
			}
		}
		
		internal static string MessagingClient_SubscribeError
		{
			get
			{
				return ResourceManager.GetString("MessagingClient_SubscribeError", resourceCulture);
			}
		}
		
		internal static string MessagingClient_SubscribeIncomplete
		{
			get
			{
				return ResourceManager.GetString("MessagingClient_SubscribeIncomplete", resourceCulture);
			}
		}
		
		internal static string MessagingClient_ThrowError
		{
			get
			{
				return ResourceManager.GetString("MessagingClient_ThrowError", resourceCulture);
			}
		}
		
		internal static string MessagingClient_ThrowingException
		{
			get
			{
				return ResourceManager.GetString("MessagingClient_ThrowingException", resourceCulture);
			}
		}
		
		internal static string MessagingClient_UnderlyingClientDisconnected
		{
			get
			{
				return ResourceManager.GetString("MessagingClient_UnderlyingClientDisconnected", resourceCulture);
			}
		}
		
		internal static string MessagingConnection_ClientAlreadyConnected
		{
			get
			{
				return ResourceManager.GetString("MessagingConnection_ClientAlreadyConnected", resourceCulture);
			}
		}
		
		internal static string MessagingConnection_ConnectionIncomplete
		{
			get
			{
				return ResourceManager.GetString("MessagingConnection_ConnectionIncomplete", resourceCulture);
			}
		}
		
		internal static string MessagingConnection_Disconnected_Error
		{
			get
			{
				return ResourceManager.GetString("MessagingConnection_Disconnected_Error", resourceCulture);
			}
		}
		
		internal static string MessagingConnection_Disconnected_Remote
		{
			get
			{
				return ResourceManager.GetString("MessagingConnection_Disconnected_Remote", resourceCulture);
			}
		}
		
		internal static string MessagingConnection_Disconnected_Self
		{
			get
			{
				return ResourceManager.GetString("MessagingConnection_Disconnected_Self", resourceCulture);
			}
		}
		
		internal static string MessagingConnection_Dispose_Error
		{
			get
			{
				return ResourceManager.GetString("MessagingConnection_Dispose_Error", resourceCulture);
			}
		}
		
		internal static string MessagingConnection_UnderlyingClientError
		{
			get
			{
				return ResourceManager.GetString("MessagingConnection_UnderlyingClientError", resourceCulture);
			}
		}
		
		internal static string MessagingReceiver_ClientStopped
		{
			get
			{
				return ResourceManager.GetString("MessagingReceiver_ClientStopped", resourceCulture);
			}
		}
		
		internal static string MessagingReceiver_SubscribeError
		{
			get
			{
				return ResourceManager.GetString("MessagingReceiver_SubscribeError", resourceCulture);
			}
		}
		
		internal static string MessagingReceiver_SubscribeIncomplete
		{
			get
			{
				return ResourceManager.GetString("MessagingReceiver_SubscribeIncomplete", resourceCulture);
			}
		}
		
		internal static string MessagingReceiver_UnderlyingClientDisconnected
		{
			get
			{
				return ResourceManager.GetString("MessagingReceiver_UnderlyingClientDisconnected", resourceCulture);
			}
		}
		
		internal static string MessagingReceiver_UnsubscribeError
		{
			get
			{
				return ResourceManager.GetString("MessagingReceiver_UnsubscribeError", resourceCulture);
			}
		}
		
		internal static string PingHandler_Received
		{
			get
			{
				return ResourceManager.GetString("PingHandler_Received", resourceCulture);
			}
		}
		
		internal static string RequestHandler_WrongType
		{
			get
			{
				return ResourceManager.GetString("RequestHandler_WrongType", resourceCulture);
			}
		}
		
		internal static string StringSerializer_InvalidType
		{
			get
			{
				return ResourceManager.GetString("StringSerializer_InvalidType", resourceCulture);
			}
		}
	}
}
