using System;
using System.IO;
using System.Security.Cryptography;

namespace DentalShareUtils
{
    /// <summary>
    /// Write-only stream that feeds every written block to <see cref="HashAlgorithm.TransformBlock"/>
    /// and then writes it through to the inner stream. The caller finishes the hash with
    /// <see cref="HashAlgorithm.TransformFinalBlock"/> itself. Disposing it does not close the
    /// inner stream.
    /// </summary>
    public class HashStream : Stream
    {
        private readonly Stream inner;
        private readonly HashAlgorithm hash;

        public HashStream(Stream inner, HashAlgorithm hash)
        {
            if (inner == null)
                throw new ArgumentNullException("inner");
            if (hash == null)
                throw new ArgumentNullException("hash");
            this.inner = inner;
            this.hash = hash;
        }

        public override bool CanRead
        {
            get { return false; }
        }

        public override bool CanSeek
        {
            get { return false; }
        }

        public override bool CanWrite
        {
            get { return true; }
        }

        public override long Length
        {
            get { throw new NotSupportedException(); }
        }

        public override long Position
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            if (count > 0)
                hash.TransformBlock(buffer, offset, count, null, 0);
            inner.Write(buffer, offset, count);
        }

        public override void Flush()
        {
            inner.Flush();
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }
    }
}
