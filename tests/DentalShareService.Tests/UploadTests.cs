/*
 * Uploads a compressible text file and a random-bytes file through the service, then checks what
 * lands on the server byte for byte, along with queue positions, job logs, cleanup of temporary
 * files and the error paths. Unpack reverses the stored form: it decrypts with AES-CBC using the
 * key recorded in the upload's JSON, then applies BZip2 when the leading flag byte is nonzero.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.ServiceModel;
using System.Text;
using System.Text.Json;
using DentalShareServiceInterface;
using ICSharpCode.SharpZipLib.BZip2;
using Xunit;

namespace DentalShareService.Tests
{
    public class UploadTests
    {
        /// <summary>Text of about the given size that BZip2 compresses well.</summary>
        internal static byte[] Text(int size)
        {
            var text = new StringBuilder();
            // Appends whole lines until the length reaches size, so the result can run one line
            // over; Text(3 << 20) gives at least 3 MiB.
            for (int i = 0; text.Length < size; i++)
                text.Append("line ").Append(i).Append(" of a scanned case file\n");
            return Encoding.ASCII.GetBytes(text.ToString());
        }

        /// <summary>What the server holds of an upload, decrypted with the job's key and unpacked.</summary>
        internal static byte[] Unpack(TestEnvironment env, string uploadId)
        {
            byte[] data = File.ReadAllBytes(Path.Combine(env.ServerUploads, uploadId + ".data"));
            string fileAes = JsonDocument.Parse(File.ReadAllText(Path.Combine(env.ServerUploads, uploadId + ".json")))
                .RootElement.GetProperty("fileAes").GetString();
            using (Aes aes = Aes.Create())
            {
                aes.Key = Convert.FromHexString(fileAes);
                // Stored layout: byte 0 is the flag, bytes 1 to 16 are the IV, and the rest is
                // ciphertext; DecryptCbc strips PKCS7 padding by default.
                byte[] plain = aes.DecryptCbc(data.AsSpan(17), data.AsSpan(1, 16));
                // A zero flag marks data stored without BZip2.
                if (data[0] == 0)
                    return plain;
                using (var unpacked = new MemoryStream())
                {
                    BZip2.Decompress(new MemoryStream(plain), unpacked, true);
                    return unpacked.ToArray();
                }
            }
        }

        [Fact]
        public void UploadFilePacksSendsAndFinalizesEachFile()
        {
            using (var env = new TestEnvironment())
            {
                env.StartService();
                var client = env.Client;
                byte[] text = Text(3 << 20);
                // 300 KiB of random bytes hardly compresses, unlike the 3 MiB of repeating text.
                byte[] zip = RandomNumberGenerator.GetBytes(300 << 10);
                string textFile = env.WriteFile("scan.txt", text);
                string zipFile = env.WriteFile("model.zip", zip);

                var textJob = client.UploadFile("alice", "lab", "alice123", "bob@clinic", textFile, "case1");
                var zipJob = client.UploadFile("alice", "lab", "alice123", "bob@clinic", zipFile, "case1");
                Assert.Equal("bob@clinic", textJob.Recipient);
                var listed = client.ListUploadJobs();
                // Keys are sorted on both sides, so the list's own order is not asserted.
                Assert.Equal(new[] { textJob.JobKey, zipJob.JobKey }.OrderBy(k => k), listed.Select(j => j.JobKey).OrderBy(k => k));
                Assert.All(listed.Where(j => j.Status == "Queued"), j => Assert.True(j.QueuePosition > 0));

                var textDone = env.WaitForStatus(textJob.JobKey, "Finished");
                var zipDone = env.WaitForStatus(zipJob.JobKey, "Finished");
                Assert.Equal(text, Unpack(env, textDone.UploadID));
                Assert.Equal(zip, Unpack(env, zipDone.UploadID));
                // The stored text is under half its original size, which shows it was packed
                // before upload.
                Assert.True(new FileInfo(Path.Combine(env.ServerUploads, textDone.UploadID + ".data")).Length < text.Length / 2);
                Assert.All(client.ListUploadJobs(), j => Assert.Equal(0, j.QueuePosition));
                // Temporary .enc files in jobdata must be gone within 10 s of finishing.
                TestEnvironment.WaitFor(() => !Directory.GetFiles(Path.Combine(env.DataDir, "jobdata"), "*.enc").Any(), 10, ".enc left");
                string jobLog = File.ReadAllText(Directory.GetFiles(Path.Combine(env.DataDir, "joblogs"), "scan.txt." + textJob.JobKey + ".log").Single());
                Assert.Contains("Packaged", jobLog);
                Assert.Contains("Finished: File Upload finished", jobLog);

                // A missing input file fails the call at once with a typed fault whose detail
                // carries the message.
                Assert.Equal("Input file not found!", Assert.Throws<FaultException<DentalShareFault>>(
                    () => client.UploadFile("alice", "lab", "alice123", "bob@clinic", textFile + ".gone", "case1")).Detail.Message);
                Assert.Contains("recipient", Assert.ThrowsAny<FaultException>(
                    () => client.UploadFile("alice", "lab", "alice123", "", textFile, "case1")).Message);

                // A wrong password still yields a job; the failure appears only later, when the
                // job stops with the reason.
                var wrongPassword = client.UploadFile("alice", "lab", "wrong", "bob@clinic", zipFile, "case2");
                Assert.Equal("Authentication failed", env.WaitForStatus(wrongPassword.JobKey, "Stopped").Reason);
            }
        }
    }
}
