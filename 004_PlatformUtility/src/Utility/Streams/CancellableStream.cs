using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Utility.Streams
{
    /// <summary>
    /// Once the token is cancelled, every read and write throws OperationCanceledException; an
    /// asynchronous one already under way is cancelled too.
    /// </summary>
    public class CancellableStream : DelegatingStream
    {
        private readonly CancellationToken _token;

        public CancellableStream(Stream inner, CancellationToken token)
            : base(inner)
        {
            _token = token;
        }

        /// <summary>
        /// The token is checked once, before the call, so a synchronous read already blocking in
        /// the inner stream is not interrupted. Seek, Flush and the other members never check it.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            _token.ThrowIfCancellationRequested();
            return base.Read(buffer, offset, count);
        }

        public override async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            // The linked source is disposed after the await, so it lives only as long as this one
            // call.
            using (var linked = CancellationTokenSource.CreateLinkedTokenSource(_token, cancellationToken))
            {
                // Throws before reaching the inner stream if either token is already cancelled.
                linked.Token.ThrowIfCancellationRequested();
                return await base.ReadAsync(buffer, offset, count, linked.Token).ConfigureAwait(false);
            }
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            _token.ThrowIfCancellationRequested();
            base.Write(buffer, offset, count);
        }

        public override async Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            using (var linked = CancellationTokenSource.CreateLinkedTokenSource(_token, cancellationToken))
            {
                linked.Token.ThrowIfCancellationRequested();
                await base.WriteAsync(buffer, offset, count, linked.Token).ConfigureAwait(false);
            }
        }
    }
}
