/*
 * Runs end-to-end tests of canceling and resuming uploads against a started service. The first
 * test starts a 64 MiB upload, checks that only the owning user may cancel it, and checks that a
 * cancel clears the job list, the server's partial file and the local job data; it also covers a
 * cancel of a finished job and a resume of a stopped job. The second test cancels while the server
 * is down and expects the cancel to be carried out after both server and service are started
 * again.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.ServiceModel;
using Xunit;

namespace DentalShareService.Tests
{
    public class CancelResumeTests
    {
        // one small block per chunk request, so a large upload takes a while
        private static readonly (string, string) SlowUpload = ("UploadChunkSize", "32768");

        /// <summary>
        /// Writes 64 &lt;&lt; 20 = 67,108,864 random bytes, starts their upload, and returns the
        /// job key once some bytes have reached the server.
        /// </summary>
        private static string StartLargeUpload(TestEnvironment env, string name)
        {
            string file = env.WriteFile(name, RandomNumberGenerator.GetBytes(64 << 20));
            string key = env.Client.UploadFile("alice", "lab", "alice123", "bob@clinic", file, "case").JobKey;
            // With a null Progress the lifted comparison null > 0 is false, so the wait goes on
            // until a progress with Uploaded above zero is reported.
            TestEnvironment.WaitFor(() => env.Client.GetStatus(key).Progress?.Uploaded > 0, 60, "upload did not start");
            return key;
        }

        [Fact]
        public void CancelStopsTheUploadEverywhereAndResumeQueuesAgain()
        {
            // default chunks: the cancel lands while a chunk request runs
            using (var env = new TestEnvironment())
            {
                env.StartService();
                var client = env.Client;
                string key = StartLargeUpload(env, "large.zip");
                string uploadId = client.GetStatus(key).UploadID;
                // The server's partial file is named after the UploadID; it must exist here so
                // that its absence after the cancel proves the cancel removed it.
                Assert.True(File.Exists(Path.Combine(env.ServerUploads, uploadId + ".data")));

                // Another user's credentials must be refused with this fault message before the
                // owner's cancel succeeds.
                Assert.Equal("Wrong user for this DentalShare job",
                    Assert.ThrowsAny<FaultException>(() => client.CancelUpload("bob", "clinic", "bob12345", key)).Message);
                var canceled = client.CancelUpload("alice", "lab", "alice123", key);
                Assert.Equal("Canceled", canceled.Status);
                Assert.Equal("by user", canceled.Reason);
                // After the cancel the job is gone from the list, from the server's uploads and
                // from every file in jobdata whose name contains the key.
                Assert.DoesNotContain(client.ListUploadJobs(), j => j.JobKey == key);
                Assert.False(File.Exists(Path.Combine(env.ServerUploads, uploadId + ".data")));
                Assert.Empty(Directory.GetFiles(Path.Combine(env.DataDir, "jobdata"), "*" + key + "*"));
                Assert.Equal("DentalShare job is unknown",
                    Assert.ThrowsAny<FaultException>(() => client.CancelUpload_(key)).Message);

                string small = env.WriteFile("small.txt", UploadTests.Text(1000));
                string finishedKey = client.UploadFile("alice", "lab", "alice123", "bob@clinic", small, "case").JobKey;
                env.WaitForStatus(finishedKey, "Finished");
                // A cancel that arrives after the job finished leaves its status at Finished.
                Assert.Equal("Finished", client.CancelUpload_(finishedKey).Status);

                // The password "wrong" makes the job end as Stopped; resuming it with the right
                // password must move it off Stopped and let it finish.
                string stoppedKey = client.UploadFile("alice", "lab", "wrong", "bob@clinic", small, "case").JobKey;
                env.WaitForStatus(stoppedKey, "Stopped");
                Assert.NotEqual("Stopped", client.ResumeUpload("alice", "lab", "alice123", stoppedKey).Status);
                env.WaitForStatus(stoppedKey, "Finished");
            }
        }

        [Fact]
        public void CancelWhileTheServerIsDownIsCarriedOutWhenItIsBack()
        {
            // With the small chunk size the upload is still running when the server is stopped.
            using (var env = new TestEnvironment(SlowUpload))
            {
                env.StartService();
                string key = StartLargeUpload(env, "large.zip");
                string partial = Path.Combine(env.ServerUploads, env.Client.GetStatus(key).UploadID + ".data");

                env.StopServer();
                env.WaitForStatus(key, "Failed_Retry", "Failed_Wait", "Failed_Continue");
                // The cancel is accepted as Canceled although the server cannot be reached, and
                // the partial file stays until the server is back.
                Assert.Equal("Canceled", env.Client.CancelUpload_(key).Status);
                Assert.Equal(0, env.StopService());
                Assert.True(File.Exists(partial));

                env.StartServer();
                env.StartService();
                TestEnvironment.WaitFor(() => !File.Exists(partial), 90, "cancel was not carried out");
            }
        }
    }
}
