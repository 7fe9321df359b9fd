/*
 * Tests that jobs stored in the service's SQLite database survive a restart. Three finished
 * uploads are made, the service is stopped, and the rows are edited directly. After the restart,
 * an untouched finished job must keep its data, a job reset to Queued must be uploaded again, and
 * a job whose start is moved back 721 hours must disappear together with its log.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;
using Xunit;

namespace DentalShareService.Tests
{
    public class RestartTests
    {
        /// <summary>
        /// Opens its own unpooled connection for each statement, so a change is written before the
        /// service opens the file again. Parameter names must match the ones in the SQL, "@"
        /// included.
        /// </summary>
        internal static void ExecuteSql(TestEnvironment env, string sql, params (string, object)[] parameters)
        {
            using (var connection = new SqliteConnection("Data Source=" + Path.Combine(env.DataDir, "DentalShareService.db") + ";Pooling=False"))
            using (SqliteCommand command = connection.CreateCommand())
            {
                connection.Open();
                command.CommandText = sql;
                foreach ((string name, object value) in parameters)
                    command.Parameters.AddWithValue(name, value);
                command.ExecuteNonQuery();
            }
        }

        [Fact]
        public void JobsSurviveARestartOpenOnesResumeOldOnesGo()
        {
            using (var env = new TestEnvironment())
            {
                env.StartService();
                string[] keys = Enumerable.Range(0, 3).Select(i => env.Client.UploadFile("alice", "lab", "alice123", "bob@clinic",
                    env.WriteFile("part" + i + ".txt", UploadTests.Text(20000 + i)), "case").JobKey).ToArray();
                var before = keys.Select(k => env.WaitForStatus(k, "Finished")).ToArray();
                // The rows are edited only after the service has stopped with result 0.
                Assert.Equal(0, env.StopService());

                // job 1 as if it was stopped while packing, job 2 older than the load windows
                ExecuteSql(env, "update UploadJob set JobStatus = 'Queued', FinalSize = 0, Checksum = null, UploadID = null, Mirrors = null where JobKey = @key",
                    ("@key", keys[1]));
                // 721 hours is one hour past 30 days (720 hours).
                ExecuteSql(env, "update UploadJob set StartAt = @old where JobKey = @key", ("@old", DateTime.Now.AddHours(-721)), ("@key", keys[2]));
                // The log path is looked up before the restart, because the test checks afterwards
                // that the file is gone; Single also asserts that exactly one log matches the key.
                string oldLog = Directory.GetFiles(Path.Combine(env.DataDir, "joblogs"), "*" + keys[2] + ".log").Single();

                env.StartService();
                var after = env.Client.ListUploadJobs();
                Assert.Equal(keys.Take(2).OrderBy(k => k), after.Select(j => j.JobKey).OrderBy(k => k));
                var kept = after.Single(j => j.JobKey == keys[0]);
                Assert.Equal("Finished", kept.Status);
                // The kept job must come back with the same size, UploadID and start time it had
                // before the restart.
                Assert.Equal(before[0].FileSize, kept.FileSize);
                Assert.Equal(before[0].UploadID, kept.UploadID);
                Assert.Equal(before[0].StartedAt, kept.StartedAt);
                Assert.False(File.Exists(oldLog));

                var resumed = env.WaitForStatus(keys[1], "Finished");
                // A new UploadID shows that the resumed job went through a fresh upload rather
                // than reusing the old one.
                Assert.NotEqual(before[1].UploadID, resumed.UploadID);
            }
        }
    }
}
