using System;
using System.Linq;
using System.IO;
using System.Diagnostics;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using DentalShareService.Properties;
using DentalShareUtils;
using DentalShareCommunication;
using log4net;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;

namespace DentalShareService
{
	/// <summary>
	/// Wrapper for uploading a <see cref="UploadJobData"/> to a <see cref="Session"/>.
	/// @member Timeout Current upload timeout
	/// @member UpTime Time spend for upload
	/// @member IsCompleted Whether upload finished by timeout or cancellation
	/// @member IsSuccsedded Whether upload finished succsessfully and got a response message
	/// </summary>
	internal class UploadRequest : IDisposable
	{
		private readonly HttpClient httpClient;
		private readonly MultipartFormDataContent msgContent;
		private readonly HttpRequestMessage httpRequestMessage;

		private Task<HttpResponseMessage> responseTask = null;
		private UploadResult uploadResult = null;
		private readonly object lockToken = new object();
		private string fileId;
		private long resumePos;
		private KeyParameter aesParams;
		private IBufferedCipher aesCipher = CipherUtilities.GetCipher("AES/CBC/PKCS7PADDING");
		private SecureRandom random = new SecureRandom();

		private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
		private static readonly Settings cfg = Settings.Default;
		private static readonly DentalShareSettingsUtil dsCfg = DentalShareSettingsUtil.Instance;
		private static readonly TimeSpan timeout = TimeSpan.FromSeconds(600);

		public TimeSpan Timeout { get { return timeout; } }
		public TimeSpan UpTime { get { return upTime.Elapsed; } }
		public bool IsCompleted { get { return responseTask?.IsCompleted ?? false; } }
		public bool IsSuccseeded { get { return responseTask?.IsCompletedSuccessfully ?? false; } }

		private readonly CancellationTokenSource cancelTokenSrc = new CancellationTokenSource();
		private Stopwatch upTime = new Stopwatch();


		/// <summary>
		/// Before sending request check session status.
		/// </summary>
		/// <param name="session">The <see cref="Session"/> to use.</param>
		/// <param name="job">The <see cref="UploadJobData"/> to pack and upload.</param>
		/// <param name="content">A <paramref name="job"/> packed <see cref="Stream"/></param>
		/// <param name="bufferSize">Bytes per block to send</param>
		public UploadRequest(Session session, UploadJobData job, Stream content, int bufferSize)
		{
			if (!session.IsLoggedin)
				session.Login(true);

			if (!session.IsLoggedin)
				throw new ApplicationException("Session is not logged in!");

			// The cipher must be initialised here, before the content initializer below encrypts
			// fileId and resumeOn with it.
			InitCipher(session.SessionAes);

			httpClient = Session.HttpClient;

			var url = session.UploadUrl;

			// The current tick count in hex makes the multipart boundary differ between requests.
			var boundary = "==solretor-data================" + DateTime.Now.Ticks.ToString("x") + "==";

			// Both encrypted fields share aesCipher; each DoFinal resets it to its initial state,
			// so fileId and resumeOn are encrypted independently.
			msgContent = new MultipartFormDataContent(boundary)
				{
					{ new StringContent(session.SessionID), "sessionId" },
					{ new ByteArrayContent(EncryptSeededValue(aesCipher, job.UploadID)), "fileId" },
					{ new ByteArrayContent(EncryptSeededValue(aesCipher, job.ResumeOffset.ToString())), "resumeOn" },
					{ new StreamContent(content, bufferSize), "data", "data" }
				};

			httpRequestMessage = new HttpRequestMessage(HttpMethod.Post, url);
			httpRequestMessage.Content = msgContent;

			httpRequestMessage.Headers.ExpectContinue = session.HttpExpect100Continue;
			httpRequestMessage.Headers.ConnectionClose = !session.HttpKeepAlive;

			httpRequestMessage.SetTimeout(Timeout);

			fileId = job.UploadID;
			resumePos = job.ResumeOffset;
		}

		/// <summary>
		/// Try to create a en/decryption cypher with <paramref name="sessionAes"/>,
		/// </summary>>
		/// <param name="sessionAes">The session related base key.</param>
		private void InitCipher(string sessionAes)
		{
			aesParams = new KeyParameter(Utils.HexStrToBytes(sessionAes));
			// The IV is all zero bytes, so encrypted values differ per call only because of the
			// random seed prefix added in EncryptSeededValue.
			var aesIv = new byte[aesCipher.GetBlockSize()];
			ICipherParameters aesCipherParams = new ParametersWithIV(aesParams, aesIv);
			aesCipher.Init(true, aesCipherParams);
		}

