/*
 * Builds and sends one multipart/form-data POST upload through HttpWebRequest. The constructor
 * logs the session in if needed, configures the request, and pre-builds the multipart preamble, in
 * which the fileId and resumeOn values are AES-CBC encrypted with the session key. The connection
 * opens lazily on first use of RequestStream, which writes that preamble. Callers then push data
 * with WriteBlock, close the body with FinishRequest and read the reply with GetResponseMsg.
 * Stopwatches shared across these calls track uptime, the time since the last write, and an early
 * estimate of buffered bytes and upload rate.
 */
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Utilities.Encoders;
using System;
using System.Diagnostics;
using System.Text;
using DentalShareUtils;
using System.Net;
using System.IO;
using DentalShareCommunication;
using System.Reflection;
using Org.BouncyCastle.Security;
using log4net;
using DentalShareService.Properties;

namespace DentalShareService
{
    internal class UploadRequest : IDisposable
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Multipart preamble built once in the constructor and sent when the connection opens,
        /// ahead of any file data.
        /// </summary>
        private readonly byte[] fileHeaderBytes;
        private readonly byte[] endBoundaryBytes;
        private readonly HttpWebRequest httpRequest;

        /// <summary>
        /// Stays null until the first write opens the connection; Started reports whether that has
        /// happened.
        /// </summary>
        private Stream reqStream;
        private Stopwatch upTime = new Stopwatch();
        /// <summary>
        /// Restarted after every write, so it measures the time since the previous write;
        /// AdjustCurrentRate uses it.
        /// </summary>
        private Stopwatch idleTime = new Stopwatch();
        private double currentRate;
        private long estimateBufferTime;
        private bool estimateBuffer = true;
        private long estimateUpRateTime;
        private bool estimateUpRate = true;
        private Stopwatch estimatewatch = new Stopwatch();
        private long estimatedBuffer;
        private long estimatedUpRate;
        private string fileId;
        private long resumePos;
        private long totalBytes;
        /// <summary>
        /// One cipher instance serves every field. DoFinal returns it to its initial key and IV, so
        /// each field is encrypted separately, and GetResponseMsg later re-initialises it for
        /// decryption.
        /// </summary>
        private IBufferedCipher aesCipher = CipherUtilities.GetCipher("AES/CBC/PKCS7PADDING");
        private SecureRandom random = new SecureRandom();
        private KeyParameter aesParams;
        private static readonly DentalShareService.Properties.Settings cfg = DentalShareService.Properties.Settings.Default;
        private static readonly DentalShareSettingsUtil dsCfg = DentalShareSettingsUtil.Instance;
        /// <summary>
        /// The first 250 ms after opening count as the buffer-filling window; the next 250 ms
        /// measure the rate.
        /// </summary>
        private static int cfgEstimationTimeBuffer = 250;
        private static int cfgEstimationTimeUpRate = 250;
        private int tooFastBytes = 0;

        private static string NewLine = Environment.NewLine;
        private static string MetaDataTemplate = "Content-Disposition: form-data; name=\"{0}\"" + NewLine + NewLine;
        private static string FileHeaderTemplate = "Content-Disposition: form-data; name=\"data\"; filename=\"{0}\"" + NewLine + NewLine;

