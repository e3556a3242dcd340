/*
 * Defines a disposable port forwarder that starts and stops local or remote forwards.
 */
using System;

namespace Xamarin.Messaging.Ssh
{
	public interface IPortForwarder : IDisposable
	{
		/// <summary>
		/// Only this overload takes no port and returns an int; the other overloads receive their
		/// port numbers from the caller.
		/// </summary>
		int StartForwardedPort (ForwardedPortType type = ForwardedPortType.Local);
		void StartForwardedPort (int port, ForwardedPortType type = ForwardedPortType.Local);
		void StartForwardedPort (int boundPort, int port, ForwardedPortType type = ForwardedPortType.Local);
		void StopForwardedPort (int port, ForwardedPortType type = ForwardedPortType.Local);
		void StopForwardedPort (int boundPort, int port, ForwardedPortType type = ForwardedPortType.Local);
	}
}