		/// <summary>
		/// Prefix the data with 4 random seed bytes, so that the encrypted
		/// value changes on each call.
		/// </summary>
		/// <param name="value">The value to encrypt.</param>
		/// <returns>The seeded and then encrypted data.</returns>
		private byte[] EncryptSeededValue(IBufferedCipher aesCipher, string value) 
		{		
			// A 4-byte seed is shorter than one AES block, so ProcessBytes usually buffers it and
			// returns null; DoFinal then emits seed and value together, still seed first.
			byte[] head = aesCipher.ProcessBytes(random.GenerateSeed(4));
			byte[] body = aesCipher.DoFinal(System.Text.Encoding.UTF8.GetBytes(value));

			if (head != null) {
				return head.Concat(body).ToArray();
			}
			else {
				return body; 
			}
		}

		/// <summary>
		/// Start the assosiated <see cref="HttpRequestMessage"/> on the <see cref="HttpClient"/>.
		/// </summary>
		/// <returns>The resposne task.</returns>
		public Task<HttpResponseMessage> Run()
		{
			if (_disposed)
				throw new ObjectDisposedException(this.GetType().FullName);

			// The lock makes Run idempotent: only the first call sends; later calls return the
			// same task.
			lock (lockToken) {
				if (responseTask == null) {
					log.Debug("Open upload connection to " + httpRequestMessage.RequestUri.AbsoluteUri);
					log.Debug("Starting upload of " + fileId + ", resuming at position " + resumePos.ToString());
					this.upTime.Start();
					// ResponseContentRead makes the task complete only once the whole response
					// body is buffered.
					responseTask = httpClient.SendAsync(httpRequestMessage, HttpCompletionOption.ResponseContentRead, cancelTokenSrc.Token);
				}
			}
			return responseTask;
		}

		/// <summary>
		/// Cancel the assosiated <see cref="HttpRequestMessage"/> on the <see cref="HttpClient"/>.
		/// </summary>
		public void Cancel()
		{
			if (_disposed)
				throw new ObjectDisposedException(this.GetType().FullName);

			if (responseTask != null && !responseTask.IsCompleted) {

				log.Debug("Cancel UploadRequest");
				cancelTokenSrc.Cancel();
				// The empty continuation waits for the send to end without rethrowing its
				// cancellation or failure.
				responseTask.ContinueWith(t => { }).Wait();
				log.Debug("UploadRequest canceled");
			}
		}

		/// <summary>
		/// Get the result of the <see cref="HttpRequestMessage"/>
		/// Start if not started yet. Stop if not already stopped.
		/// </summary>
		/// <returns>The uload result.</returns>
		public UploadResult GetResult()
		{
			if (_disposed)
				throw new ObjectDisposedException(this.GetType().FullName);

			lock (lockToken) {
				// The result is built once and cached; later calls return the same object.
				if (uploadResult != null) {
					return uploadResult;
				}

				if (responseTask == null)
					Run();

				// A canceled or failed send surfaces here as an AggregateException from Wait or
				// Result.
				if (!responseTask.IsCompleted)
					responseTask.Wait();
				else
					log.Debug("responseTask was " + responseTask.Status.ToString());

				var result = responseTask.Result;

				// 10 << 10 = 10240 bytes; any response body beyond that is cut off.
				var respBuf = new byte[10 << 10];

				int respLen = 0;
				int n = 0;
				
				using (var stream = result.Content.ReadAsStream()) {
					// Reads until the buffer is full or the stream ends, since one Read may return
					// fewer bytes.
					while ((respLen < respBuf.Length) && ((n = stream.Read(respBuf, respLen, respBuf.Length - respLen)) > 0))
						respLen += n;
				}

				upTime.Stop();

				string message = string.Empty;
				if (respLen > 0) {
					if (result.Content.Headers.ContentType.MediaType == "application/solretor") {
						// Encrypted responses start with a 4-byte seed after decryption, mirroring
						// EncryptSeededValue, which is skipped when decoding.
						aesCipher.Init(false, aesParams);
						byte[] decBuf = aesCipher.DoFinal(respBuf, 0, respLen);
						message = System.Text.Encoding.UTF8.GetString(decBuf, 4, decBuf.Length - 4);
					}
					else
						message = System.Text.Encoding.UTF8.GetString(respBuf, 0, respLen);
					log.Debug("Got response message, " + respLen.ToString() + " bytes");
				}
				else
					log.Debug("No response message");

				return uploadResult = new UploadResult(result.StatusCode, result.ReasonPhrase, message);
			}
		}

		#region Dispose
		/// <summary>
		/// The finalizer only sets the disposed flag and leaves managed objects alone.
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
		protected virtual void Dispose(bool disposing)
		{
			if (!_disposed) {
				_disposed = true;
				if (disposing) {
					// Task.Dispose throws on a task that is not complete, so only finished tasks
					// are disposed.
					if (responseTask != null && responseTask.IsCompleted)
						responseTask.Dispose();

					if (msgContent != null)
						msgContent.Dispose();

					if (httpRequestMessage != null)
						httpRequestMessage.Dispose();
				}
			}
		}
		#endregion
	}
}
