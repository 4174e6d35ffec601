/*
 * Wraps a stream and raises an event with the byte count of each synchronous or async read, after
 * the read finishes and before the count returns to the caller. Writes are not reported here.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Utility.Streams
{
    /// <summary>
    /// Raises BytesRead with the count of every read, zero-byte reads included.
    /// </summary>
    public class ReadReportingStream : DelegatingStream
    {
        public event Action<int> BytesRead;

        public ReadReportingStream(Stream inner)
            : base(inner)
        {
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            return Report(base.Read(buffer, offset, count));
        }

        public override async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            return Report(await base.ReadAsync(buffer, offset, count, cancellationToken).ConfigureAwait(false));
        }

        private int Report(int bytesRead)
        {
            // Copying the delegate first means a handler removed on another thread, between the
            // check and the call, cannot cause a call through null.
            var handler = BytesRead;
            if (handler != null) handler(bytesRead);
            return bytesRead;
        }
    }
}
