using System;
using System.IO;
using System.Reactive.Linq;
using Amazon.Auth.Map;
using Amazon.Auth.Map.Mac;
using Platform.Utility.Streams;

namespace SolraBex.Utility
{
    public static class StreamExtensions
    {
        private static readonly NetworkChangeEventSource NetworkChanges = new NetworkChangeEventSource();

        public static Stream NetworkCancellableStream(this Stream src)
        {
            return new NetworkDisconnectionCancellationStream(src, NetworkChanges);
        }

        public static IObservable<long> NetworkCopyToObservable(this Stream src, Stream dest)
        {
            return Observable.Create<long>(async (obs, ct) =>
            {
                // The stream starts reporting from src.Position, so progress for a resumed copy
                // counts bytes already read; a network stream has no position and starts at 0.
                using (var wrs = new WriteReportingStream(dest.NetworkCancellableStream(), obs, src.CanSeek ? src.Position : 0))
                {
                    try
                    {
                        // Cancellation and network disconnects end up in OnError rather than being
                        // thrown to the subscriber.
                        await src.CopyToAsync(wrs, 81920, ct);
                        obs.OnCompleted();
                    }
                    catch (Exception ex)
                    {
                        obs.OnError(ex);
                    }
                }
            });
        }
    }
}
