using System;
using System.IO;
using System.Security.Cryptography;

namespace DentalShareUtils
{
    /// <summary>
    /// Write-only stream that feeds every written block to <see cref="HashAlgorithm.TransformBlock"/>
    /// and then writes it through to the inner stream (counting it as <see cref="CounterStream"/>
    /// does). The caller finishes the hash with <see cref="HashAlgorithm.TransformFinalBlock"/>
    /// itself. Disposing it does not close the inner stream.
    /// </summary>
    public class HashStream : CounterStream
    {
        private readonly HashAlgorithm hash;

        public HashStream(Stream inner, HashAlgorithm hash)
            : base(inner)
        {
            if (hash == null)
                throw new ArgumentNullException("hash");
            this.hash = hash;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            if (count > 0)
                hash.TransformBlock(buffer, offset, count, null, 0);
            base.Write(buffer, offset, count);
        }

        public override void Write(ReadOnlySpan<byte> buffer)
        {
            byte[] copy = buffer.ToArray();
            Write(copy, 0, copy.Length);
        }
    }
}
