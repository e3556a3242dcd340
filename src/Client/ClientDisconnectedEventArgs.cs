/*
 * Carries the reason for a client disconnection and an optional message, which stays null when
 * none is given.
 */
using System;

namespace Xamarin.Messaging.Client
{
    public class ClientDisconnectedEventArgs : EventArgs
    {
        public ClientDisconnectedEventArgs(ClientDisconnectedReason reason, string message = null)
        {
            Reason = reason;
            Message = message;
        }

        public ClientDisconnectedReason Reason { get; private set; }

        public string Message { get; private set; }
    }
}