        public UploadRequest(Session session, UploadJobData job)
        {
            // Tries one login if needed and gives up with an exception if the session is still not
            // logged in.
            if (!session.IsLoggedin) session.Login(true);
            if (!session.IsLoggedin) throw new ApplicationException("Session is not logged in!");

            string uploadUrl = session.UploadUrl;
            uploadUrl = Utils.AdjustToProxy(uploadUrl, cfg.UseLocalUploadProxy);
            httpRequest = (HttpWebRequest)WebRequest.Create(uploadUrl);
            // Current ticks in hex make the boundary differ between requests.
            string boundary = "#==solretor-data================" + DateTime.Now.Ticks.ToString("x") + "==#";
            httpRequest.Method = "POST";
            httpRequest.ContentType = "multipart/form-data; boundary=" + boundary;
            // In streamed mode the body goes out chunked without buffering. Otherwise
            // HttpWebRequest buffers the whole body in memory before sending it.
            httpRequest.SendChunked = session.SendDataStreamed;
            httpRequest.AllowWriteStreamBuffering = !session.SendDataStreamed;
            httpRequest.KeepAlive = session.HttpKeepAlive;
            // ReadWriteTimeout limits each stream read or write; Timeout covers GetRequestStream
            // and GetResponse.
            httpRequest.ReadWriteTimeout = 30 * 1000; // 30s
            httpRequest.Timeout = 600 * 1000; // 600s / 10 Min.
            httpRequest.ServicePoint.Expect100Continue = session.HttpExpect100Continue;
            if (httpRequest.Proxy != null) httpRequest.PreAuthenticate = true;
            if (Session.ProxyAuthHeader != null) httpRequest.Headers.Add(Session.ProxyAuthHeader.Headers);


            // Each part starts with a newline and a boundary line. The newline before the first
            // boundary lands in the multipart preamble.
            var boundaryString = NewLine + "--" + boundary + NewLine;

            // The key comes from the session's hex string. The IV is a fresh zero-filled array one
            // cipher block long.
            aesParams = new KeyParameter(Utils.HexStrToBytes(session.SessionAes));
            byte[] iv = new byte[aesCipher.GetBlockSize()];
            ICipherParameters cipherParams = new ParametersWithIV(aesParams, iv);
            aesCipher.Init(true, cipherParams);

            // Text goes through the writer and ciphertext straight into ms, so the writer must be
            // flushed before each raw write to keep the bytes in order.
            using (var ms = new MemoryStream())
            {
                using (StreamWriter sw = new StreamWriter(ms))
                {
                    sw.Write(boundaryString);
                    sw.Write(MetaDataTemplate, "sessionId");
                    sw.Write(session.SessionID);

                    sw.Write(boundaryString);
                    sw.Write(MetaDataTemplate, "fileId");
                    sw.Flush();

                    // Four random bytes are encrypted ahead of each value. ProcessBytes keeps
                    // fewer than a whole block buffered and then returns null, hence the check.
                    var out_bytes = aesCipher.ProcessBytes(random.GenerateSeed(4));
                    if (out_bytes != null)
                        ms.Write(out_bytes, 0, out_bytes.Length);

                    // DoFinal encrypts the random prefix plus the id with padding; for example, a
                    // 10-byte id gives 14 bytes, which pad to one 16-byte block.
                    out_bytes = aesCipher.DoFinal(Encoding.UTF8.GetBytes(job.UploadID));
                    ms.Write(out_bytes, 0, out_bytes.Length);

                    sw.Write(boundaryString);
                    sw.Write(MetaDataTemplate, "resumeOn");
                    sw.Flush();

                    out_bytes = aesCipher.ProcessBytes(random.GenerateSeed(4));
                    if (out_bytes != null)
                        ms.Write(out_bytes, 0, out_bytes.Length);

                    // The resume offset is sent as decimal text, encrypted the same way.
                    out_bytes = aesCipher.DoFinal(Encoding.UTF8.GetBytes(job.ResumeOffset.ToString()));
                    ms.Write(out_bytes, 0, out_bytes.Length);

                    sw.Write(boundaryString);
                    sw.Write(FileHeaderTemplate, "data");
                    sw.Flush();
                }

                // ToArray still works after disposing the writer has closed ms.
                fileHeaderBytes = ms.ToArray();
            }

            // Closing delimiter with the trailing dashes, written by FinishRequest.
            endBoundaryBytes = Encoding.UTF8.GetBytes(NewLine + "--" + boundary + "--");

            this.fileId = job.UploadID;
            this.resumePos = job.ResumeOffset;
        }



