using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Utility.Streams
{
    /// <summary>
    /// Passes every call to the wrapped stream; the streams below override what they watch.
    /// Disposing it disposes the wrapped stream.
    /// </summary>
    public abstract class DelegatingStream : Stream
    {
        protected readonly Stream Inner;

        protected DelegatingStream(Stream inner)
        {
            Inner = inner;
        }

        /// <summary>
        /// Capabilities are the inner stream's, so a wrapper over an unseekable stream is
        /// unseekable too.
        /// </summary>
        public override bool CanRead { get { return Inner.CanRead; } }
        public override bool CanSeek { get { return Inner.CanSeek; } }
        public override bool CanWrite { get { return Inner.CanWrite; } }
        public override long Length { get { return Inner.Length; } }

        public override long Position
        {
            get { return Inner.Position; }
            set { Inner.Position = value; }
        }

        public override void Flush()
        {
            Inner.Flush();
        }

        public override Task FlushAsync(CancellationToken cancellationToken)
        {
            return Inner.FlushAsync(cancellationToken);
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            return Inner.Seek(offset, origin);
        }

        public override void SetLength(long value)
        {
            Inner.SetLength(value);
        }

        /// <summary>
        /// Read and ReadAsync each forward on their own, so a subclass watching reads must override
        /// both. The same holds for Write and WriteAsync.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            return Inner.Read(buffer, offset, count);
        }

        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            return Inner.ReadAsync(buffer, offset, count, cancellationToken);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            Inner.Write(buffer, offset, count);
        }

        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            return Inner.WriteAsync(buffer, offset, count, cancellationToken);
        }

        protected override void Dispose(bool disposing)
        {
            // Inner is disposed only from Dispose, never from a finalizer, where it may already
            // have been finalized.
            if (disposing) Inner.Dispose();
            base.Dispose(disposing);
        }
    }
}
