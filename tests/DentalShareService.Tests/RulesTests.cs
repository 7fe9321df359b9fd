/*
 * Calls the service's job, database, session, result and settings classes directly, without
 * starting the service. All tests share one temporary folder, which holds the small source files
 * made by NewJob and the database that HibernateUtil is pointed at. Each test builds its own jobs,
 * so the tests do not depend on each other's state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using DentalShareCommunication;
using DentalShareService.Properties;
using DentalShareUtils;
using Xunit;

namespace DentalShareService.Tests
{
    /// <summary>
    /// The rules the jobs rest on, in process: job status groups and retries, the job database, the
    /// upload result, the server skip rounds and the settings a server overrides.
    /// </summary>
    public class RulesTests
    {
        /// <summary>
        /// Created once for the class; each NewJob prefixes a new GUID to the name (for example
        /// "&lt;guid&gt;case.txt"), so files never clash.
        /// </summary>
        private static readonly string Dir = Directory.CreateTempSubdirectory("dss-rules-").FullName;

        private static UploadJobData NewJob(string name = "case.txt")
        {
            string file = Path.Combine(Dir, Guid.NewGuid() + name);
            File.WriteAllText(file, "scan data");
            return new UploadJobData(Guid.NewGuid().ToString(), "alice", "lab", "alice123", "bob@clinic", name, "p", file);
        }

        [Fact]
        public void StatusGroupsFollowTheEnumOrder()
        {
            UploadJobData job = NewJob();
            Assert.Equal("alice123", job.UserPasswd);
            // Failed_Retry counts as failed but not stopped, while Unknown counts as stopped.
            job.SetJobStatus(JobStatus.Failed_Retry, "no server");
            Assert.True(job.IsFailed);
            Assert.False(job.IsStopped);
            job.SetJobStatus(JobStatus.Unknown, "finalize timed out");
            Assert.True(job.IsStopped);
            // Setting Undefined is expected to change neither the status nor the last comment.
            job.SetJobStatus(JobStatus.Undefined, "a note");
            Assert.Equal(JobStatus.Unknown, job.JobStatus);
            Assert.Equal("finalize timed out", job.LastComment);
            job.SetJobStatus(JobStatus.Finished, "done");
            Assert.True(job.IsFinished);
            Assert.True(job.IsStopped);
            // The one-second margin allows for FinishAt and StartAt being taken from the clock at
            // different times.
            Assert.True(job.FinishAt > job.StartAt.AddSeconds(-1));
        }

        [Fact]
        public void RetriesWaitLongerEachLevelUntilReset()
        {
            UploadJobData job = NewJob();
            Assert.False(job.SkipUpload());
            // The first level sets RetryAt in the future, so SkipUpload turns true.
            job.NextUploadRetryLevel();
            Assert.True(job.SkipUpload());
            TimeSpan first = job.RetryAt - DateTime.Now;
            job.NextUploadRetryLevel();
            Assert.Equal(2, job.RetryLevel);
            // Each level must wait longer than the one before. With RetryWaitSeconds at 10, the
            // default the overrides test expects, the second wait must exceed the first by more
            // than 10 / 2 = 5 seconds.
            Assert.True(job.RetryAt - DateTime.Now > first + TimeSpan.FromSeconds(Settings.Default.RetryWaitSeconds / 2));
            job.ResetSkipUploadLevel();
            Assert.False(job.SkipUpload());

            // A package failure also blocks uploading. ForcedPackageRetry lifts only the package
            // skip, and new check data clears the failure.
            job.NextPackageRetryLevel();
            Assert.True(job.IsPackageFailed);
            Assert.True(job.SkipPackage());
            Assert.True(job.SkipUpload());
            job.ForcedPackageRetry = true;
            Assert.False(job.SkipPackage());
            job.SetCheckData(160, "ab12");
            Assert.False(job.IsPackageFailed);
            // RetryCount is not cleared by the reset: two upload levels plus one package level
            // give 3.
            Assert.Equal(3, job.RetryCount);
        }

        [Fact]
        public void ChangedOrMissingSourceFileIsReported()
        {
            UploadJobData job = NewJob();
            // The first check passes on the unchanged file. Appending to the file makes the check
            // throw "changed", deleting it makes it throw "not found", and the Bool variant
            // returns false instead of throwing.
            job.CheckInputFileStatus();
            File.AppendAllText(job.FullPath, "more");
            Assert.Contains("changed", Assert.Throws<ApplicationException>(() => job.CheckInputFileStatus()).Message);
            File.Delete(job.FullPath);
            Assert.Contains("not found", Assert.Throws<ApplicationException>(() => job.CheckInputFileStatus()).Message);
            Assert.False(job.CheckInputFileStatusBool());
        }

        [Fact]
        public void DatabaseSplitsOpenAndClosedJobsAndKeepsCancels()
        {
            HibernateUtil.Init(typeof(UploadJobData).Assembly, Dir);
            var dao = new UploadJobDAO();
            UploadJobData open = NewJob(), unknown = NewJob(), finished = NewJob();
            open.SetJobStatus(JobStatus.Failed_Retry, null);
            unknown.SetJobStatus(JobStatus.Unknown, null);
            // The finished job is saved first as new and then saved again after its status change,
            // so the second Save updates an existing row.
            dao.Save(open, unknown, finished);
            finished.InitializedOnServer("up1", new[] { "http://a", "http://b" });
            finished.SetJobStatus(JobStatus.Finished, null);
            dao.Save(finished);

            DateTime since = DateTime.Now.AddMinutes(-1);
            string[] keys = { open.JobKey, unknown.JobKey, finished.JobKey };
            // Where(keys.Contains) drops rows this test did not write. Failed_Retry counts as
            // open, while Unknown and Finished count as closed.
            Assert.Equal(new[] { open.JobKey }, dao.FindOpenJobs(since).Select(j => j.JobKey).Where(keys.Contains));
            Assert.Equal(keys.Skip(1).OrderBy(k => k), dao.FindClosedJobs(since).Select(j => j.JobKey).Where(keys.Contains).OrderBy(k => k));
            UploadJobData loaded = dao.FindJobByKey(finished.JobKey);
            Assert.Equal(JobStatus.Finished, loaded.JobStatus);
            // Expects the very same MirrorList instance back, not only an equal one.
            Assert.Same(finished.MirrorList, loaded.MirrorList);
            Assert.Equal("alice123", loaded.UserPasswd);
            // Jobs started just now are not older than one minute, so none of them may appear.
            Assert.DoesNotContain(dao.FindJobsStartedBefore(since), j => keys.Contains(j.JobKey));

            var cancelDao = new UploadCancelDAO();
            var cancel = new UploadCancel("alice", "lab", "alice123", "up1", finished.MirrorList, finished.JobKey, false);
            cancelDao.Save(cancel);
            Assert.Contains(cancel, cancelDao.FindCancelsNotSucceded(since));
            cancel.SetSucceded();
            cancelDao.Save(cancel);
            // Once marked as succeeded and saved again, the cancel is no longer returned as
            // pending.
            Assert.DoesNotContain(cancel, cancelDao.FindCancelsNotSucceded(since));
            // The cancel's grant comes back with both mirrors of the job as separate entries.
            Assert.Equal(new[] { "http://a", "http://b" }, cancelDao.GetItem(finished.JobKey).Grant.mirrors);
        }

        [Fact]
        public void UploadResultReadsTheServersLines()
        {
            // The body holds key=value lines separated by CRLF; a line without "=" ("extra") ends
            // up in Others.
            var result = new UploadResult(HttpStatusCode.OK, "OK", "id=f1\r\nrc=Success\r\ncc=Continue\r\nresumeOn=5\r\nfileLength=9\r\nmessage=hi\r\nextra");
            Assert.Equal(UploadReturnCode.Success, result.ReturnCode);
            Assert.Equal(UploadContinueCode.Continue, result.ContinueCode);
            Assert.Equal(9, result.FileLength);
            Assert.Contains("hi", result.Message);
            Assert.Contains("extra", result.Others);

            // A non-OK reply with an HTML body gives Undefined, an unknown rc value gives
            // Undefined, and an empty body throws.
            var proxyError = new UploadResult(HttpStatusCode.BadGateway, "Bad Gateway", "<html>proxy</html>");
            Assert.Equal(UploadContinueCode.Undefined, proxyError.ContinueCode);
            Assert.Equal(UploadReturnCode.Undefined, new UploadResult(HttpStatusCode.OK, "OK", "rc=NoSuchCode").ReturnCode);
            Assert.Throws<ArgumentNullException>(() => new UploadResult(HttpStatusCode.OK, "OK", ""));
        }

        [Fact]
        public void FailingServerIsPassedOverForSomeRounds()
        {
            Session session = SessionProvider.GetSession("http://127.0.0.1:9", "lab", "alice", "alice123");
            // Sessions differ only by the case of "lab", yet the same instance is expected, so
            // that lookup ignores case.
            Assert.Same(session, SessionProvider.GetSession("http://127.0.0.1:9", "LAB", "alice", "alice123"));
            Assert.False(session.TestSkip());
            // One skip level must keep the session skipped for exactly MinSkipLevel rounds of
            // SkipTestedSessions.
            session.NextSkipLevel();
            int rounds = 0;
            while (session.TestSkip())
            {
                rounds++;
                SessionProvider.SkipTestedSessions();
            }
            Assert.Equal(Settings.Default.MinSkipLevel, rounds);

            session.NextSkipLevel();
            Assert.True(session.TestSkip());
            // A forced retry lets a skipped session be tried at once.
            SessionProvider.SetForcedRetry();
            Assert.False(session.TestSkip());
        }

        [Fact]
        public void ServerOverridesChangeKnownSettingsOnly()
        {
            var settings = new Settings();
            // Values come as string arrays. "7" and "False" are parsed into their settings, while
            // the unparsable "soon" leaves RetryWaitSeconds at 10.
            AppSettingsHelper.SetParameters(settings, new Dictionary<string, string[]>
            {
                { "MaxRetryLevel", new[] { "7" } },
                { "AutoResumeOpenJobs", new[] { "False" } },
                { "RetryWaitSeconds", new[] { "soon" } },
                { "WhitelistServers", new[] { "http://w1" } },
            });
            Assert.Equal(7, settings.MaxRetryLevel);
            Assert.False(settings.AutoResumeOpenJobs);
            Assert.Equal(10, settings.RetryWaitSeconds);

            // The blank entry " " is dropped. With no whitelist given, WhitelistServers equals the
            // server list.
            var config = ServerConfig.Create(new Dictionary<string, string[]> { { "DentalShareServers", new[] { "http://s1", " " } } });
            Assert.Equal(new[] { "http://s1" }, config.Servers);
            Assert.Equal(config.Servers, config.WhitelistServers);
        }
    }
}
