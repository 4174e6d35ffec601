using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Utility.Streams
{
    /// <summary>
    /// After every write, tells the observer how far the copy has come: the start position plus
    /// all bytes written so far.
    /// </summary>
    public class WriteReportingStream : DelegatingStream
    {
        private readonly IObserver<long> _observer;
        private long _position;

        public WriteReportingStream(Stream inner, IObserver<long> observer, long startPosition)
            : base(inner)
        {
            _observer = observer;
            _position = startPosition;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            base.Write(buffer, offset, count);
            _observer.OnNext(_position += count);
        }

        public override async Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            await base.WriteAsync(buffer, offset, count, cancellationToken).ConfigureAwait(false);
            _observer.OnNext(_position += count);
        }
    }
}
