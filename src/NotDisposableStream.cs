using System.IO;

namespace Transport
{
    /// <summary>
    ///     Wrapping stream which delegates all the calls (except Dispose) to the underlying stream.
    ///     Calls to the Dispose methods don't close underlying stream allowing its usage afterwards
    /// </summary>
    public sealed class NotDisposableStream : Stream
    {
        /// <summary>
        /// The wrapped stream is never closed by this class. Whoever passed it in still owns it.
        /// </summary>
        private readonly Stream _realStream;

        public NotDisposableStream(Stream realStream)
        {
            _realStream = realStream;
        }

        #region Not actually disposable overloads

        /// <summary>
        /// Nothing is called here, not even base.Dispose, so disposing a StreamWriter or
        /// StreamReader that wraps this stream leaves the real stream open and usable.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // as the whole point of this class is not to dispose anything
            // don't call anything here, even base.Dispose(disposing)
        }

        #endregion

        #region Delegated methods

        public override void Flush()
        {
            _realStream.Flush();
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            return _realStream.Seek(offset, origin);
        }

        public override void SetLength(long value)
        {
            _realStream.SetLength(value);
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            return _realStream.Read(buffer, offset, count);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            _realStream.Write(buffer, offset, count);
        }

        #endregion

        #region Delegated properties

        public override bool CanRead
        {
            get { return _realStream.CanRead; }
        }

        public override bool CanSeek
        {
            get { return _realStream.CanSeek; }
        }

        public override bool CanWrite
        {
            get { return _realStream.CanWrite; }
        }

        public override long Length
        {
            get { return _realStream.Length; }
        }

        public override long Position
        {
            get { return _realStream.Position; }
            set { _realStream.Position = value; }
        }

        #endregion
    }
}