        public bool Started { get { return reqStream != null; } }
        public TimeSpan UpTime { get { return upTime.Elapsed; } }
        public TimeSpan IdleTime { get { return idleTime.Elapsed; } }
        /// <summary>
        /// Counts preamble plus data bytes over the whole uptime; for example, 1,048,576 bytes
        /// after 4 s gives 262,144 bytes/s.
        /// </summary>
        public double TotalRate
        {
            get
            {
                TimeSpan time = UpTime;
                if (time == TimeSpan.Zero) return 0.0;
                return totalBytes / time.TotalSeconds;
            }
        }
        public double CurrentRate { get { return this.currentRate; } }

        /// <summary>
        /// The rate is the bytes of this call divided by the time since the previous write; for
        /// example, 32,768 bytes after 0.1 s gives 327,680 bytes/s. When no time has elapsed, the
        /// previous rate is scaled by 1.2 instead of dividing by zero.
        /// </summary>
        private double AdjustCurrentRate(int bytes)
        {
            TimeSpan time = this.IdleTime;
            if (time == TimeSpan.Zero)
                this.currentRate *= 1.2;
            else
                this.currentRate = (bytes + tooFastBytes) / time.TotalSeconds;

            this.idleTime.Reset();
            this.idleTime.Start();
            return currentRate;
        }

        /// <summary>
        /// Opens the connection on first access: it starts the timers, gets the request stream,
        /// writes the preamble and seeds the byte totals with its length. Every later access
        /// returns the same stream.
        /// </summary>
        private Stream RequestStream
        {
            get
            {
                if (_disposed) throw new ObjectDisposedException(GetType().FullName);

                if (this.reqStream == null)
                {
                    log.Debug("Open upload connection to " + httpRequest.RequestUri.AbsoluteUri);
                    this.upTime.Start();
                    this.idleTime.Start();
                    this.reqStream = httpRequest.GetRequestStream();
                    this.estimatewatch.Start();

                    int count = this.fileHeaderBytes.Length;
                    this.reqStream.Write(this.fileHeaderBytes, 0, count);

                    this.estimatedBuffer = count;
                    totalBytes = count;
                    AdjustCurrentRate(count);

                    log.Debug("Starting upload of " + this.fileId + ", resuming at position " + this.resumePos +
                        ", data rate: " + (this.CurrentRate/1024.0).ToString("F") + " kB/s");
                }
                return reqStream;
            }
        }

        /// <summary>
        /// Opens the connection on the first call and then adds count to the running total used by
        /// the rate figures.
        /// </summary>
        public void WriteBlock(byte[] buffer, int offset, int count)
        {
            if (_disposed) throw new ObjectDisposedException(GetType().FullName);

            this.RequestStream.Write(buffer, offset, count);
            totalBytes += count;

            #region code for estimation of buffer size

            // While writes are still fast in the first window, the bytes accepted are taken as
            // buffer. The rate is then the bytes beyond that buffer per millisecond after the
            // window. Once 500 ms have passed, the buffer is reduced by what that rate would have
            // sent during the window, and the rate is recomputed over the whole time. For example,
            // with 400,000 bytes at 200 ms and 700,000 at 510 ms, the rate is 967,741 bytes/s and
            // the buffer drops to 206,452. The rate then stays about the same unless the clamp to
            // zero applies.
            if (estimateUpRate)
            {
                long watchelapsed = estimatewatch.ElapsedMilliseconds;
                if (estimateBuffer)
                {
                    if (watchelapsed <= cfgEstimationTimeBuffer)
                    {
                        estimateBufferTime = watchelapsed;
                        estimatedBuffer = totalBytes;
                    }
                    else
                        estimateBuffer = false;
                }

                estimateUpRateTime = watchelapsed - estimateBufferTime;
                if (estimateUpRateTime > 0)
                    estimatedUpRate = (totalBytes - estimatedBuffer) * 1000 / estimateUpRateTime;

                if (!estimateBuffer && (watchelapsed > (cfgEstimationTimeBuffer + cfgEstimationTimeUpRate)))
                {
                    estimatewatch.Stop();
                    estimateUpRate = false;

                    log.DebugFormat("Estimated buffer/rate/total/rate: {0} ({1}ms) / {2} ({3}ms) / {4}/{5:F0}", estimatedBuffer, estimateBufferTime, estimatedUpRate, estimateUpRateTime, totalBytes, TotalRate);
                    estimatedBuffer -= (estimatedUpRate * estimateBufferTime) / 1000;
                    if (estimatedBuffer < 0)
                        estimatedBuffer = 0;
                    // The divisor equals the elapsed time, which is over 500 ms here, so it cannot
                    // be zero.
                    estimatedUpRate = (totalBytes - estimatedBuffer) * 1000 / (estimateBufferTime + estimateUpRateTime);
                    log.DebugFormat("Adjusted  buffer/rate/total/rate: {0} ({1}ms) / {2} ({3}ms) / {4}/{5:F0}", estimatedBuffer, estimateBufferTime, estimatedUpRate, (estimateBufferTime + estimateUpRateTime), totalBytes, TotalRate);
                }
            }

            #endregion

            // Only the data bytes of this call count here, not the preamble.
            this.AdjustCurrentRate(count);
        }

