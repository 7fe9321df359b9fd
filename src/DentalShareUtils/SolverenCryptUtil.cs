using System;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using ICSharpCode.SharpZipLib.BZip2;
using log4net;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Paddings;
using Org.BouncyCastle.Crypto.Parameters;

namespace DentalShareUtils
{
    /// <summary>
    /// Packs an upload file: optional BZip2 compression, then AES-256 encryption.
    /// <para>
    /// Layout of the packaged file (all of it written by <see cref="Encode"/>):
    /// <code>
    /// offset 0      1 byte    format: (byte)DentalShareFileFormat (0 = SkipCompression,
    ///                         1 = BZip2_1M, 2 = BZip2_2M, 3 = BZip2_4M, 4 = BZip2_8M)
    /// offset 1      16 bytes  IV, random per file
    /// offset 17     rest      AES-256 / CBC / PKCS7 padding, key = the 32-byte file key,
    ///                         IV as above; the plain text is the source as it is
    ///                         (SkipCompression) or a standard BZip2 stream ("BZh" + block
    ///                         size digit) of the source: BZip2_1M = 300k blocks,
    ///                         BZip2_2M = 500k, BZip2_4M = 700k, BZip2_8M = 900k.
    /// </code>
    /// The ciphertext length is a multiple of 16 bytes and at least 16 (an empty plain
    /// text gives one padding block). Nothing secret is in the header.
    /// </para>
    /// </summary>
    public static class SolverenCryptUtil
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private const int IvLength = 16;
        private const int KeyLength = 32;
        private const int ReadBufferSize = 64 * 1024;

        /// <summary>
        /// Reads <paramref name="src"/> to its end and writes the packaged form to
        /// <paramref name="dst"/> (layout in the class comment). <paramref name="dst"/> is
        /// flushed but not closed; everything including the final cipher block has been
        /// written when this returns. <paramref name="onProgress"/> (may be null) is called
        /// after every block read with the bytes read from <paramref name="src"/> and the
        /// bytes written to <paramref name="dst"/> so far, and once more at the end; an
        /// exception it throws aborts the encoding and is passed on.
        /// </summary>
        public static void Encode(Stream src, Stream dst, DentalShareFileFormat format, byte[] key, OnProgress onProgress)
        {
            if (src == null)
                throw new ArgumentNullException("src");
            if (dst == null)
                throw new ArgumentNullException("dst");
            if (key == null)
                throw new ArgumentNullException("key");
            if (key.Length != KeyLength)
                throw new ArgumentException("AES-256 needs a key of " + KeyLength + " bytes, got " + key.Length, "key");

            int blockSize100k = GetBZip2BlockSize(format);

            byte[] iv = RandomNumberGenerator.GetBytes(IvLength);
            IBufferedCipher cipher = new PaddedBufferedBlockCipher(new CbcBlockCipher(new AesEngine()), new Pkcs7Padding());
            cipher.Init(true, new ParametersWithIV(new KeyParameter(key), iv));

            dst.WriteByte((byte)format);
            dst.Write(iv, 0, iv.Length);

            CipherSink sink = new CipherSink(cipher, dst, 1 + IvLength);
            BZip2OutputStream bzip = null;
            bool completed = false;
            try
            {
                Stream plain = sink;
                if (blockSize100k > 0)
                {
                    bzip = new BZip2OutputStream(sink, blockSize100k);
                    bzip.IsStreamOwner = false;
                    plain = bzip;
                }

                byte[] buffer = new byte[ReadBufferSize];
                long bytesRead = 0;
                int n;
                while ((n = src.Read(buffer, 0, buffer.Length)) > 0)
                {
                    plain.Write(buffer, 0, n);
                    bytesRead += n;
                    if (onProgress != null)
                        onProgress(bytesRead, sink.BytesWritten);
                }

                if (bzip != null)
                {
                    // ends the BZip2 stream (last block and trailer) into the sink; its
                    // dispose may swallow a write error, so the sink keeps it to rethrow
                    bzip.Dispose();
                    bzip = null;
                    sink.ThrowIfFailed();
                }
                sink.Finish();
                dst.Flush();
                completed = true;

                log.DebugFormat("Encoded {0} bytes as {1} into {2} bytes", bytesRead, format, sink.BytesWritten);
                if (onProgress != null)
                    onProgress(bytesRead, sink.BytesWritten);
            }
            finally
            {
                if (!completed)
                {
                    // aborted: nothing more may reach dst, not even from the BZip2 stream's
                    // own dispose or finalizer
                    sink.Abort();
                    if (bzip != null)
                    {
                        try
                        {
                            bzip.Dispose();
                        }
                        catch (Exception ex)
                        {
                            log.Debug("Ignored error closing the aborted compression", ex);
                        }
                    }
                }
            }
        }

        private static int GetBZip2BlockSize(DentalShareFileFormat format)
        {
            switch (format)
            {
                case DentalShareFileFormat.SkipCompression:
                    return 0;
                case DentalShareFileFormat.BZip2_1M:
                    return 3;
                case DentalShareFileFormat.BZip2_2M:
                    return 5;
                case DentalShareFileFormat.BZip2_4M:
                    return 7;
                case DentalShareFileFormat.BZip2_8M:
                    return 9;
                default:
                    throw new ArgumentOutOfRangeException("format", format, "Unknown file format");
            }
        }

        /// <summary>
        /// Write-only stream that encrypts what it gets and writes the cipher text to the
        /// destination; <see cref="Finish"/> writes the padded final block.
        /// </summary>
        private sealed class CipherSink : Stream
        {
            private readonly IBufferedCipher cipher;
            private readonly Stream dst;
            private byte[] outBuffer = new byte[0];
            private long bytesWritten;
            private bool closed;
            private ExceptionDispatchInfo failure;

            public CipherSink(IBufferedCipher cipher, Stream dst, long bytesWritten)
            {
                this.cipher = cipher;
                this.dst = dst;
                this.bytesWritten = bytesWritten;
            }

            /// <summary>Bytes written to the destination, header included.</summary>
            public long BytesWritten
            {
                get { return bytesWritten; }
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
                get { return !closed; }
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
                ThrowIfFailed();
                if (closed || count <= 0)
                    return;
                EnsureOutBuffer(cipher.GetUpdateOutputSize(count));
                int len = cipher.ProcessBytes(buffer, offset, count, outBuffer, 0);
                WriteOut(len);
            }

            public void Finish()
            {
                ThrowIfFailed();
                if (closed)
                    return;
                EnsureOutBuffer(cipher.GetOutputSize(0));
                int len = cipher.DoFinal(outBuffer, 0);
                WriteOut(len);
                closed = true;
            }

            public void Abort()
            {
                closed = true;
            }

            public void ThrowIfFailed()
            {
                if (failure != null)
                    failure.Throw();
            }

            public override void Flush()
            {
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

            private void EnsureOutBuffer(int size)
            {
                if (outBuffer.Length < size)
                    outBuffer = new byte[Math.Max(size, 2 * outBuffer.Length)];
            }

            private void WriteOut(int len)
            {
                if (len > 0)
                {
                    try
                    {
                        dst.Write(outBuffer, 0, len);
                    }
                    catch (Exception ex)
                    {
                        failure = ExceptionDispatchInfo.Capture(ex);
                        closed = true;
                        throw;
                    }
                    bytesWritten += len;
                }
            }
        }
    }
}
