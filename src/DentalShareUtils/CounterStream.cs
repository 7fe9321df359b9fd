/*
 * Stream wrapper for code that must know how many bytes it produced while writing them elsewhere.
 * Both Write overloads forward to the inner stream and then add to one running total, and Flush
 * passes straight through. Read, Seek, SetLength, Length and Position all throw
 * NotSupportedException.
 */
using System;
using System.IO;

namespace DentalShareUtils
{
    /// <summary>
    /// Write-only stream that writes through to another stream and counts the bytes written.
    /// Disposing it does not close the inner stream.
    /// </summary>
    public class CounterStream : Stream
    {
        private readonly Stream inner;
        /// <summary>
        /// This is a long, so totals past the int range do not overflow, and it is updated with a
        /// plain addition that no lock guards.
        /// </summary>
        private long totalBytesWritten;

        public CounterStream(Stream inner)
        {
            // A null inner stream fails here, at construction, and not on the first write.
            if (inner == null)
                throw new ArgumentNullException("inner");
            this.inner = inner;
        }

        /// <summary>Number of bytes written through this stream.</summary>
        public long TotalBytesWritten
        {
            get { return totalBytesWritten; }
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
            // Length is refused because nothing is buffered or seekable here; TotalBytesWritten
            // gives the amount written.
            get { throw new NotSupportedException(); }
        }

        public override long Position
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            // The count is added only after the inner write returns, so a write that throws leaves
            // the total unchanged; writing 10 bytes from offset 4 adds 10, not 14.
            inner.Write(buffer, offset, count);
            totalBytesWritten += count;
        }

        public override void Write(ReadOnlySpan<byte> buffer)
        {
            inner.Write(buffer);
            // Span writes are counted by their length, so both write paths keep one consistent
            // total.
            totalBytesWritten += buffer.Length;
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
