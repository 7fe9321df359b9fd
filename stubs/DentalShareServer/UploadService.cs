// Stand-in for the remote file server's chunk upload URL (POST /upload): a multipart form of
// sessionId (plain), fileId and resumeOn (AES/CBC/PKCS7, session key, zero IV, over 4 random
// seed bytes + the UTF-8 value) and data (the chunk), answered with "key=value" text lines.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Logging;
using Microsoft.Net.Http.Headers;

namespace DentalShareServer
{
    public class UploadService
    {
        public const string Path = "/upload";

        private readonly DataStore store;
        private readonly ILogger log;

        public UploadService(DataStore store, ILogger log)
        {
            this.store = store;
            this.log = log;
        }

        public async Task Handle(HttpContext ctx)
        {
            string answer;
            try
            {
                answer = await Receive(ctx);
            }
            catch (Exception e) when (!(e is OperationCanceledException) && !(e is IOException))
            {
                log.LogWarning("Upload failed: {Message}", e.Message);
                answer = Answer(null, "ServerCatchAll", "Retry", -1, e.Message);
            }
            ctx.Response.StatusCode = 200;
            ctx.Response.ContentType = "text/plain; charset=utf-8";
            await ctx.Response.WriteAsync(answer);
        }

        private static string Answer(string id, string rc, string cc, long held, string message)
        {
            StringBuilder sb = new StringBuilder();
            if (id != null)
                sb.Append("id=").Append(id).Append("\r\n");
            sb.Append("rc=").Append(rc).Append("\r\n");
            sb.Append("cc=").Append(cc).Append("\r\n");
            if (held >= 0)
            {
                sb.Append("resumeOn=").Append(held).Append("\r\n");
                sb.Append("fileLength=").Append(held).Append("\r\n");
            }
            if (!string.IsNullOrEmpty(message))
                sb.Append("message=").Append(message).Append("\r\n");
            return sb.ToString();
        }

        private static string DecryptSeeded(byte[] key, byte[] value)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = key;
                byte[] plain = aes.DecryptCbc(value, new byte[16], PaddingMode.PKCS7);
                if (plain.Length < 4)
                    throw new CryptographicException("seed missing");
                return Encoding.UTF8.GetString(plain, 4, plain.Length - 4);
            }
        }

        private async Task<string> Receive(HttpContext ctx)
        {
            MediaTypeHeaderValue contentType;
            if (!MediaTypeHeaderValue.TryParse(ctx.Request.ContentType, out contentType)
                || !contentType.MediaType.Equals("multipart/form-data", StringComparison.OrdinalIgnoreCase))
                return Answer(null, "ClientSentNoMultiPart", "Stop", -1, "multipart/form-data expected");
            string boundary = HeaderUtilities.RemoveQuotes(contentType.Boundary).Value;
            MultipartReader reader = new MultipartReader(boundary, ctx.Request.Body);

            Dictionary<string, byte[]> fields = new Dictionary<string, byte[]>();
            MultipartSection section;
            while ((section = await reader.ReadNextSectionAsync(ctx.RequestAborted)) != null)
            {
                ContentDispositionHeaderValue disposition;
                if (!ContentDispositionHeaderValue.TryParse(section.ContentDisposition, out disposition))
                    return Answer(null, "ClientSentInvalidMultiPart", "Stop", -1, "no content disposition");
                string name = HeaderUtilities.RemoveQuotes(disposition.Name).Value;
                if (name == "data")
                    return await ReceiveData(fields, section.Body, ctx);
                using (MemoryStream buffer = new MemoryStream())
                {
                    await section.Body.CopyToAsync(buffer, ctx.RequestAborted);
                    fields[name] = buffer.ToArray();
                }
            }
            return Answer(null, "ClientMissedMandatoryParameter", "Stop", -1, "data missing");
        }

        private async Task<string> ReceiveData(Dictionary<string, byte[]> fields, Stream data, HttpContext ctx)
        {
            if (!fields.ContainsKey("sessionId") || !fields.ContainsKey("fileId") || !fields.ContainsKey("resumeOn"))
                return await Drain(data, ctx, Answer(null, "ClientMissedMandatoryParameter", "Stop", -1, "sessionId, fileId and resumeOn come before data"));

            SessionInfo session = store.FindSession(Encoding.UTF8.GetString(fields["sessionId"]).Trim());
            if (session == null)
                return await Drain(data, ctx, Answer(null, "ClientSentInvalidSession", "Login", -1, "invalid session"));

            string id;
            long resumeOn;
            try
            {
                id = DecryptSeeded(session.Aes, fields["fileId"]);
                resumeOn = long.Parse(DecryptSeeded(session.Aes, fields["resumeOn"]));
            }
            catch (Exception e) when (e is CryptographicException || e is FormatException || e is OverflowException)
            {
                return await Drain(data, ctx, Answer(null, "ClientSentUnparsableParameter", "Stop", -1, "fileId or resumeOn unreadable"));
            }

            SemaphoreSlim uploadLock = store.UploadLock(id);
            await uploadLock.WaitAsync(ctx.RequestAborted);
            try
            {
                UploadMeta meta = store.FindUpload(id);
                if (meta == null || meta.Finished)
                    return await Drain(data, ctx, Answer(id, "ClientSentInvalidFileId", "Stop", -1, meta == null ? "unknown file id" : "upload already finished"));
                if (!string.Equals(meta.User, session.UserKey, StringComparison.OrdinalIgnoreCase))
                    return await Drain(data, ctx, Answer(id, "ClientActionNotAllowed", "Stop", -1, "not your upload"));
                long held = store.HeldBytes(id);
                if (resumeOn != held)
                    return await Drain(data, ctx, Answer(id, "ClientSentInvalidResumePosition", "Retry", held, "resume position " + resumeOn + ", held " + held));

                using (FileStream file = new FileStream(store.DataPath(id), FileMode.Append, FileAccess.Write, FileShare.Read))
                {
                    await data.CopyToAsync(file, ctx.RequestAborted);
                }
                held = store.HeldBytes(id);
                log.LogInformation("Upload {Id}: {Bytes} bytes from {Resume}, held {Held}", id, held - resumeOn, resumeOn, held);
                return Answer(id, "Success", "Continue", held, null);
            }
            finally
            {
                uploadLock.Release();
            }
        }

        /// <summary>Reads the rest of the request, so the client gets to read the answer.</summary>
        private static async Task<string> Drain(Stream data, HttpContext ctx, string answer)
        {
            await data.CopyToAsync(Stream.Null, ctx.RequestAborted);
            return answer;
        }
    }
}