        /// <summary>
        /// Must come after the last WriteBlock and before GetResponseMsg. If no block was written,
        /// the first RequestStream access here still opens the connection and sends the preamble.
        /// </summary>
        public void FinishRequest()
        {
            if (_disposed) throw new ObjectDisposedException(GetType().FullName);

            this.RequestStream.Write(endBoundaryBytes, 0, endBoundaryBytes.Length);
            this.RequestStream.Flush();
            this.RequestStream.Close();
            log.Debug("EndBoundary: " + endBoundaryBytes.Length + " bytes written / RequestStream closed");
        }

        public bool HaveResponse
        {
            get { return httpRequest.HaveResponse; }
        }

        /// <summary>
        /// Reads at most 10 KB of the reply and ignores anything beyond that. It stops both timers,
        /// so TotalRate and UpTime are fixed afterwards.
        /// </summary>
        public string GetResponseMsg()
        {
            if (_disposed) throw new ObjectDisposedException(GetType().FullName);

            var buf = new byte[10 * 1024];
            int n = 0, count = 0;

            var resp = httpRequest.GetResponse();
            using (var respStream = resp.GetResponseStream())
                while ((n < buf.Length) && ((count = respStream.Read(buf, n, buf.Length - n)) > 0))
                    n += count;

            this.upTime.Stop();
            this.idleTime.Stop();

            if (n > 0)
            {
                string response;

                // Replies of this content type are decrypted with the session key, and the first
                // four decrypted bytes are dropped. That is the same length as the random prefix
                // written before each encrypted request field.
                if (resp.ContentType == "application/solretor")
                {
                    aesCipher.Init(false, aesParams);
                    var dec = aesCipher.DoFinal(buf, 0, n);
                    response = Encoding.UTF8.GetString(dec, 4, dec.Length - 4);
                }
                else
                    response = Encoding.UTF8.GetString(buf, 0, n);

                log.Debug("Got response message, " + n + " bytes");

                return response;
            }
            else
            {
                log.Debug("No response message");
                // An empty string makes the UploadResult constructor throw, so callers must check
                // for it before parsing.
                return "";
            }
        }

        /// <summary>
        /// The finalizer passes false, so it touches no other managed objects.
        /// </summary>
        ~UploadRequest()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private bool _disposed = false;
        /// <summary>
        /// The flag makes repeated calls harmless. Afterwards RequestStream, WriteBlock,
        /// FinishRequest and GetResponseMsg throw ObjectDisposedException.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                _disposed = true;
                if (disposing && reqStream != null) reqStream.Dispose();
            }
        }
    }
}
