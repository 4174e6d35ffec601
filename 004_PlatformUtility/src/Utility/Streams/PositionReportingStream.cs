/*
 * Wraps a stream and publishes the inner stream's position as an observable after each synchronous
 * or async read and write finishes, then signals completion on disposal. Subscribe hands observers
 * straight to one Subject, so each observer sees only positions pushed after it subscribed. Those
 * values arrive on the thread that did the I/O, before that call returns.
 */
using System;
using System.IO;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Utility.Streams
{
    /// <summary>
    /// Reports the wrapped stream's position after every read and write; completes when disposed.
    /// </summary>
    public class PositionReportingStream : DelegatingStream, IObservable<long>
    {
        private readonly Subject<long> _positions = new Subject<long>();

        public PositionReportingStream(Stream inner)
            : base(inner)
        {
        }

        public IDisposable Subscribe(IObserver<long> observer)
        {
            return _positions.Subscribe(observer);
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            var bytesRead = base.Read(buffer, offset, count);
            // The position is sampled after the read, so reading 100 bytes from position 0 reports
            // 100. A read at end of stream returns 0 and reports the unchanged position again.
            _positions.OnNext(Inner.Position);
            return bytesRead;
        }

        public override async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            var bytesRead = await base.ReadAsync(buffer, offset, count, cancellationToken).ConfigureAwait(false);
            _positions.OnNext(Inner.Position);
            return bytesRead;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            base.Write(buffer, offset, count);
            _positions.OnNext(Inner.Position);
        }

        public override async Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            await base.WriteAsync(buffer, offset, count, cancellationToken).ConfigureAwait(false);
            _positions.OnNext(Inner.Position);
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            // Observers are completed only after the base has disposed, and a finalizer call
            // (disposing false) leaves the Subject alone.
            if (disposing) _positions.OnCompleted();
        }
    }
}
