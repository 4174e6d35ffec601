using System;
using System.IO;
using System.Threading;

namespace Platform.Utility.Streams
{
    /// <summary>
    /// A CancellableStream cancelled by the first NetworkDisconnected event after it is made.
    /// </summary>
    public class NetworkDisconnectionCancellationStream : CancellableStream
    {
        private readonly INetworkChangeEventSource _networkChanges;
        private readonly CancellationTokenSource _disconnected;

        public NetworkDisconnectionCancellationStream(Stream inner, INetworkChangeEventSource networkChanges)
            : this(inner, networkChanges, new CancellationTokenSource())
        {
        }

        /// <summary>
        /// The token source is created in the public constructor and passed through, so that its
        /// token can reach the base constructor.
        /// </summary>
        private NetworkDisconnectionCancellationStream(Stream inner, INetworkChangeEventSource networkChanges, CancellationTokenSource disconnected)
            : base(inner, disconnected.Token)
        {
            _networkChanges = networkChanges;
            _disconnected = disconnected;
            // Only disconnections after this subscription cancel the stream. Cancelling is
            // permanent, and reconnecting does not undo it.
            _networkChanges.NetworkDisconnected += NetworkDisconnectedEvent;
        }

        private void NetworkDisconnectedEvent(object sender, EventArgs args)
        {
            _disconnected.Cancel();
        }

        protected override void Dispose(bool disposing)
        {
            // Unsubscribing keeps the event source from holding this stream alive after disposal.
            if (disposing) _networkChanges.NetworkDisconnected -= NetworkDisconnectedEvent;
            base.Dispose(disposing);
        }
    }
}
