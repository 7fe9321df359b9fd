/*
 * Tests the one-time import of file-based job data when the service starts. Jobs are saved as
 * XStream XML in uploads/<name>.<key>.job/jobmeta.dat, and cancels as canceled/<id>.cancel
 * together with the matching partial files on the test server. The test prepares several cases: an
 * open job, a finished job, a job whose jobmeta.dat is truncated (the good copy kept as .bak), a
 * job whose folder name does not match its file name, two valid cancels and one cancel without its
 * grant. It expects three jobs and two cancels to be imported, both source folders to be renamed,
 * and nothing more to be imported on a second start.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using DentalShareCommunication.DentalShareWS;
using DentalShareUtils;
using Microsoft.Data.Sqlite;
using xstream.Converters;
using Xunit;

namespace DentalShareService.Tests
{
    public class ImportTests
    {
        private static UploadJobData WriteOldJob(TestEnvironment env, string folderName, JobStatus status, string uploadId)
        {
            string key = Guid.NewGuid().ToString("D");
            string source = env.WriteFile(key + ".txt", UploadTests.Text(5000));
            var job = new UploadJobData(key, "alice", "lab", "alice123", "bob@clinic", key + ".txt", "old", source);
            // Only a job given an uploadId is marked as initialized on the server, with one mirror
            // URL; the open job stays without one.
            if (uploadId != null)
                job.InitializedOnServer(uploadId, new[] { env.ServerUrl + "/backend/ws/solretor" });
            job.SetJobStatus(status, "V1.0");
            // The folder name is (folderName or the job's Filename) + "." + key + ".job". For
            // example, the mismatched job gets "renamed.<key>.job" instead of
            // "<key>.txt.<key>.job".
            string dir = Path.Combine(env.DataDir, "uploads", (folderName ?? job.Filename) + "." + key + ".job");
            Directory.CreateDirectory(dir);
            var xstream = new XStreamUtil<UploadJobData>();
            // Registers the enum converter so that JobStatus is written by its name rather than
            // its number.
            xstream.AddConverter(new XStreamEnumConverter<JobStatus>());
            xstream.Save(job, Path.Combine(dir, "jobmeta.dat"));
            return job;
        }

        private static string WriteOldCancel(TestEnvironment env, string uploadId)
        {
            // Creates the server-side state of an unfinished upload, a JSON record and a 100-byte
            // .data file, then the cancel file that refers to it. It returns the .data path so the
            // test can wait for its deletion.
            File.WriteAllText(Path.Combine(env.ServerUploads, uploadId + ".json"),
                "{\"id\":\"" + uploadId + "\",\"user\":\"alice@lab\",\"toUser\":\"bob@clinic\",\"finished\":false}");
            File.WriteAllBytes(Path.Combine(env.ServerUploads, uploadId + ".data"), new byte[100]);
            var grant = new uploadGrant { id = uploadId, mirrors = new[] { env.ServerUrl + "/backend/ws/solretor" } };
            var cancel = new DentalShareService.V10.UploadCancel("alice", "lab", "alice123", grant, Guid.NewGuid().ToString(), false);
            Directory.CreateDirectory(Path.Combine(env.DataDir, "canceled"));
            DentalShareService.V10.UploadCancel.Save(cancel, Path.Combine(env.DataDir, "canceled", uploadId + ".cancel"));
            return Path.Combine(env.ServerUploads, uploadId + ".data");
        }

        [Fact]
        public void OldDataIsImportedOnceAtStart()
        {
            using (var env = new TestEnvironment())
            {
                var open = WriteOldJob(env, null, JobStatus.Queued, null);
                var finished = WriteOldJob(env, null, JobStatus.Finished, "0dd1");
                var broken = WriteOldJob(env, null, JobStatus.Finished, "0dd2");
                string brokenMeta = Directory.GetFiles(Path.Combine(env.DataDir, "uploads"), "jobmeta.dat", SearchOption.AllDirectories)
                    .Single(f => f.Contains(broken.JobKey));
                File.Move(brokenMeta, brokenMeta + ".bak");
                // Unclosed elements make this file malformed XML. The test still expects the job
                // listed with UploadID "0dd2", which only the .bak copy holds.
                File.WriteAllText(brokenMeta, "<UploadJobData><_jobKey>");
                var mismatched = WriteOldJob(env, "renamed", JobStatus.Queued, null);
                // The test server's upload folder must exist before WriteOldCancel writes into it.
                Directory.CreateDirectory(env.ServerUploads);
                string[] partials = { WriteOldCancel(env, "c0ffee01"), WriteOldCancel(env, "c0ffee02") };
                // a cancel file without its grant is skipped, the others are still imported
                WriteOldCancel(env, "c0ffee03");
                string noGrant = Path.Combine(env.DataDir, "canceled", "c0ffee03.cancel");
                XDocument cancelXml = XDocument.Load(noGrant);
                cancelXml.Root.Element("_grant").Remove();
                cancelXml.Save(noGrant);

                env.StartService();
                Assert.Contains("3 jobs imported from", env.Log);
                Assert.Contains("2 canceled jobs imported from", env.Log);
                var keys = env.Client.ListUploadJobs().Select(j => j.JobKey).ToArray();
                // The renamed job is missing from the list, so three of the four written jobs come
                // back.
                Assert.Equal(new[] { open.JobKey, finished.JobKey, broken.JobKey }.OrderBy(k => k), keys.OrderBy(k => k));
                Assert.Equal("Finished", env.Client.GetStatus(finished.JobKey).Status);
                Assert.Equal("0dd2", env.Client.GetStatus(broken.JobKey).UploadID);
                env.WaitForStatus(open.JobKey, "Finished");
                TestEnvironment.WaitFor(() => partials.All(p => !File.Exists(p)), 60, "cancels not carried out");
                Assert.Single(Directory.GetDirectories(env.DataDir, "uploads.imported.*"));
                Assert.Single(Directory.GetDirectories(env.DataDir, "canceled.imported.*"));
                // Pooling=False keeps no pooled connection holding the database file after this
                // block.
                using (var connection = new SqliteConnection("Data Source=" + Path.Combine(env.DataDir, "DentalShareService.db") + ";Pooling=False"))
                using (var command = connection.CreateCommand())
                {
                    connection.Open();
                    command.CommandText = "select Mirrors from UploadJob where JobKey = @key";
                    command.Parameters.AddWithValue("@key", finished.JobKey);
                    // The stored Mirrors value is the bare server URL, although the job was given
                    // ServerUrl + "/backend/ws/solretor".
                    Assert.Equal(env.ServerUrl, command.ExecuteScalar());
                }

                Assert.Equal(0, env.StopService());
                env.StartService();
                // Both first-start lines, "3 jobs imported from" and "2 canceled jobs imported
                // from", contain the phrase. A count of 2 therefore means the second start logged
                // no new import.
                Assert.Equal(2, env.Log.Split('\n').Count(l => l.Contains("jobs imported from")));
                Assert.Equal(3, env.Client.ListUploadJobs().Length);
            }
        }
    }
}
