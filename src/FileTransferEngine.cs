/*
 * Runs the upload service's job engine: each upload request creates or reuses a stored job, which
 * is queued, packaged into a compressed and encrypted temporary file with a SHA-256 checksum, sent
 * in chunks to one of the user's file servers and then finalized there. Two background threads
 * take work from the shared job queue, one for packaging and one for uploading. They rotate across
 * recipients and allow one active job per recipient in each stage, and each job runs on a pool
 * task whose continuation frees its slot and wakes the scheduler. Uploading can start while
 * packaging is still writing, because the uploader waits for the encrypted file to grow and learns
 * where it ends from the job's final size. Job records and pending server-side cancels are stored
 * through DAOs and reloaded at construction, and cancels that failed are retried whenever the
 * upload scheduler is idle.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using CoreWCF;

using log4net;
using Alphaleonis.Win32.Filesystem;
using Org.BouncyCastle.Security;

using DentalShareService.Properties;
using DentalShareUtils;
using DentalShareServiceInterface;
using DentalShareServiceInterface.Events;
using DentalShareCommunication;
using DentalShareCommunication.DentalShareWSv2;

using Directory = Alphaleonis.Win32.Filesystem.Directory;
using File = Alphaleonis.Win32.Filesystem.File;
using FileInfo = Alphaleonis.Win32.Filesystem.FileInfo;
using Path = Alphaleonis.Win32.Filesystem.Path;

namespace DentalShareService
{
    /// <summary>
    /// Get the engine through Instance; the constructor claims the service's named mutex and throws
    /// ApplicationAlreadyRunningException when another holder keeps it, then loads stored jobs and
    /// starts both scheduler threads.
    /// </summary>
    public class FileTransferEngine
        : IFileTransfer
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly static Settings cfg = Settings.Default;
        private readonly static DentalShareSettingsUtil dsCfg = DentalShareSettingsUtil.Instance;
        
        private readonly static SecureRandom random = new SecureRandom();

        /// <summary>
        /// Every working directory sits under the configured upload temp directory, which is turned
        /// into an absolute long-path form once, when the type loads.
        /// </summary>
        private readonly static String cfgUploadBaseDir = Path.GetLongPath(Path.GetFullPath(dsCfg.UploadTempDir));
        /// <summary>
        /// jobdata holds the per-job temporary files named by GetJobTempName, joblogs holds the
        /// per-job text logs; the constructor turns both into long-path form before creating them.
        /// </summary>
        private static String cfgJobDataDir = Path.Combine(cfgUploadBaseDir, "jobdata");
        private static String cfgJobLogsDir = Path.Combine(cfgUploadBaseDir, "joblogs");

        /// <summary>
        /// Directories of the older file-based storage; TryImportOldData reads them at construction
        /// only when they exist.
        /// </summary>
        private static String cfgOldUploadDataDir = Path.Combine(cfgUploadBaseDir, "uploads");
        private static String cfgOldCancelDataDir = Path.Combine(cfgUploadBaseDir, "canceled");

        /// <summary>
        /// With this flag off, packaging reads the user's source file in place, and ".enc" is the
        /// only temporary file a job leaves behind.
        /// </summary>
        private readonly static bool cfgCopySourceFile = false;
        /// <summary>
        /// Makes CancelUploadOnServer(UploadCancel) keep trying every mirror of a grant instead of
        /// stopping after the first one that answered.
        /// </summary>
        private readonly static bool cfgTryCancelAllMirrors = true;

        /// <summary>
        /// Timeout in milliseconds handed to Utils.TryDelete for each file or folder deletion.
        /// </summary>
        private readonly static int cfgTryDeleteFileTimeout = 30 * 1000;
        /// <summary>
        /// One shared 30 second deadline for all of Stop: waiting for running finalize calls and
        /// joining both scheduler threads.
        /// </summary>
        private readonly static int cfgShutdownTimeout = 30 * 1000;

        /// <summary>
        /// Number of retries between repeated error notifications, by integer division; for example
        /// 3600 notify seconds over 60 retry seconds gives 60, so StartUploadFile raises an
        /// UploadError about once every 60 failed retries.
        /// </summary>
        private readonly static int cfgRepeatErrorNotify = cfg.RepeatErrorNotifySeconds / cfg.RetryWaitSeconds;

        /// <summary>
        /// Chunk size shared by every job and session; UploadNextChunk starts from it,
        /// AdjustSuccessfullChunkSize raises it after fast chunks and ReduceChunkSize lowers it
        /// after timeouts.
        /// </summary>
        private static int curUploadChunkSize = cfg.UploadChunkSize;
        /// <summary>
        /// Ceiling for chunk growth; in this class it is only lowered, to half of a chunk size that
        /// timed out, and it starts unlimited.
        /// </summary>
        private static int maxUploadChunkSize = int.MaxValue;
        /// <summary>
        /// Largest chunk sent when a session does not stream its data, eight upload blocks.
        /// </summary>
        private readonly static int maxBufferedChunkSize = cfg.UploadBlockSize * 8;

        private readonly static int cfgMaxChunkUploadIdleTime = 20;
        /// <summary>
        /// Growth limit in seconds: a chunk size is doubled only when its chunk took less than half
        /// of this, under 270 seconds.
        /// </summary>
        private readonly static int cfgMaxChunkUploadTime = 540;

        /// <summary>
        /// Hash of the settings string that cachedNoCompressFileExtensions was built from, so a
        /// changed setting rebuilds the cache.
        /// </summary>
        private static int hashCodeNoCompressFileExtensions = 0;
        private static string[] cachedNoCompressFileExtensions = null;
        /// <summary>
        /// Lower-cased file extensions that are packaged without compression, rebuilt whenever the
        /// setting's string hash differs from the stored one.
        /// </summary>
        private static string[] NoCompressFileExtensions
        {
            get
            {
                if (cachedNoCompressFileExtensions == null ||
                    hashCodeNoCompressFileExtensions != (cfg.NoCompressFileExtensions?.GetHashCode() ?? 0))
                {
                    // An empty or null setting gives an empty list; otherwise the text is split on
                    // spaces, commas and semicolons, so "ZIP, jpg;png" becomes "zip", "jpg" and
                    // "png".
                    if (string.IsNullOrEmpty(cfg.NoCompressFileExtensions))
                        cachedNoCompressFileExtensions = new string[0];
                    else
                        cachedNoCompressFileExtensions = cfg.NoCompressFileExtensions.ToLowerInvariant()
                            .Split(" ,;".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                    // Stored after the rebuild so the next read reuses the array until the setting
                    // text changes.
                    hashCodeNoCompressFileExtensions = (cfg.NoCompressFileExtensions?.GetHashCode()) ?? 0;
                }
                return cachedNoCompressFileExtensions;
            }
        }

        /// <summary>
        /// One mutex name per ServiceID, so two engines with the same ID cannot run at the same
        /// time while both hold it.
        /// </summary>
        private readonly static String FileTransferMutexName = "DentalShare.FileTransfer.Mutex." + Settings.Default.ServiceID;

        /// <summary>
        /// Last chunk mode that was logged; shared by all jobs so a change is logged at Info level
        /// and repeats only at Debug level.
        /// </summary>
        private static String LastFileUploadMode = null;

        /// <summary>
        /// Server settings per user, keyed by "login@domain"; filled once per user by
        /// UpdateServerConfigOnce and read by GetAllServers and GetWhiteListServers.
        /// </summary>
        private readonly ConcurrentDictionary<String, DentalShareUtils.ServerConfig> userServerConfig = new ConcurrentDictionary<String, DentalShareUtils.ServerConfig>();

        /// <summary>
        /// Held for the engine's whole lifetime and disposed in StopInstance.
        /// </summary>
        private Mutex _mutex;

        /// <summary>
        /// Every known job by JobKey, both open and closed ones; the dictionary is also its own
        /// lock object.
        /// </summary>
        private Dictionary<String, UploadJobData> _jobIndex = new Dictionary<String, UploadJobData>();
        /// <summary>
        /// Jobs waiting for or in packaging or upload, in queue order; the list is its own lock
        /// object, and ListUploadJobs reports positions from this order.
        /// </summary>
        private List<UploadJobData> _jobQueue = new List<UploadJobData>();
        /// <summary>
        /// Cancels that have not yet succeeded on a server, mirrored in the database so they
        /// survive a restart; the list is its own lock object.
        /// </summary>
        private List<UploadCancel> _cancelList = new List<UploadCancel>();

        /// <summary>
        /// Wakes PackageJobScheduler early from its idle wait, when a job is queued, a packaging
        /// run ends or Stop is called.
        /// </summary>
        private AutoResetEvent _tryNextPackageJob = new AutoResetEvent(false);
        private AutoResetEvent _tryNextUploadJob = new AutoResetEvent(false);

        /// <summary>
        /// Recipient to running job for each stage; since the key is the recipient, each recipient
        /// has at most one packaging job and one upload job at a time.
        /// </summary>
        private Dictionary<String, UploadJobData> _currPackageJobForUser = new Dictionary<String, UploadJobData>();
        private Dictionary<String, UploadJobData> _currUploadJobForUser = new Dictionary<String, UploadJobData>();

        /// <summary>
        /// Number of attempts OnLogMessageForJob makes to append to a job log before it gives the
        /// line up.
        /// </summary>
        private const int maxLogRetry = 10;
        /// <summary>
        /// Poll interval in milliseconds used while waiting for the encrypted file to grow and
        /// while an HTTP chunk request runs.
        /// </summary>
        private static int _fileSystemWaitTime = 10;

        private Thread _packageScheduler;
        private Thread _uploadScheduler;
        /// <summary>
        /// Bounds concurrent finalizeUpload calls to MaxParallelUploadJobs; Stop takes every permit
        /// to wait until running finalizes are done.
        /// </summary>
        private SemaphoreSlim _finalizeSemaphore;

        private bool _initialized = false;
        private object _initlock = new object();
        private object _startstoplock = new object();

        /// <summary>
        /// Read by both scheduler loops and by the upload loops, which return early once it is set.
        /// </summary>
        private bool _stopping = false;

        /// <summary>
        /// Zero-length input for TransformFinalBlock, which completes an incremental hash.
        /// </summary>
        private static byte[] emptybuf = new byte[0];

        /// <summary>
        /// Suffixes that TryDeleteTempFiles removes after the job temp name; with the copy flag off
        /// this is only ".enc".
        /// </summary>
        private static string[] TEMP_EXTENTIONS = cfgCopySourceFile
            ? new string[] { ".enc", ".cpy", ".prt" }
            : new string[] { ".enc" };

        private static object _lock = new object();
        private static FileTransferEngine _instance = null;

        /// <summary>
        /// Creates the engine lazily under _lock, so concurrent first callers get the same
        /// instance; a constructor exception leaves _instance null and the next call tries again.
        /// </summary>
        public static FileTransferEngine Instance
        {
            get
            {
                lock (_lock)
                {
                    if (_instance == null)
                    {
                        _instance = new FileTransferEngine();
                    }
                    return _instance;
                }
            }
        }

        /// <summary>
        /// Stops the schedulers, gives up the mutex and unhooks the job log handler before dropping
        /// the instance, so the next Instance call builds a fresh engine.
        /// </summary>
        public static void StopInstance()
        {
            lock (_lock)
            {
                if (_instance != null)
                {
                    _instance.Stop();
                    // closing the mutex lets a new engine take it, also on another thread
                    _instance._mutex.Dispose();
                    UploadJobData.LogMessageForJob -= new LogMessage(_instance.OnLogMessageForJob);
                    _instance = null;
                    log.Debug("FileTransferEngine.StopInstance finished");
                }
            }
        }

        public bool AutoResumeOpenJobsOnStartup
        {
            get
            {
                return Settings.Default.AutoResumeOpenJobs;
            }
        }

        public String ServiceID
        {
            get
            {
                return Settings.Default.ServiceID;
            }
        }

        /// <summary>
        /// The order of steps matters: the mutex comes first so a second engine fails before
        /// touching any data, the database is set up before any DAO is used, and old jobs are
        /// deleted before the rest are loaded so deleted jobs never reach the index.
        /// </summary>
        public FileTransferEngine()
        {
            // Throws ApplicationAlreadyRunningException when another holder keeps the mutex for
            // this ServiceID.
            GetMutex();
            Session.SetClientMode_Upload();
            // The paths derived from the base directory are turned into long-path form only once,
            // because they are static and a later engine in the same process finds them converted
            // already.
            if (!Path.IsLongPath(cfgOldUploadDataDir))
                cfgOldUploadDataDir = Path.GetLongPath(cfgOldUploadDataDir);
            if (!Path.IsLongPath(cfgOldCancelDataDir))
                cfgOldCancelDataDir = Path.GetLongPath(cfgOldCancelDataDir);
            if (!Path.IsLongPath(cfgJobDataDir))
                cfgJobDataDir = Path.GetLongPath(cfgJobDataDir);
            if (!Path.IsLongPath(cfgJobLogsDir))
                cfgJobLogsDir = Path.GetLongPath(cfgJobLogsDir);
            if (!Directory.Exists(cfgJobDataDir))
                Directory.CreateDirectory(cfgJobDataDir);
            if (!Directory.Exists(cfgJobLogsDir))
                Directory.CreateDirectory(cfgJobLogsDir);

            // Sends every per-job log message from UploadJobData to OnLogMessageForJob, which
            // writes it to the job's log file.
            UploadJobData.LogMessageForJob += new LogMessage(OnLogMessageForJob);

            // The job database lives in the regular-path form of the upload base directory,
            // created first if needed.
            String dbDir = Path.GetRegularPath(cfgUploadBaseDir);
            if (!Directory.Exists(dbDir))
                Directory.CreateDirectory(dbDir);

            HibernateUtil.Init(Assembly.GetExecutingAssembly(), dbDir);

            // Older file-based job and cancel records are moved into the database before the
            // cleanup and load steps read it.
            TryImportOldData();

            // cleanup closed and old jobs to no longer store them
            CleanupOldJobs(DateTime.Now.AddHours(-Math.Max(cfg.LoadOpenJobsOfLastHours, cfg.LoadClosedJobsOfLastHours)));
            // Open jobs are loaded from the open-job window and closed jobs from the closed-job
            // window; a JobKey present in both makes LoadOldJobData throw.
            LoadOldJobData(DateTime.Now.AddHours(-cfg.LoadOpenJobsOfLastHours),
                DateTime.Now.AddHours(-cfg.LoadClosedJobsOfLastHours));
            // Pending cancels from the open-job window go into _cancelList, where the idle upload
            // scheduler retries them.
            LoadOldUploadCancelData(DateTime.Now.AddHours(-cfg.LoadOpenJobsOfLastHours));

            // Runs after loading so that the open jobs are in _jobIndex; it either queues each of
            // them again or marks it stopped.
            AutoResumeOrStopOpenJobs();

            // Starts both scheduler threads once; later calls to Init do nothing.
            Init();
        }

        /// <summary>
        /// Claims the named mutex without blocking for long: WaitOne(1) waits one millisecond and
        /// fails when another holder keeps it.
        /// </summary>
        private void GetMutex()
        {
            try
            {
                _mutex = new Mutex(false, FileTransferMutexName);
                if (!_mutex.WaitOne(1))
                {
                    throw new ApplicationAlreadyRunningException();
                }
            }
            catch (AbandonedMutexException)
            {
            }
        }

        /// <summary>
        /// Idempotent start: the first call runs Start under _initlock and later calls return at
        /// once; public entry points call it before working on jobs.
        /// </summary>
        private void Init()
        {
            lock (_initlock)
            {
                if (_initialized)
                    return;
                Start();
                this._initialized = true;
            }
        }

        /// <summary>
        /// Can run again after Stop: it clears the stop flag and replaces only scheduler threads
        /// that are missing or have ended.
        /// </summary>
        public void Start()
        {
            lock (this._startstoplock)
            {
                this._stopping = false;
                // The semaphore is made once with MaxParallelUploadJobs permits and kept across
                // Stop and Start, because Stop hands its permits back.
                if (this._finalizeSemaphore == null)
                    this._finalizeSemaphore = new SemaphoreSlim(Settings.Default.MaxParallelUploadJobs,
                        Settings.Default.MaxParallelUploadJobs);
                if (this._packageScheduler == null || !this._packageScheduler.IsAlive)
                {
                    // Background threads, so they do not keep the process alive at exit.
                    this._packageScheduler = new Thread(new ThreadStart(this.PackageJobScheduler));
                    this._packageScheduler.IsBackground = true;
                    this._packageScheduler.Start();
                }
                if (this._uploadScheduler == null || !this._uploadScheduler.IsAlive)
                {
                    this._uploadScheduler = new Thread(new ThreadStart(this.UploadJobScheduler));
                    this._uploadScheduler.IsBackground = true;
                    this._uploadScheduler.Start();
                }
            }
        }

        /// <summary>
        /// Sets the stop flag, wakes both schedulers, waits for running finalize calls by taking
        /// every semaphore permit, then joins both threads, all inside one 30 second deadline; for
        /// example, if the finalize waits use 25 seconds, the joins share the last 5.
        /// </summary>
        public void Stop()
        {
            lock (this._startstoplock)
            {
                this._stopping = true;
                DateTime shutdownTimeout = DateTime.Now.AddMilliseconds(cfgShutdownTimeout);
                TimeSpan remaining = TimeSpan.FromMilliseconds(0);
                int finalizePermits = 0;
                // Both events are set so a scheduler sleeping in its idle wait sees the stop flag
                // at once instead of after RetryWaitSeconds.
                this._tryNextPackageJob.Set();
                this._tryNextUploadJob.Set();
                // Each permit taken means one finalize slot is free; when the deadline passes, the
                // remaining wait is zero and the loop stops at the first permit still in use.
                for (int i = 0; i < Settings.Default.MaxParallelUploadJobs; i++)
                {
                    remaining = shutdownTimeout.Subtract(DateTime.Now);
                    if (remaining.Ticks <= 0L)
                        remaining = TimeSpan.FromMilliseconds(0);
                    if (!this._finalizeSemaphore.Wait(remaining))
                        break;
                    finalizePermits++;
                }

                remaining = shutdownTimeout.Subtract(DateTime.Now);
                // A join that runs out of time is only logged; the threads are background threads,
                // and their upload loops also check _stopping.
                if (remaining.Ticks <= 0 || !this._packageScheduler.Join(remaining))
                    log.InfoFormat("PackageJobScheduler not stopped in {0}", remaining);

                remaining = shutdownTimeout.Subtract(DateTime.Now);
                if (remaining.Ticks <= 0 || !this._uploadScheduler.Join(remaining))
                    log.InfoFormat("UploadJobScheduler not stopped in {0}", remaining);

                // give the permits back, so finalizes run again after a later Start
                if (finalizePermits > 0)
                    this._finalizeSemaphore.Release(finalizePermits);
                    
                // Closed last, after the schedulers have had their chance to send their final
                // queue and error messages.
                MessagePort.Close();
            }
        }

        /// <summary>
        /// Service entry that creates or reuses a job for the file and queues it; it returns the
        /// job's current JobInfo, and every non-fault exception turns into a DentalShareFault
        /// carrying UserErrorMessage's text.
        /// </summary>
        public JobInfo UploadFile(String login, String domain, String passwd, String recipient, String filename, String project)
        {
            try
            {
                // Makes sure the schedulers run before a job is queued.
                Init();

                // Checks run in this order, so a missing file is reported before any missing
                // credential.
                if (String.IsNullOrEmpty(filename))
                    throw new ArgumentNullException("filename");
                if (!File.Exists(filename))
                    throw new FileNotFoundException("Input file not found!", filename);

                if (String.IsNullOrEmpty(login))
                    throw new ArgumentNullException("login");
                if (String.IsNullOrEmpty(domain))
                    throw new ArgumentNullException("domain");
                if (String.IsNullOrEmpty(passwd))
                    throw new ArgumentNullException("passwd");
                if (String.IsNullOrEmpty(recipient))
                    throw new ArgumentNullException("recipient");
                if (project == null)
                    throw new ArgumentNullException("project");

                // Looks the job up by key or loads or creates a stored one.
                UploadJobData uploadJob = this.GetJobData(login, domain, passwd, recipient, filename, project);
                // A finished job is restarted from scratch: its upload data is cleared and it is
                // queued again.
                if (uploadJob.JobStatus == JobStatus.Finished)
                {
                    uploadJob.ResetUploadData();
                    uploadJob.SetJobStatus(JobStatus.Queued, "Queue for restart upload");
                }
                else if ((uploadJob.JobStatus >= JobStatus.Unknown && !uploadJob.IsPackaged)
                    || (uploadJob.JobStatus == JobStatus.Aborted || uploadJob.JobStatus == JobStatus.Canceled))
                {
                    // For aborted or canceled jobs, and for unpackaged jobs whose status is
                    // ordered at or after Unknown, any upload already started on the server is
                    // canceled and the local encrypted file is deleted, so packaging starts over.
                    if (!String.IsNullOrEmpty(uploadJob.UploadID))
                    {
                        this.CancelUploadOnServer(uploadJob);
                    }
                    uploadJob.ResetUploadData();
                    TryDeleteFile(GetJobTempName(uploadJob) + ".enc");
                }
                // A job already in the queue is only reported; otherwise the temp files are
                // prepared and it is queued.
                if (!this._jobQueue.Contains(uploadJob))
                {
                    PrepareFileUpload(uploadJob);
                    QueueFileUpload(uploadJob);
                }

                return CreateJobInfo(uploadJob);
            }
            catch (FaultException)
            {
                throw;
            }
            catch (Exception e)
            {
                // FaultExceptions pass through unchanged above; every other error becomes a
                // DentalShareFault whose message comes from UserErrorMessage.
                throw new FaultException<DentalShareFault>(new DentalShareFault(e), UserErrorMessage(e));
            }
        }

        private static String UserErrorMessage(Exception e)
        {
            return UserErrorMessage(e, null);
        }

        /// <summary>
        /// Turns an exception into a short message for the user; an AggregateException is unwrapped
        /// one level first, and the specific fault types are tested before their base types,
        /// because EndpointNotFoundException and the System.ServiceModel FaultException both derive
        /// from CommunicationException.
        /// </summary>
        private static String UserErrorMessage(Exception e, String fallback)
        {
            // The fallback survives only when the exception matches none of the branches below;
            // for example an InvalidOperationException with fallback "PackageFile failed" gives
            // "PackageFile failed".
            String msg = fallback;
            Exception ex = e is AggregateException ? e.InnerException : e;
            if (ex is System.ServiceModel.FaultException)
            {
                if (ex is System.ServiceModel.FaultException<DentalShareCommunication.DentalShareWSv2.AuthenticationException>)
                {
                    msg = "Authentication failed";
                }
                else if (ex is System.ServiceModel.FaultException<DentalShareCommunication.DentalShareWSv2.InvalidSessionException>)
                {
                    msg = "Upload session expired";
                }
                else if (ex is System.ServiceModel.FaultException<DentalShareCommunication.DentalShareWSv2.FilesMissmatchException>)
                {
                    msg = "File validation failed on server";
                }
                else if (ex is System.ServiceModel.FaultException<DentalShareCommunication.DentalShareWSv2.InvalidFileIdException>)
                {
                    msg = "Invalid FileId";
                }
                else if (ex is System.ServiceModel.FaultException<DentalShareCommunication.DentalShareWSv2.InsufficientRightsException>)
                {
                    msg = "Insufficient rights";
                }
                else if (ex is System.ServiceModel.FaultException<DentalShareCommunication.DentalShareWSv2.UnknownPropertyException>)
                {
                    // For an unknown property the server's own detail message is shown.
                    msg = (ex as System.ServiceModel.FaultException<DentalShareCommunication.DentalShareWSv2.UnknownPropertyException>).Detail.message;
                }
                else if (ex is System.ServiceModel.FaultException<DentalShareCommunication.DentalShareWSv2.BackendException>)
                {
                    msg = "Server error";
                }
                else
                {
                    msg = ex.Message;
                }
            }
            else if (ex is System.ServiceModel.EndpointNotFoundException)
            {
                msg = "Server unreachable!";
            }
            else if (ex is System.ServiceModel.CommunicationException)
            {
                msg = "Communication error!";
            }
            else if (ex is System.IO.IOException)
            {
                msg = "IO/Communication error!";
            }
            else if (ex is System.TimeoutException)
            {
                msg = "Server not reponding (timeout)!";
            }
            else if (ex is System.OperationCanceledException)
            {
                msg = "Server not reponding (canceled/timeout)!";
            }
            else if (ex is CoreWCF.FaultException)
            {
                msg = ex.Message;
            }
            // With no fallback and no matching branch, the exception's own message is used.
            if (msg == null)
                msg = ex.Message;
            return msg;
        }

        /// <summary>
        /// Appends a timestamped line to the job's log file; null jobs and blank messages are
        /// ignored, and a write that fails every attempt is dropped without an error.
        /// </summary>
        private void OnLogMessageForJob(UploadJobData job, String msg)
        {
            if (job == null)
                return;
            if (String.IsNullOrWhiteSpace(msg))
                return;
            String logName = GetJobLogName(job);
            String txt = DateTime.Now.ToString() + " : " + msg + Environment.NewLine;
            // Up to ten attempts with growing pauses of 10 times i squared milliseconds: 10, 40,
            // 90 and so on up to 1000, at most 3850 milliseconds in all.
            for (int i = 1; i <= maxLogRetry; i++)
            {
                try
                {
                    File.AppendAllText(logName, txt);
                    break;
                }
                catch (Exception)
                {
                    Thread.Sleep(maxLogRetry * i * i);
                }
            }
        }

        /// <summary>
        /// Clears stale temp files before a job is queued, so that packaging starts from a known
        /// state.
        /// </summary>
        private void PrepareFileUpload(UploadJobData job)
        {
            String temp = GetJobTempName(job);
            String partialFilename = temp + ".prt";
            String copyFilename = temp + ".cpy";
            String encrFilename = temp + ".enc";

            // An encrypted file without a completed package is a leftover of an interrupted run
            // and would be mixed with new output.
            if (!job.IsPackaged && File.Exists(encrFilename))
            {
                TryDeleteFile(encrFilename);
            }

            // In copy mode the source is copied to ".prt" and then renamed to ".cpy", so a ".cpy"
            // file exists only when a copy finished; a leftover ".prt" marks an interrupted copy,
            // and it is deleted together with any ".cpy".
            if (cfgCopySourceFile)
            {
                if (File.Exists(partialFilename))
                {
                    if (File.Exists(copyFilename))
                    {
                        TryDeleteFile(copyFilename);
                    }
                    TryDeleteFile(partialFilename);
                }
                if (!File.Exists(copyFilename) && !File.Exists(encrFilename))
                {
                    File.Copy(job.FullPath, partialFilename);
                    File.Move(partialFilename, copyFilename);
                }
            }
        }

        /// <summary>
        /// Writes the job's current state to the database through a new DAO; a null job throws.
        /// </summary>
        private static void SaveJobData(UploadJobData job)
        {
            if (job == null)
                throw new ArgumentNullException("job");
            UploadJobDAO dao = new UploadJobDAO();
            dao.Save(job);
        }

        /// <summary>
        /// Returns the stored job for the key, or null when there is none, which GetJobData uses to
        /// decide whether to create a job.
        /// </summary>
        private static UploadJobData LoadJobData(String jobKey)
        {
            UploadJobDAO dao = new UploadJobDAO();
            return dao.FindJobByKey(jobKey);
        }

        /// <summary>
        /// Moves job and cancel records from the older file-based directories into the database and
        /// logs how many were imported and how long it took.
        /// </summary>
        private void TryImportOldData()
        {
            if (Directory.Exists(cfgOldUploadDataDir))
            {
                Stopwatch watch = Stopwatch.StartNew();
                int count = new UploadJobDataFileImport().ImportOldJobData(cfgOldUploadDataDir);
                watch.Stop();
                log.InfoFormat("{0} jobs imported from {1} in {2:F3} seconds.", count, cfgOldUploadDataDir, watch.Elapsed.TotalSeconds);
            }
            if (Directory.Exists(cfgOldCancelDataDir))
            {
                Stopwatch watch = Stopwatch.StartNew();
                int count = new UploadCancelFileImport().ImportOldCancelData(cfgOldCancelDataDir);
                watch.Stop();
                log.InfoFormat("{0} canceled jobs imported from {1} in {2:F3} seconds.", count, cfgOldCancelDataDir, watch.Elapsed.TotalSeconds);
            }
        }

        /// <summary>
        /// Adds the open jobs started after the first cutoff and the closed jobs started after the
        /// second to _jobIndex and returns how many were added; a JobKey seen twice throws
        /// ApplicationException and so stops the constructor.
        /// </summary>
        private int LoadOldJobData(DateTime openJobsSince, DateTime closedJobsSince)
        {
            lock (_jobIndex)
            {
                int count = _jobIndex.Count;

                UploadJobDAO dao = new UploadJobDAO();
                
                UploadJobData[] oldOpenJobs = dao.FindOpenJobs(openJobsSince);

                foreach (UploadJobData job in oldOpenJobs)
                {
                    if (!_jobIndex.ContainsKey(job.JobKey))
                    {
                        _jobIndex.Add(job.JobKey, job);
                    }
                    else
                    {
                        throw new ApplicationException("Duplicate JobKey found: " + job.JobKey);
                    }
                }

                UploadJobData[] oldClosedJobs = dao.FindClosedJobs(closedJobsSince);

                foreach (UploadJobData job in oldClosedJobs)
                {
                    if (!_jobIndex.ContainsKey(job.JobKey))
                    {
                        _jobIndex.Add(job.JobKey, job);
                    }
                    else
                    {
                        throw new ApplicationException("Duplicate JobKey found: " + job.JobKey);
                    }
                }

                return _jobIndex.Count - count;
            }
        }

        /// <summary>
        /// Deletes the stored jobs started before the cutoff, and then their temporary and log
        /// files, so the disk holds nothing for jobs that are no longer tracked.
        /// </summary>
        private void CleanupOldJobs(DateTime startedBefore)
        {
            UploadJobDAO dao = new UploadJobDAO();

            UploadJobData[] oldJobs = dao.FindJobsStartedBefore(startedBefore);

            if (oldJobs != null && oldJobs.Length > 0)
            {
                dao.Delete(oldJobs);

                foreach (UploadJobData job in oldJobs)
                {
                    TryDeleteTempFiles(job);

                    // delete log file
                    TryDeleteFile(GetJobLogName(job));
                }
            }
        }

        /// <summary>
        /// Handles jobs left open by the last run, those whose status is ordered before Unknown,
        /// oldest start first, so their queue order follows their original start times.
        /// </summary>
        private void AutoResumeOrStopOpenJobs()
        {
            lock (_jobIndex)
            {
                UploadJobData[] openJobs = _jobIndex.Values
                    .Where(j => j.JobStatus < JobStatus.Unknown)
                    .OrderBy(j => j.StartAt).ToArray();

                foreach (UploadJobData job in openJobs)
                {
                    // With auto-resume off, each open job is only marked stopped; it stays in the
                    // index and can be resumed by request later.
                    if (!Settings.Default.AutoResumeOpenJobs)
                    {
                        job.SetJobStatus(JobStatus.Stopped, "Stopped by shutdown");
                    }
                    else
                    {
                        try
                        {
                            // A failed resume marks the job stopped and sends an UploadError, so
                            // one bad job does not keep the others from resuming.
                            ResumeUpload(job, true);
                        }
                        catch (Exception e)
                        {
                            log.Error("ResumeUpload of " + job.JobKey + " failed: " + e.Message);
                            job.SetJobStatus(JobStatus.Stopped, "Auto-Resume failed");
                            MessagePort.Send(new UploadError(
                                job.JobKey, job.Filename, job.Project,
                                job.JobStatus.ToString(), "Auto-Resume failed"));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Log file path under joblogs: at most the first 200 characters of the file name, then the
        /// JobKey, then ".log"; the key keeps logs of same-named files apart.
        /// </summary>
        private static String GetJobLogName(UploadJobData job)
        {
            if (job == null)
                throw new ArgumentNullException("job");
            String shortName = job.Filename.Substring(0, Math.Min(200, job.Filename.Length));
            return Path.Combine(cfgJobLogsDir, shortName + "." + job.JobKey + ".log");
        }

        private static String GetJobTempName(UploadJobData job)
        {
            if (job == null)
                throw new ArgumentNullException("job");
            return GetJobTempName(job.JobKey, job.Filename);
        }

        /// <summary>
        /// Base path for a job's temp files, to which callers add ".enc", ".cpy" or ".prt"; file
        /// names longer than 200 characters are cut to 200, so a 250 character name keeps its first
        /// 200 characters, followed by "." plus the key and ".job".
        /// </summary>
        private static String GetJobTempName(String jobKey, String filename)
        {
            if (String.IsNullOrEmpty(jobKey))
                throw new ArgumentNullException("jobKey");
            if (String.IsNullOrEmpty(filename))
                throw new ArgumentNullException("filename");
            if (filename.Length > 200)
                return Path.Combine(cfgJobDataDir, filename.Substring(0, 200) + "." + jobKey + ".job");
            else
                return Path.Combine(cfgJobDataDir, filename + "." + jobKey + ".job");
        }

        /// <summary>
        /// Finds the job for the request in the index, then in the database, and otherwise creates
        /// and stores a new one; the result is added to _jobIndex.
        /// </summary>
        private UploadJobData GetJobData(String login, String domain, String passwd, String recipient, String sourcefile, String project)
        {
            String filename = Path.GetFileName(sourcefile);
            String fullpath = Path.GetFullPath(sourcefile);
            // GetJobKey returns a new random GUID on every call, so the key does not depend on
            // these arguments.
            String jobKey = GetJobKey(login, domain, recipient, fullpath, project);
            UploadJobData uploadJob = null;
            lock (_jobIndex)
            {
                // An indexed job is reused only when its file name matches; otherwise the code
                // falls through to a database lookup and a fresh add.
                if (this._jobIndex.TryGetValue(jobKey, out uploadJob))
                {
                    if (uploadJob.Filename == filename)
                        return uploadJob;
                    // replacing job with other file with same key (should not happen!)
                }
            }
            // The database lookup and the save run outside the index lock, so slow storage does
            // not block other index readers.
            uploadJob = LoadJobData(jobKey);
            if (uploadJob == null)
            {
                uploadJob = new UploadJobData(jobKey, login, domain, passwd, recipient, filename, project, fullpath);
                SaveJobData(uploadJob);
            }
            lock (_jobIndex)
            {
                // Add throws ArgumentException when the key is already in the index.
                this._jobIndex.Add(uploadJob.JobKey, uploadJob);
            }
            return uploadJob;
        }

        /// <summary>
        /// Looks a job up by JobKey in the in-memory index only; returns null for unknown keys and
        /// never reads the database.
        /// </summary>
        private UploadJobData GetJobData(String fileid)
        {
            lock (_jobIndex)
            {
                UploadJobData uploadJob;
                if (this._jobIndex.TryGetValue(fileid, out uploadJob))
                {
                    return uploadJob;
                }
            }
            return null;
        }

        /// <summary>
        /// Puts a job at the end of the queue once, reports the new queue length and wakes the
        /// schedulers.
        /// </summary>
        private void QueueFileUpload(UploadJobData uploadJob)
        {
            lock (this._jobQueue)
            {
                // A job already queued keeps its place and status, and no message is sent for it.
                if (_jobQueue.Contains(uploadJob))
                    return;
                uploadJob.SetJobStatus(JobStatus.Queued, null);
                this._jobQueue.Add(uploadJob);
            }
            // The queue count is read after the lock is released, so it can already include later
            // changes.
            MessagePort.Send(new UploadQueueChange(
                uploadJob.JobKey, uploadJob.Filename, uploadJob.Project,
                false, this._jobQueue.Count));
            // The package scheduler is woken only for jobs that still need packaging; the upload
            // scheduler is always woken, because an upload can start while packaging is still
            // writing the file.
            if (!uploadJob.IsPackaged)
                this._tryNextPackageJob.Set();
            this._tryNextUploadJob.Set();
        }

        /// <summary>
        /// Loop of the packaging thread: while fewer than MaxParallelPackageJobs jobs run, it
        /// starts the next job picked by recipient rotation on a pool task; when it finds nothing,
        /// or all slots are taken, it waits for the event or RetryWaitSeconds.
        /// </summary>
        private void PackageJobScheduler()
        {
            bool idle = false;
            Queue<String> recipientLoop = new Queue<String>();
            while (!_stopping)
            {
                try
                {
                    // Skipped after a job was started, so a burst of queued jobs is dispatched
                    // without waiting.
                    if (idle)
                        this._tryNextPackageJob.WaitOne(cfg.RetryWaitSeconds * 1000);
                    // stop run immediately
                    if (_stopping)
                        break;
                    lock (_currPackageJobForUser)
                    {
                        idle = true;
                        // Set before the slot check, so a `continue` with every slot taken makes
                        // the next round wait for an event instead of spinning.
                        if (this._currPackageJobForUser.Count >= cfg.MaxParallelPackageJobs)
                            continue;
                        UploadJobData nextJob = NextPackageJob(recipientLoop);
                        if (nextJob != null)
                        {
                            idle = false;
                            // The forced-retry flag is read and cleared before the run, and the
                            // saved value tells PackageFileHandled whether this run was itself a
                            // forced retry.
                            bool wasForcedRetry = nextJob.ForcedPackageRetry;
                            nextJob.ForcedPackageRetry = false;
                            // Claimed under the lock and released by PackageFileHandled; the
                            // scheduler holds this lock while NextPackageJob takes the _jobQueue
                            // lock.
                            this._currPackageJobForUser.Add(nextJob.Recipient, nextJob);
                            Task packager = Task.Run(() =>
                            {
                                this.PackageFile(nextJob);
                            });
                            // The continuation runs whether the packaging task succeeded or
                            // faulted, so the recipient slot is always released.
                            packager.ContinueWith((t) =>
                            {
                                this.PackageFileHandled(t, nextJob, wasForcedRetry);
                            });
                        }
                    }
                }
                catch (ThreadAbortException)
                {
                    log.Info("UploadService stopping");
                    break;
                }
                catch (Exception e)
                {
                    // Any other loop failure is logged and followed by a full retry pause, so a
                    // repeating failure does not fill the log.
                    log.Error("ProcessPackageJobList failed: " + e.Message, e);
                    Thread.Sleep(cfg.RetryWaitSeconds * 1000);
                }
            }
        }

        /// <summary>
        /// Picks the next job to package by taking turns across recipients: new recipients join the
        /// end of the rotation, each one is checked once per call, and it is moved to the back
        /// before its job is returned.
        /// </summary>
        private UploadJobData NextPackageJob(Queue<String> recipientLoop)
        {
            lock (_jobQueue)
            {
                if (_jobQueue.Count() == 0)
                {
                    // An empty queue resets the rotation, so the next burst of work starts fresh.
                    recipientLoop.Clear();
                    return null;
                }
                // Recipients that have queued jobs right now; rotation entries that are not in
                // this set are dropped during the loop below.
                String[] recipients = _jobQueue.Select(j => j.Recipient).Distinct().ToArray();
                String[] currJobRecipients = this._currPackageJobForUser.Keys.ToArray();
                foreach (String recipient in recipients)
                {
                    if (!recipientLoop.Contains(recipient))
                    {
                        recipientLoop.Enqueue(recipient);
                    }
                }
                // One full turn: for rotation [A, B], the first call takes A and leaves [B, A],
                // and the next call, with A busy, takes B and leaves [A, B].
                int count = recipientLoop.Count();
                for (int i = 0; i < count; i++)
                {
                    String nextRecipient = recipientLoop.Dequeue();
                    if (recipients.Contains(nextRecipient))
                    {
                        recipientLoop.Enqueue(nextRecipient);
                        if (!currJobRecipients.Contains(nextRecipient))
                        {
                            // First queued job of this recipient that has no final size yet, is
                            // not stopped and whose SkipPackage check is false; a recipient with a
                            // running packaging job is passed over.
                            UploadJobData nextJob = _jobQueue.FirstOrDefault(j =>
                                j.FinalSize <= 0
                                && !j.IsStopped
                                && nextRecipient == j.Recipient
                                && !j.SkipPackage()
                                );
                            if (nextJob != null)
                            {
                                return nextJob;
                            }
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Same recipient rotation as NextPackageJob, but a job may start uploading before its
        /// packaging is done, because PerformUpload waits for the encrypted file.
        /// </summary>
        private UploadJobData NextUploadJob(Queue<String> recipientLoop)
        {
            lock (_jobQueue)
            {
                if (_jobQueue.Count() == 0)
                {
                    recipientLoop.Clear();
                    return null;
                }
                String[] recipients = _jobQueue.Select(j => j.Recipient).Distinct().ToArray();
                String[] currJobRecipients = this._currUploadJobForUser.Keys.ToArray();
                foreach (String recipient in recipients)
                {
                    if (!recipientLoop.Contains(recipient))
                    {
                        recipientLoop.Enqueue(recipient);
                    }
                }
                int count = recipientLoop.Count();
                for (int i = 0; i < count; i++)
                {
                    String nextRecipient = recipientLoop.Dequeue();
                    if (recipients.Contains(nextRecipient))
                    {
                        recipientLoop.Enqueue(nextRecipient);
                        if (!currJobRecipients.Contains(nextRecipient))
                        {
                            // Only the recipient's first job that is not stopped is tried; when
                            // its SkipUpload check is true, the turn passes to the next recipient
                            // instead of a later job of the same recipient.
                            UploadJobData nextJob = _jobQueue.FirstOrDefault(j =>
                                !j.IsStopped
                                && nextRecipient == j.Recipient
                                );
                            if (nextJob != null && !nextJob.SkipUpload())
                            {
                                return nextJob;
                            }
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Loop of the upload thread, in the same form as PackageJobScheduler, with
        /// MaxParallelUploadJobs slots and one upload per recipient.
        /// </summary>
        private void UploadJobScheduler()
        {
            bool idle = false;
            Queue<String> recipientLoop = new Queue<String>();
            while (!_stopping)
            {
                try
                {
                    if (idle)
                    {
                        // Idle rounds are when pending server cancels are retried and the session
                        // provider's skip marks are handled, before the thread waits.
                        this.CancelUploadsOnServer();
                        SessionProvider.SkipTestedSessions();
                        this._tryNextUploadJob.WaitOne(cfg.RetryWaitSeconds * 1000);
                    }
                    // stop run immediately
                    if (_stopping)
                        break;
                    lock (this._currUploadJobForUser)
                    {
                        idle = true;
                        if (this._currUploadJobForUser.Count >= cfg.MaxParallelUploadJobs)
                            continue;
                        UploadJobData nextJob = NextUploadJob(recipientLoop);
                        if (nextJob != null)
                        {
                            idle = false;
                            // The slot is released in UploadFileHandled, which always runs as the
                            // continuation of the upload task.
                            this._currUploadJobForUser.Add(nextJob.Recipient, nextJob);
                            Task uploader = Task.Run(() =>
                            {
                                return this.StartUploadFile(nextJob);
                            });
                            uploader.ContinueWith((t) =>
                            {
                                this.UploadFileHandled(t, nextJob);
                            });
                        }
                    }
                }
                catch (ThreadAbortException)
                {
                    log.Info("UploadService stopping");
                    break;
                }
                catch (Exception e)
                {
                    // The message names the package list even though this is the upload loop.
                    log.Error("ProcessPackageJobList failed: " + e.Message, e);
                    Thread.Sleep(cfg.RetryWaitSeconds * 1000);
                }
            }
        }

        /// <summary>
        /// Packages a job into its ".enc" file: the source is compressed as fits its extension and
        /// size, encrypted with the job's AES key and hashed with SHA-256 as it is written; on
        /// success the job gets its final size and checksum and the status Packaged.
        /// </summary>
        private void PackageFile(UploadJobData job)
        {
            if (job.IsStopped)
                return;
            if (job.IsPackaged)
                return;

            String logPrefix = String.Format("Upload job {0}: ", job.Filename);

            String tempname = GetJobTempName(job);
            String encrFilename = tempname + ".enc";
            String copyFilename;
            // With copy mode off, packaging reads the user's file directly from its full path.
            if (cfgCopySourceFile)
                copyFilename = tempname + ".cpy";
            else
                copyFilename = job.FullPath;

            try
            {
                job.CheckInputFileStatus();
                log.Debug(logPrefix + "package file");

                // Both copy-mode branches apply only when the copy flag is on; an existing
                // encrypted file without its copy is taken as complete, and only its hash is
                // computed.
                if (cfgCopySourceFile && !File.Exists(copyFilename) && !File.Exists(encrFilename))
                {
                    log.Error(logPrefix + "Copy of input file missing: " + copyFilename);
                    throw new ApplicationException("Copy of input file missing: " + copyFilename);
                }

                if (cfgCopySourceFile && !File.Exists(copyFilename) && File.Exists(encrFilename))
                {
                    FileInfo encrFile = new FileInfo(encrFilename);
                    if (encrFile.Length < 1)
                    {
                        log.ErrorFormat(logPrefix + "Packaged upload file is empty: " + encrFilename);
                        throw new ApplicationException("Upload file is empty");
                    }

                    if (job.IsStopped)
                        return;

                    log.Debug(logPrefix + "just compute the hash");
                    using (SHA256 hashSha = SHA256.Create())
                    {
                        using (Stream srcstrm = File.OpenRead(encrFilename))
                        {
                            hashSha.ComputeHash(srcstrm);
                        }

                        if (job.IsStopped)
                            return;

                        job.SetCheckData(encrFile.Length, Utils.BytesToHexStr(hashSha.Hash));
                        job.SetJobStatus(JobStatus.Packaged, "Size: " + encrFile.Length + " bytes");

                        SaveJobData(job);
                    }

                    return;
                }

                // A leftover encrypted file is removed first; the file is then created again with
                // FileMode.Create below.
                if (File.Exists(encrFilename))
                    TryDeleteFile(encrFilename);

                if (job.IsStopped)
                    return;

                log.Debug(logPrefix + "starting file compression/encryption");

                // The format is chosen by size: 0 bytes skips compression, under 1 MiB uses
                // BZip2_1M, under 2 MiB BZip2_2M, under 4 MiB BZip2_4M, and anything larger keeps
                // BZip2_8M; a 3 MiB file thus gets BZip2_4M.
                DentalShareFileFormat fileFormat = DentalShareFileFormat.BZip2_8M;
                String extension = Path.GetExtension(job.Filename).TrimStart(".".ToCharArray()).ToLowerInvariant();
                // The extension is compared without its dot and in lower case, so "Scan.ZIP"
                // matches a listed "zip".
                if (NoCompressFileExtensions.Contains(extension))
                {
                    // will not compress already compressed formats
                    fileFormat = DentalShareFileFormat.SkipCompression;
                }
                else
                {
                    // skip compression of empty files - seems to cause problems
                    if (job.FileSize == 0)
                    {
                        fileFormat = DentalShareFileFormat.SkipCompression;
                    }
                    else if (job.FileSize < 1024 * 1024)
                    {
                        fileFormat = DentalShareFileFormat.BZip2_1M;
                    }
                    else if (job.FileSize < 2 * 1024 * 1024)
                    {
                        fileFormat = DentalShareFileFormat.BZip2_2M;
                    }
                    else if (job.FileSize < 4 * 1024 * 1024)
                    {
                        fileFormat = DentalShareFileFormat.BZip2_4M;
                    }
                    else if (job.FileSize < 8 * 1024 * 1024)
                    {
                        fileFormat = DentalShareFileFormat.BZip2_8M;
                    }
                }

                // Reports compression progress through the callback given to Encode below.
                UploadProgressHelper progress = new UploadProgressHelper(job);

                using (SHA256 hashSha = SHA256.Create())
                {
                    // The source is opened with read, write and delete sharing, so the user's
                    // application can still change or remove the file during packaging.
                    using (Stream srcstrm = File.Open(copyFilename, FileMode.Open, FileAccess.Read,
                        FileShare.Read | FileShare.Write | FileShare.Delete))
                    {
                        // Read sharing lets PerformUpload read and send the file while it is still
                        // being written.
                        using (Stream dststrm = File.Open(encrFilename, FileMode.Create, FileAccess.Write, FileShare.Read))
                        {
                            // Layers: Encode writes into the hashing stream, which passes the
                            // bytes through the counting stream to the file, so both the checksum
                            // and the size describe the encrypted bytes that are uploaded.
                            using (CounterStream cntstrm = new CounterStream(dststrm))
                            {
                                using (Stream hashstrm = new HashStream(cntstrm, hashSha))
                                {
                                    SolverenCryptUtil.Encode(srcstrm, hashstrm, fileFormat, 
                                        job.FileAesKey, new OnProgress(progress.UpdateCompressProgress));

                                    // Completes the incremental SHA-256 over everything written,
                                    // so that Hash can be read.
                                    hashSha.TransformFinalBlock(emptybuf, 0, 0);

                                    // The input file is checked again after encoding, so a source
                                    // file that changed while being packaged is noticed before the
                                    // job is marked packaged.
                                    job.CheckInputFileStatus();
                                    // Setting FinalSize here is what tells PerformUpload where the
                                    // growing encrypted file ends.
                                    if (!job.IsPackaged)
                                    {
                                        job.Progress.UpdateCompress(
                                                srcstrm.Position, cntstrm.TotalBytesWritten);
                                        job.SetCheckData(
                                                cntstrm.TotalBytesWritten, Utils.BytesToHexStr(hashSha.Hash));
                                        job.SetJobStatus(JobStatus.Packaged, " Size: " + job.FinalSize + " bytes");

                                        SaveJobData(job);
                                    }
                                }
                            }
                        }
                    }
                }

                // In copy mode the copy is no longer needed once the encrypted file exists.
                if (cfgCopySourceFile)
                {
                    TryDeleteFile(copyFilename);
                }
                log.Debug(logPrefix + "packaging finished");

            }
            catch (UploadJobStoppedException)
            {
                // packaging stopped
                log.Info(logPrefix + "packaging stopped: Job is " + job.JobStatus.ToString());
                // A stopped job gets Undefined, not a failure status, so stopping does not count
                // as a packaging error.
                job.SetJobStatus(JobStatus.Undefined, "Packaging stopped!");
            }
            catch (ApplicationException e)
            {
                log.Error(logPrefix + "packaging failed: " + e.Message, e);
                job.SetJobStatus(JobStatus.Failed_Continue, "Packaging failed: " + e.Message);
            }
            catch (ThreadAbortException e)
            {
                log.Info("UploadService stopping, " + logPrefix + "packaging stopped: " + e.Message, e);
                job.SetJobStatus(JobStatus.Stopped, "Packaging stopped");
            }
            catch (Exception e)
            {
                String msg = UserErrorMessage(e);
                log.Error(logPrefix + "packaging failed: " + e.Message, e);
                job.SetJobStatus(JobStatus.Failed_Continue, "Packaging failed: " + msg);
            }
            finally
            {
                // Any encrypted file left by a run that did not finish packaging is removed, so a
                // later upload never sends half-written data.
                if (!job.IsPackaged && !String.IsNullOrEmpty(encrFilename) && File.Exists(encrFilename))
                    TryDeleteFile(encrFilename);
            }
        }

        /// <summary>
        /// Runs after each packaging task: it updates the job's retry level, releases the recipient
        /// slot and wakes the scheduler, and logs a fault if the task threw.
        /// </summary>
        private void PackageFileHandled(Task task, UploadJobData job, bool wasForcedRetry)
        {
            // A success resets this job's retry level and, unless this run was itself a forced
            // retry, flags every failed unpackaged job in the queue for an immediate retry.
            if (job.IsPackaged)
            {
                job.ResetPackageRetryLevel();
                if (!wasForcedRetry)
                {
                    this.SetForcedPackageRetry(this._jobQueue);
                }
            }
            else if (!wasForcedRetry)
            {
                // A failed normal run raises the retry level; a failed forced retry leaves it
                // unchanged.
                job.NextPackageRetryLevel();
            }
            // The slot is removed only when it still holds this same job; anything else is logged
            // as a mismatch and the entry is left in place.
            lock (this._currPackageJobForUser)
            {
                if (!this._currPackageJobForUser.ContainsKey(job.Recipient))
                {
                    log.Error("Missing Job in currPackageJobForUser " + job.Recipient + ":" + job.JobKey);
                }
                else if (this._currPackageJobForUser[job.Recipient] != job)
                {
                    log.Error("Unexpected Job in currPackageJobForUser " + job.Recipient + ":"
                        + this._currPackageJobForUser[job.Recipient].JobKey + " expected " + job.JobKey);
                }
                else
                {
                    this._currPackageJobForUser.Remove(job.Recipient);
                }
            }
            this._tryNextPackageJob.Set();
            // Exceptions inside PackageFile are caught there, so this branch sees only failures
            // that escaped it.
            if (task.IsFaulted)
            {
                String msg = "PackageFile failed";
                if (task.Exception != null)
                {
                    msg = UserErrorMessage(task.Exception, msg);
                }
                if (job != null)
                    log.Error("Packaging of " + job.Filename + " failed! " + msg, task.Exception);
            }
        }

        /// <summary>
        /// Marks queued jobs whose packaging failed, that have no final size and are not stopped,
        /// for a forced packaging retry; PackageJobScheduler reads and clears the flag.
        /// </summary>
        private void SetForcedPackageRetry(List<UploadJobData> joblist)
        {
            lock (joblist)
            {
                foreach (UploadJobData job in joblist)
                {
                    if (job.IsPackageFailed && job.FinalSize == 0 && !job.IsStopped)
                    {
                        job.ForcedPackageRetry = true;
                    }
                }
            }
        }

        /// <summary>
        /// Runs after each upload task: it frees the recipient slot, records a retry for a task
        /// that threw, wakes the scheduler, removes stopped or finished jobs from the queue with a
        /// queue message, and removes temp files of finished jobs unless KeepEncryptedFile is set.
        /// </summary>
        private void UploadFileHandled(Task task, UploadJobData job)
        {
            lock (this._currUploadJobForUser)
            {
                if (!this._currUploadJobForUser.ContainsKey(job.Recipient))
                {
                    log.Error("Missing Job in currUploadJobForUser " + job.Recipient + ":" + job.JobKey);
                }
                else if (this._currUploadJobForUser[job.Recipient] != job)
                {
                    log.Error("Unexpected Job in currUploadJobForUser " + job.Recipient + ":"
                        + this._currUploadJobForUser[job.Recipient].JobKey + " expected " + job.JobKey);
                }
                else
                {
                    this._currUploadJobForUser.Remove(job.Recipient);
                }
            }
            if (task.IsFaulted)
            {
                String msg = "StartUploadFile failed";
                if (task.Exception != null)
                {
                    msg = UserErrorMessage(task.Exception, msg);
                }
                if (job != null)
                {
                    log.Error("Upload of " + job.Filename + " failed! " + msg, task.Exception);
                    // Only a status ordered before Failed_Retry is raised to it, so a more
                    // specific failure set by StartUploadFile is kept.
                    if (job.JobStatus < JobStatus.Failed_Retry)
                    {
                        job.SetJobStatus(JobStatus.Failed_Retry, msg);
                        job.NextUploadRetryLevel();
                    }
                }
            }
            SessionProvider.SkipTestedSessions();
            _tryNextUploadJob.Set();
            // Jobs that are still failing stay in the queue, so they are picked up again.
            if (job.IsStopped || job.IsFinished)
            {
                lock (this._jobQueue)
                {
                    this._jobQueue.Remove(job);
                }
                // A finished job is reported with the finished flag; a stopped one is reported
                // with its status text.
                if (job.JobStatus == JobStatus.Finished)
                {
                    MessagePort.Send(new UploadQueueChange(
                        job.JobKey, job.Filename, job.Project,
                        true, this._jobQueue.Count));
                }
                else
                {
                    MessagePort.Send(new UploadQueueChange(
                        job.JobKey, job.Filename, job.Project,
                        job.JobStatus.ToString(), this._jobQueue.Count));
                }
            }
            if (job.IsFinished && !cfg.KeepEncryptedFile)
            {
                TryDeleteTempFiles(job);
            }
        }

        /// <summary>
        /// Uploads one job: it builds the list of servers to try, initializes or resumes the upload
        /// on each in turn and sends the data, then records the retry level, sends any error notice
        /// and saves the job; returns true when the job finished, needs an immediate restart or an
        /// upload was started.
        /// </summary>
        private bool StartUploadFile(UploadJobData job)
        {
            if (job.IsStopped || job.IsPackageFailed)
                return false;

            job.SetJobStatus(JobStatus.Started, null);
            // The start message is sent only on a job's first try, so retries do not repeat it.
            if (job.RetryLevel == 0)
            {
                MessagePort.Send(new UploadQueueChange(
                    job.JobKey, job.Filename, job.Project,
                    false, job.JobStatus.ToString(), this._jobQueue.Count));
            }

            log.InfoFormat("Upload job {0} scheduled to start", job.Filename);

            List<String> tryIHubServers = new List<String>();
            bool uploaded = false;

            int tryHubsCount = 0;
            try
            {
                // Without mirrors from an earlier grant, the user's whitelist is used; below
                // SwitchToMirrorLevel only the first server is tried, and from that level on,
                // every server in the list.
                if (job.Mirrors == null || job.Mirrors.Length == 0)
                {
                    IList<String> whitelist = GetWhiteListServers(job.UserLogin, job.UserDomain, job.UserPasswd);
                    if (job.UploadRetryLevel < cfg.SwitchToMirrorLevel)
                        tryIHubServers.Add(whitelist[0]);
                    else
                        tryIHubServers.AddRange(whitelist);
                }
                else if (job.UploadRetryLevel < cfg.SwitchToMirrorLevel)
                {
                    tryIHubServers.Add(job.Mirrors[0]);
                }
                else
                {
                    tryIHubServers.AddRange(job.Mirrors);
                }
            }
            catch (Exception e)
            {
                String errorMsg = UserErrorMessage(e);
                log.Error("Upload " + job.Filename + " job ended: " + job.JobStatus.ToString()
                    + " : " + errorMsg + "/" + e.Message);
                if (!job.IsStopped)
                {
                    // Failing to get the whitelist through an authentication fault stops the job;
                    // any other error leaves it to be retried.
                    if (e is FaultException<AuthenticationFault>)
                        job.SetJobStatus(JobStatus.Stopped, errorMsg);
                    else
                        job.SetJobStatus(JobStatus.Failed_Retry, errorMsg);
                }
                // Counts as a try, so the retry bookkeeping after the loop still runs when no
                // server could be listed.
                tryHubsCount++;
            }

            foreach (String ihubServer in tryIHubServers)
            {
                // During shutdown the job is left without saving or changing its status.
                if (_stopping)
                    return false;
                if (job.IsStopped)
                    break;
                Session session = null;
                try
                {
                    tryHubsCount++;

                    session = SessionProvider.GetSession(ihubServer, job.UserDomain, job.UserLogin, job.UserPasswd);
                    // Servers that the session provider marks to skip do not count as tries.
                    if (session.TestSkip())
                    {
                        tryHubsCount--;
                        continue;
                    }
                    if (job.IsStopped)
                        break;
                    job.SetJobStatus(JobStatus.Started, "!");

                    // After this, the job holds an upload ID and the server's mirror list, or it
                    // has been marked finished or blocked.
                    UploadJobSessionGrant jobSessionGrant = InitUpload(job, session);
                    uploaded = true;

                    // A cancel that came while the upload was initializing is passed on to the
                    // server right away.
                    if (job.JobStatus == JobStatus.Canceled)
                    {
                        CancelUploadOnServer(job);
                        break;
                    }

                    MessagePort.Send(new UploadQueueChange(
                        job.JobKey, job.Filename, job.Project,
                        false, job.JobStatus.ToString(), this._jobQueue.Count));

                    SessionProvider.SetForcedRetry();
                    // The server granted the upload but is not one of the job's mirrors; returning
                    // true ends this attempt, and the job, still queued, is started again with the
                    // new mirror list.
                    if (jobSessionGrant.WrongSessionServer)
                    {
                        // restart job with same session after mirror list update
                        return true;
                    }

                    MessagePort.Send(job.Progress);

                    // Sends chunks until the file is done or an error sets the job's status; its
                    // exceptions are handled inside it.
                    this.PerformUpload(jobSessionGrant);
                }
                catch (Exception e)
                {
                    // An AggregateException from the service call is unwrapped one level before
                    // its type is checked.
                    Exception ex = e is AggregateException ? e.InnerException : e;
                    if (ex is System.ServiceModel.FaultException<InvalidFileIdException>)
                    {
                        String errorMsg = UserErrorMessage(ex);
                        var fault = (ex as System.ServiceModel.FaultException<InvalidFileIdException>);
                        log.Error("Upload " + job.Filename + " job ended: " + job.JobStatus.ToString()
                            + " : " + errorMsg + " : " + fault.Detail.message);
                        if (job.JobStatus != JobStatus.Finished)
                        {
                            job.SetJobStatus(JobStatus.Failed_Retry, "File upload failed:" + errorMsg);
                            // An invalid file ID at the top retry level cancels the server-side
                            // upload, if any, and clears the upload data so the next try starts a
                            // new upload.
                            if (job.UploadRetryLevel >= cfg.MaxRetryLevel)
                            {
                                if (!String.IsNullOrEmpty(job.UploadID))
                                {
                                    this.CancelUploadOnServer(job);
                                }
                                job.ResetUploadData(true);
                            }
                        }
                    }
                    else if (ex is System.ServiceModel.FaultException)
                    {
                        String errorMsg = UserErrorMessage(ex);
                        log.Error("Upload " + job.Filename + " job ended: " + job.JobStatus.ToString()
                            + " : " + errorMsg + "/" + ex.Message);
                        if (!job.IsStopped)
                        {
                            // Authorization and authentication faults stop the job, because a
                            // retry with the same credentials cannot succeed.
                            if (ex is System.ServiceModel.FaultException<AuthorizationException>
                                || ex is System.ServiceModel.FaultException<AuthenticationException>)
                                job.SetJobStatus(JobStatus.Stopped, errorMsg);
                            else
                                job.SetJobStatus(JobStatus.Failed_Retry, errorMsg);
                        }
                    }
                    else
                    {
                        String errorMsg = UserErrorMessage(ex);
                        log.Error("Upload " + job.Filename + " job ended: " + job.JobStatus.ToString()
                            + " : " + errorMsg + " " + ex.Message);
                        if (!job.IsStopped)
                        {
                            job.SetJobStatus(JobStatus.Failed_Retry, errorMsg);
                        }
                        // Transport-level errors push the session's skip level, so this server is
                        // passed over for a while unless the session is in a forced retry.
                        if (session != null && !session.ForcedRetry)
                            session.NextSkipLevel();
                    }
                }
                if (job.IsFinished)
                    break;
            }
            // Raises the upload retry level once per failed round in which some server was tried,
            // and logs when the next try is postponed.
            if (!_stopping && tryHubsCount > 0 && job.JobStatus == JobStatus.Failed_Retry)
            {
                job.NextUploadRetryLevel();
                if (job.RetryAt > DateTime.Now)
                {
                    log.WarnFormat("Upload job {0} failed, postponed until {1}",
                        job.Filename, job.RetryAt.ToString());
                }
                // Notifies on a fixed period: with a period of 60 and MinSkipLevel 3, retry counts
                // 3, 63, 123 and so on send an UploadError; a period of 1 makes the remainder 0
                // every time, so every failure notifies.
                if ((job.RetryCount % cfgRepeatErrorNotify) == Math.Min(cfg.MinSkipLevel, cfgRepeatErrorNotify - 1))
                {
                    MessagePort.Send(new UploadError(
                        job.JobKey, job.Filename, job.Project,
                        job.JobStatus.ToString(), job.LastComment, job.RetryLevel));
                }
            }
            else
            if (job.JobStatus >= JobStatus.Unknown && job.JobStatus < JobStatus.Canceled)
            {
                // Ending statuses ordered from Unknown up to, but not including, Canceled are
                // reported here.
                MessagePort.Send(new UploadError(
                    job.JobKey, job.Filename, job.Project,
                    job.JobStatus.ToString(), job.LastComment, job.RetryLevel));
            }
            // Saved on every path past the server loop, so the retry level and status survive a
            // restart.
            SaveJobData(job);
            if (job.IsFinished)
            {
                if (!cfg.KeepEncryptedFile)
                {
                    TryDeleteTempFiles(job);
                }
                return true;
            }
            // False when no server accepted the upload, for example when every server was skipped.
            return uploaded;
        }

        /// <summary>
        /// Starts or resumes the job's upload on the session's server, records the server's answer
        /// in the job and saves it; the returned grant also says whether the session's server is
        /// one of the job's mirrors.
        /// </summary>
        private UploadJobSessionGrant InitUpload(UploadJobData job, Session session)
        {
            String logPrefix = String.Format("Init job {0}: ", job.Filename);

            log.Debug(logPrefix + "Started!");

            // Null when the job has no upload ID yet; then a new upload is requested with the file
            // name, sizes, hash, recipient and AES data.
            uploadGrant uploadGrant = CreateUploadGrant(job);
            if (uploadGrant != null)
            {
                log.Debug(logPrefix + "resume upload");
                uploadGrant = session.resumeUpload(uploadGrant);
                log.Debug(logPrefix + "resume upload: " + uploadGrant.id + ", " + uploadGrant.resumePosition);
            }
            else
            {
                log.Debug(logPrefix + "init upload");
                uploadGrant = session.initUpload(CreateUploadRequest(job));
            }
            // A blocked or already finished upload is recorded with the server's ID, key data and
            // position; otherwise a new upload ID and mirror list are stored only when the job had
            // none.
            if (uploadGrant.isBlocked)
            {
                job.BlockedOnServer(uploadGrant.id, uploadGrant.fileAes, uploadGrant.resumePosition);
                log.InfoFormat("Finished on server  {0};  ID={1}", job.Filename, job.UploadID);
            }
            else if (uploadGrant.isFinished)
            {
                job.FinishedOnServer(uploadGrant.id, uploadGrant.mirrors, uploadGrant.fileAes, uploadGrant.resumePosition);
                log.InfoFormat("Finished on server  {0};  ID={1}", job.Filename, job.UploadID);
            }
            else if (String.IsNullOrEmpty(job.UploadID))
            {
                job.InitializedOnServer(uploadGrant.id, uploadGrant.mirrors);
                log.InfoFormat("Upload initialized  {0};  ID={1}", job.Filename, job.UploadID);
            }

            bool wrongSessionServer = false;
            // Mirror names are normalized with AdjustProtocol and compared with the session host
            // ignoring case; with no mirrors, or no match, the resume position from this server is
            // not taken.
            if (job.Mirrors == null || job.Mirrors.All(m => !String.Equals(Session.AdjustProtocol(m), session.ServiceHost, StringComparison.InvariantCultureIgnoreCase)))
            {
                wrongSessionServer = true;
            }
            else
            {
                // Where the next chunk starts; PerformUpload and UploadNextChunk move forward from
                // this offset.
                job.ResumeOffset = uploadGrant.resumePosition;
            }
            SaveJobData(job);

            return new UploadJobSessionGrant(job, session, uploadGrant, wrongSessionServer);
        }

        /// <summary>
        /// Sends the encrypted file in chunks from the job's resume offset, waiting for the
        /// packager to write more, and finalizes the upload once the server holds exactly FinalSize
        /// bytes; errors are turned into job statuses here and not thrown.
        /// </summary>
        private void PerformUpload(UploadJobSessionGrant jobSessionGrant)
        {
            UploadJobData job = jobSessionGrant.Job;
            Session session = jobSessionGrant.Session;
            String logPrefix = String.Format("Upload job {0}: ", job.Filename);
            String tempname = GetJobTempName(job);
            String encrFilename = tempname + ".enc";

            UploadProgressMonitor monitor = null;

            try
            {
                monitor = new UploadProgressMonitor(job.Progress);
                // Packaging may not have created the file yet; the loop polls every 10
                // milliseconds and gives up when the service stops or the job stops or fails to
                // package.
                while (!File.Exists(encrFilename))
                {
                    if (_stopping || job.IsPackageFailed || job.IsStopped)
                        return;
                    try
                    {
                        Thread.Sleep(_fileSystemWaitTime);
                    }
                    catch (ThreadInterruptedException)
                    {
                    }
                }

                if (_stopping || job.IsPackageFailed || job.IsStopped)
                    return;

                // ReadWrite sharing lets this reader work alongside the packager that is still
                // writing.
                using (FileStream encstrm = File.Open(encrFilename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    bool sentData = true;

                    while (sentData)
                    {
                        // wait for another half block or EOF
                        while (encstrm.Length <= job.ResumeOffset + cfg.UploadBlockSize / 2)
                        {
                            // Waits until more than half a block lies beyond the resume offset;
                            // with a 64 KiB block and offset 0, more than 32 KiB must be written
                            // before a chunk is sent.
                            if (_stopping || job.IsPackageFailed || job.IsStopped)
                                return;
                            // Once the final size is known, a tail shorter than half a block is
                            // sent without waiting.
                            if (job.FinalSize > 0 && job.FinalSize <= job.ResumeOffset + cfg.UploadBlockSize / 2)
                                break;
                            try
                            {
                                Thread.Sleep(_fileSystemWaitTime);
                            }
                            catch (ThreadInterruptedException)
                            {
                            }
                        }

                        if (_stopping || job.IsPackageFailed || job.IsStopped)
                            return;

                        if (job.FinalSize > 0)
                        {
                            // The server holds the whole file: progress is reported and the upload
                            // is finalized with its length and checksum.
                            if (job.ResumeOffset == job.FinalSize)
                            {
                                job.Progress.UpdateUpload(job.FinalSize, job.ResumeOffset);
                                MessagePort.Send(job.Progress);

                                job.SetJobStatus(JobStatus.Uploaded, "File upload completed");
                                finalizeRequest finalizeGrant = CreateFinalizeRequest(job);
                                try
                                {
                                    // Finalize calls take a semaphore permit, limiting them to
                                    // MaxParallelUploadJobs and letting Stop wait for them.
                                    _finalizeSemaphore.Wait();
                                    job.SetJobStatus(JobStatus.Finalizing, "File Upload finalizing...");
                                    session.finalizeUpload(finalizeGrant);
                                    job.SetJobStatus(JobStatus.Finished, "File Upload finished");
                                    SaveJobData(job);
                                }
                                finally
                                {
                                    this._finalizeSemaphore.Release();
                                }
                                log.Info(logPrefix + "Data Upload Finished");
                                return;
                            }
                            // A server copy longer than the local file cannot be resumed; the
                            // server upload is canceled, the upload data reset and the encrypted
                            // file deleted, so the job is packaged and uploaded again.
                            if (job.ResumeOffset > job.FinalSize)
                            {
                                log.Error(logPrefix + "file on server is larger than local one // cancel on server and retry");
                                log.Debug(logPrefix + "got resume offset " + job.ResumeOffset + " for final size " + job.FinalSize + " from " + session.ServiceHost);

                                job.SetJobStatus(JobStatus.Failed_Continue, "Resume position too large");
                                CancelUploadOnServer(job);
                                job.ResetUploadData();
                                encstrm.Close();
                                TryDeleteFile(encrFilename);
                                return;
                            }
                        }
                        // Seeks only when the stream position differs from the resume offset, such
                        // as on the first chunk of a resumed upload or after the server kept fewer
                        // bytes than were sent.
                        if (job.ResumeOffset > 0 && encstrm.Position != job.ResumeOffset)
                        {
                            encstrm.Seek(job.ResumeOffset, SeekOrigin.Begin);
                        }

                        // True lets the loop send the next chunk; false ends the upload, with the
                        // job's status showing why.
                        sentData = UploadNextChunk(job, session, encstrm, logPrefix);
                    }
                }

                return;
            }
            catch (Exception e)
            {
                Exception ex = e is AggregateException ? e.InnerException : e;
                // The server's validation of the finished file failed; the upload is canceled and
                // the local package deleted, so the next try starts over.
                if (ex is System.ServiceModel.FaultException<FilesMissmatchException>)
                {
                    var fault = ex as System.ServiceModel.FaultException<FilesMissmatchException>;
                    log.Error(logPrefix + "Upload finalize failed: " + fault.Detail.message);
                    job.SetJobStatus(JobStatus.Failed_Retry, "File validation failed on Server");
                    CancelUploadOnServer(job);
                    job.ResetUploadData();
                    TryDeleteFile(encrFilename);
                }
                else if (ex is System.ServiceModel.FaultException)
                {
                    String errorMsg = UserErrorMessage(ex);
                    log.Error(logPrefix + "Upload failed: " + errorMsg + "/" + ex.Message);
                    job.SetJobStatus(JobStatus.Failed_Retry, "Upload failed: " + errorMsg);
                }
                else if (ex is System.ServiceModel.CommunicationException)
                {
                    String errorMsg = UserErrorMessage(ex);
                    log.Error(logPrefix + "Upload failed: " + errorMsg + " " + ex.Message);
                    job.SetJobStatus(JobStatus.Failed_Retry, "Upload failed: " + errorMsg);
                }
                else if (ex is TimeoutException)
                {
                    log.Error(logPrefix + "Upload timed out:  " + ex.Message);
                    // A timeout during finalize leaves the server outcome unknown: the job becomes
                    // Unknown and is flagged, which CancelUpload uses to keep the job in the
                    // index.
                    if (job.JobStatus == JobStatus.Finalizing)
                    {
                        job.finalizingUnknown = true;
                        job.SetJobStatus(JobStatus.Unknown, "Upload timed out! ");
                    }
                    else
                    {
                        job.SetJobStatus(JobStatus.Failed_Wait, "Upload timed out! ");
                    }
                }
                else if (ex is IOException)
                {
                    String errorMsg = UserErrorMessage(ex);
                    log.Error(logPrefix + "Upload failed: " + errorMsg + " " + ex.Message);
                    job.SetJobStatus(JobStatus.Failed_Continue, "Upload failed: " + errorMsg);
                }
                else if (ex is ApplicationException)
                {
                    String errorMsg = UserErrorMessage(ex);
                    if (ex.InnerException != null)
                        errorMsg = errorMsg + " : " + UserErrorMessage(ex.InnerException);
                    log.Error(logPrefix + "Upload failed: " + errorMsg, ex);
                    job.SetJobStatus(JobStatus.Failed_Retry, "Upload failed: " + errorMsg);
                }
                else if (ex is ThreadAbortException)
                {
                    log.Error(logPrefix + "Upload stopped: " + ex.Message);
                    job.SetJobStatus(JobStatus.Undefined, "Upload stopped");
                }
                else if (ex != null)
                {
                    String errorMsg = UserErrorMessage(ex);
                    log.Error(logPrefix + "Upload failed: " + errorMsg + " " + ex.Message);
                    job.SetJobStatus(JobStatus.Failed_Retry, "Upload failed: " + errorMsg);
                }
                return;
            }
            finally
            {
                // Failed jobs get their progress marked as stalled, and the progress monitor is
                // always closed.
                if (job.IsFailed)
                {
                    job.Progress.Stalled();
                }
                if (monitor != null)
                {
                    monitor.Close();
                    monitor.Dispose();
                }
            }
        }

        /// <summary>
        /// Deletes the job's temporary files for every suffix in TEMP_EXTENTIONS, skipped when the
        /// jobdata directory itself is gone.
        /// </summary>
        private static void TryDeleteTempFiles(UploadJobData job)
        {
            String temp = GetJobTempName(job);
            if (Directory.Exists(Path.GetDirectoryName(temp)))
            {
                foreach (String ext in TEMP_EXTENTIONS)
                {
                    TryDeleteFile(temp + ext);
                }
            }
        }

        private static bool TryDeleteFile(String filename)
        {
            return Utils.TryDelete(filename, false, cfgTryDeleteFileTimeout);
        }

        private static bool TryDeleteDir(String foldername)
        {
            return Utils.TryDelete(foldername, true, cfgTryDeleteFileTimeout);
        }

        /// <summary>
        /// Builds the client view of a job; a failed input file check is reported through the
        /// JobInfo constructor's flag.
        /// </summary>
        private static JobInfo CreateJobInfo(UploadJobData job)
        {
            if (job == null)
                throw new ArgumentNullException("job");
            JobInfo jobInfo = new JobInfo(job.JobKey, job.UploadID, job.Filename, job.FullPath,
                job.Project, job.Sender, job.Recipient,
                job.FileTime, job.FileSize, !job.CheckInputFileStatusBool());
            jobInfo.Status = job.JobStatus.ToString();
            jobInfo.Reason = job.LastComment;
            if (job.StartAt > DateTime.MinValue)
                jobInfo.StartedAt = job.StartAt;
            if (job.FinishAt > DateTime.MinValue)
                jobInfo.FinishedAt = job.FinishAt;
            jobInfo.RetryLevel = job.RetryLevel;
            // Progress is included only once the job has been retried or its status is ordered
            // after Started.
            if (job.RetryCount > 0 || job.JobStatus > JobStatus.Started)
            {
                jobInfo.Progress = job.Progress;
            }
            return jobInfo;
        }

        private static uploadRequest CreateUploadRequest(UploadJobData job)
        {
            if (job == null)
                throw new ArgumentNullException("job");

            uploadRequest uploadRequest = new uploadRequest();
            // The server file name is the project and file name joined as a path, for example
            // "caseA" and "scan.stl" give "caseA\scan.stl".
            uploadRequest.fileName = Path.Combine(job.Project, job.Filename);
            uploadRequest.originalLength = job.FileSize;
            uploadRequest.originalHash = job.FileHash;
            uploadRequest.toUser = job.Recipient;
            uploadRequest.fileAes = job.FileAes;
            return uploadRequest;
        }

        /// <summary>
        /// A grant to resume an existing upload from the job's ID, resume offset and mirrors; null
        /// when no upload ID exists yet, which InitUpload and CreateUploadCancel both test.
        /// </summary>
        private static uploadGrant CreateUploadGrant(UploadJobData job)
        {
            if (job == null)
                throw new ArgumentNullException("job");
            if (String.IsNullOrEmpty(job.UploadID))
                return null;

            uploadGrant uploadResume = new uploadGrant();
            uploadResume.id = job.UploadID;
            uploadResume.resumePosition = job.ResumeOffset;
            // The mirror array is cloned, so the request does not share the job's array.
            if (job.Mirrors != null)
                uploadResume.mirrors = (String[])job.Mirrors.Clone();

            return uploadResume;
        }

        /// <summary>
        /// Request that closes an upload; it needs the upload ID, the checksum and a positive final
        /// size, and throws before any server call when one is missing.
        /// </summary>
        private static finalizeRequest CreateFinalizeRequest(UploadJobData job)
        {
            if (job == null)
                throw new ArgumentNullException("job");
            if (String.IsNullOrEmpty(job.UploadID))
                throw new ArgumentNullException("job.UploadID");
            if (String.IsNullOrEmpty(job.Checksum))
                throw new ArgumentNullException("job.Checksum");
            if (job.FinalSize <= 0)
                throw new ArgumentOutOfRangeException("job.FinalSize");

            finalizeRequest finalizeRequest = new finalizeRequest();
            finalizeRequest.id = job.UploadID;
            finalizeRequest.length = job.FinalSize;
            finalizeRequest.checksum = job.Checksum;
            return finalizeRequest;
        }

        /// <summary>
        /// Builds the stored cancel record from the job's credentials, upload ID and mirror list;
        /// null when the job never got an upload ID.
        /// </summary>
        private static UploadCancel CreateUploadCancel(UploadJobData job)
        {
            uploadGrant uploadResume = CreateUploadGrant(job);
            if (uploadResume == null)
                return null;

            // The last argument is true only for jobs in Unknown status, whose cancel must reach
            // every mirror.
            return new UploadCancel(job.UserLogin, job.UserDomain, job.UserPasswd
                , uploadResume.id
                , MirrorListPool.GetMirrorList(job.Mirrors)
                , job.JobKey, job.JobStatus == JobStatus.Unknown
                );
        }

        /// <summary>
        /// Sends one chunk from the current stream position over HTTP while reporting progress,
        /// then moves the resume offset to the file length the server reports; returns true to go
        /// on with the next chunk, false when the job should stop or has been given a failure
        /// status, and throws on unexpected errors.
        /// </summary>
        private bool UploadNextChunk(UploadJobData job, Session session, FileStream encstrm, String logPrefix)
        {
            log.Debug(logPrefix + "starting chunk upload");
            job.SetJobStatus(JobStatus.Undefined, "File chunk upload started");
            job.Progress.UpdateUpload(encstrm.Length, job.ResumeOffset);

            // One login attempt is made for a session that is not logged in; a session still
            // logged out ends the chunk with an ApplicationException.
            if (!session.IsLoggedin)
                session.Login(true);
            if (!session.IsLoggedin)
                throw new ApplicationException("Session is not logged in!");

            UploadResult httpResponse;

            int blockSize = cfg.UploadBlockSize;
            int chunkSize = curUploadChunkSize;
            // A session without a successful send yet uses a single block; a buffered session is
            // capped at eight blocks.
            if (!session.SendSuccessfully)
            {
                chunkSize = blockSize;
            }
            else if (!session.SendDataStreamed && chunkSize > maxBufferedChunkSize)
            {
                chunkSize = maxBufferedChunkSize;
            }

            long chunkLength;
            // The last chunk is cut to what is left: with FinalSize 10 MiB, offset 9.5 MiB and
            // chunk 2 MiB, 0.5 MiB is sent.
            if (job.FinalSize > 0)
                chunkLength = Math.Min(chunkSize, job.FinalSize - job.ResumeOffset);
            else
                chunkLength = chunkSize;

            // Nothing is left to send; true returns to PerformUpload, which then finalizes or
            // handles an offset past the end.
            if (chunkLength <= 0)
                return true;

            // For example "streamed  in 2048kB chunks"; only a change of mode is logged at Info
            // level.
            String uploadMode = $"{(session.SendDataStreamed ? "streamed " : "buffered ")} in {chunkSize / 1024}kB chunks";
            if (FileTransferEngine.LastFileUploadMode != uploadMode)
            {
                FileTransferEngine.LastFileUploadMode = uploadMode;
                log.Info("Upload file " + uploadMode); 
            }
            else
            {
                log.Debug("Upload file " + uploadMode);
            }

            log.Debug("Upload to " + session.ServiceHost + " (" + session.UploadUrl + "), resume at " + job.ResumeOffset);
            try
            {
                Stopwatch w = Stopwatch.StartNew();
                using (LimitedStream limitedStream = new LimitedStream(encstrm, false, chunkLength, !session.SendDataStreamed, _fileSystemWaitTime))
                {
                    using (UploadRequest httpRequest = new UploadRequest(session, job, limitedStream, blockSize))
                    {
                        try
                        {
                            long progressPortion = job.ResumeOffset;
                            w.Restart();
                            // The request runs in the background while this thread polls it every
                            // 10 milliseconds.
                            Task<HttpResponseMessage> chunkTask = httpRequest.Run();
                            Stopwatch progressWatch = Stopwatch.StartNew();

                            while (!httpRequest.IsCompleted)
                            {
                                // Stopping the service or the job cancels the HTTP request at
                                // once.
                                if (_stopping || job.IsPackageFailed || job.IsStopped)
                                {
                                    httpRequest.Cancel();
                                    break;
                                }

                                // When packaging finishes during the chunk, the byte limit is
                                // lowered to what is left, so the chunk does not run past the
                                // final size.
                                if (job.FinalSize > 0 && chunkLength > job.FinalSize - job.ResumeOffset)
                                {
                                    limitedStream.TransferBytesLimit = chunkLength = job.FinalSize - job.ResumeOffset;
                                }

                                // Progress is updated when the stream moved forward or once more
                                // than a second has passed since the request started.
                                long progress = Math.Min(encstrm.Position, encstrm.Length);
                                if (progress > progressPortion || progressWatch.ElapsedMilliseconds > 1000)
                                {
                                    job.Progress.UpdateUpload(encstrm.Length, progress, limitedStream.Monitoring.CurrentRate);
                                    progressPortion = progress;				
                                }

                                // When the whole chunk has been handed over, the loop waits on the
                                // request task itself, which returns early once the response
                                // arrives.
                                if (limitedStream.TransferredBytes >= limitedStream.TransferBytesLimit)
                                    chunkTask.Wait(_fileSystemWaitTime);
                                else
                                    Task.Delay(_fileSystemWaitTime).Wait();

                                if (httpRequest.IsCompleted)
                                    break;
                            }

                            // Leaving the loop with the request still running means it was
                            // stopped, and the request is canceled.
                            if (!httpRequest.IsCompleted)
                                httpRequest.Cancel();

                            long uploadProgress = Math.Min(encstrm.Position, encstrm.Length);
                            log.DebugFormat("Current upload {0} of {1}", uploadProgress, encstrm.Length);

                            log.DebugFormat("UploadRequest took {0:F3} seconds for {1} bytes.", 
                                w.Elapsed.TotalSeconds, limitedStream.TransferredBytes);                             			

                            if (_stopping || job.IsPackageFailed || job.IsStopped)
                            {
                                return false;
                            }

                            // Only a request that completed successfully has a result to read.
                            if (chunkTask.IsCompletedSuccessfully)
                            {
                                httpResponse = GetUploadResult(httpRequest);
                            }
                            else
                            {
                                if (chunkTask.IsFaulted)
                                {
                                    // The task exception is unwrapped twice, so a timeout that the
                                    // HTTP layer wraps is still recognized.
                                    Exception chunkException = chunkTask?.Exception?.InnerException;
                                    chunkException = chunkException.InnerException ?? chunkException;
                                    if (chunkException is TimeoutException)
                                    {
                                        job.SetJobStatus(JobStatus.Failed_Retry, "Upload call timed out");
                                        log.Warn("Upload call timed out: " + chunkException.Message);
                                        // A timeout shrinks the shared chunk size for all later
                                        // chunks; other errors switch the session's HTTP options
                                        // instead.
                                        ReduceChunkSize(chunkSize);
                                    }
                                    else
                                    {
                                        job.SetJobStatus(JobStatus.Failed_Retry, "Upload failed with " + chunkException.GetType().Name);
                                        session.ToggleHttpFlags();
                                    }
                                    log.Debug("Upload failed with " + chunkException.Message, chunkTask.Exception);
                                    return false;
                                }
                                else if (chunkTask.IsCanceled)
                                {
                                    log.Debug("Upload task canceled for other reason");
                                    return false;
                                }
                                else
                                {
                                    log.Warn("Unexpected upload task status " + chunkTask.Status.ToString());
                                    job.SetJobStatus(JobStatus.Failed_Retry, "Upload ended with invalid status " + chunkTask.Status.ToString());
                                    return false;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // reduce chunk size on TimeoutException
                            if (ex is TimeoutException)
                                ReduceChunkSize(chunkSize);
                            else
                                session.ToggleHttpFlags();
                            // Throws its own ApplicationException when the HTTP request had
                            // succeeded; otherwise the original exception is rethrown to
                            // PerformUpload.
                            CheckUnexpectedResponce(httpRequest, logPrefix, ex);
                            throw;
                        }

                        // The offset moves only when the server holds more than before; for
                        // example, offset 4 MiB and a reported length of 6 MiB give 2 MiB sent.
                        if (httpResponse.FileLength > job.ResumeOffset)
                        {
                            long lastSentSize = httpResponse.FileLength - job.ResumeOffset;
                            job.ResumeOffset = httpResponse.FileLength;

                            session.SendSuccessfully = true;
                            job.ResetSkipUploadLevel();

                            // Growth is judged only on chunks sent in full at the current size, so
                            // a short last chunk does not change it.
                            if (lastSentSize == chunkSize)
                            {
                                // only adjust when chunk size was send
                                AdjustSuccessfullChunkSize(chunkSize, w.Elapsed);
                            }
                        }

                        if (_stopping || job.IsPackageFailed || job.IsStopped)
                        {
                            return false;
                        }

                        job.Progress.UpdateUpload(encstrm.Length, job.ResumeOffset, limitedStream.Monitoring.TotalRate);

                        // Any server text is added to the job's status log.
                        if (!String.IsNullOrEmpty(httpResponse.Message))
                            job.SetJobStatus(JobStatus.Undefined, "server answer: " + httpResponse.Message);

                        if (_stopping || job.IsPackageFailed || job.IsStopped)
                        {
                            return false;
                        }

                        // Continue together with Success is the only answer that goes on to the
                        // next chunk.
                        if (httpResponse.ContinueCode == UploadContinueCode.Continue
                            && httpResponse.ReturnCode == UploadReturnCode.Success)
                        {
                            return true;
                        }

                        JobStatus status;
                        String errorCode;
                        // With no upload code from the server, the HTTP status decides, and some
                        // client-side HTTP errors switch the session's HTTP options for the next
                        // try.
                        if (httpResponse.ContinueCode == UploadContinueCode.Undefined)
                        {
                            status = Map2JobStatus(httpResponse.HttpCode);
                            errorCode = String.Format("HTTP {0} ({1})", httpResponse.HttpCode, httpResponse.HttpCodeNum);
                            switch (httpResponse.HttpCode)
                            {
                                case HttpStatusCode.BadRequest:
                                case HttpStatusCode.LengthRequired:
                                case HttpStatusCode.RequestEntityTooLarge:
                                case HttpStatusCode.ExpectationFailed:
                                    session.ToggleHttpFlags();
                                    break;
                            }
                        }
                        else
                        {
                            status = Map2JobStatus(httpResponse.ContinueCode);
                            errorCode = String.Format("{0}/{1}", httpResponse.ReturnCode, httpResponse.ContinueCode);
                        }
                        // The status chosen from the answer decides the job's next handling, for
                        // example Aborted for a Stop code.
                        job.SetJobStatus(status, "Chunk upload ended with Error: " + errorCode);
                        log.Error(logPrefix + "UploadNextChunk failed: " + errorCode + " " + httpResponse.Message);
                        return false;
                    }
                }
            }
            catch (Exception e)
            {
                // Exception will be catched in PerformUpload
                log.Error("UploadNextChunk failed", e);
                throw;
            }
        }

        /// <summary>
        /// Doubles the chunk size after a chunk that took less than 270 seconds, limited by the
        /// ceiling and the configured chunk size, and never shrinks the shared size; for example 1
        /// MiB with an 8 MiB setting gives 2 MiB.
        /// </summary>
        private void AdjustSuccessfullChunkSize(int chunkSize, TimeSpan elapsed)
        {
            if ((elapsed.TotalSeconds * 2) < cfgMaxChunkUploadTime)
            {
                int nextChunkSize = Math.Min(
                        Math.Min(chunkSize * 2, maxUploadChunkSize),
                        cfg.UploadChunkSize);
                // Max keeps the larger size when another job has already grown the shared value.
                int useChunkSize = Math.Max(curUploadChunkSize, nextChunkSize);
                if (curUploadChunkSize != useChunkSize)
                    log.Info($"Adjust ChunkSize {curUploadChunkSize} to {useChunkSize}");
                curUploadChunkSize = useChunkSize;
            }
        }

        /// <summary>
        /// After a timed-out chunk, the ceiling drops to half that chunk and the shared size falls
        /// to an eighth of the ceiling, but not below one block; a failed 8 MiB chunk gives a 4 MiB
        /// ceiling and 512 KiB chunks when a block is 64 KiB.
        /// </summary>
        private void ReduceChunkSize(int failedChunkSize)
        {
            maxUploadChunkSize = Math.Min(maxUploadChunkSize, failedChunkSize / 2);

            int reduceChunkSize = Math.Max(
                maxUploadChunkSize / 8, cfg.UploadBlockSize);
            if (curUploadChunkSize != reduceChunkSize)
                log.Info($"Reduce ChunkSize {curUploadChunkSize} to {reduceChunkSize}, failed with {failedChunkSize} bytes, new max {maxUploadChunkSize} bytes");
            curUploadChunkSize = reduceChunkSize;
        }

        /// <summary>
        /// Every HTTP status maps to Failed_Retry.
        /// </summary>
        private JobStatus Map2JobStatus(HttpStatusCode httpCode)
        {
            return JobStatus.Failed_Retry;
        }

        /// <summary>
        /// Maps the server's continue code to the job status that decides how the job is retried.
        /// </summary>
        private static JobStatus Map2JobStatus(UploadContinueCode continueCode)
        {
            switch (continueCode)
            {
                case UploadContinueCode.Continue:
                    // a next ASAP retry should succeed (internal socket/IO issue)
                    return JobStatus.Failed_Continue;
                case UploadContinueCode.Wait:
                    // wait minimum delay for next retry
                    return JobStatus.Failed_Retry;
                case UploadContinueCode.Retry:
                    // a soon retry should succeed (IT infrastructure issue)
                    return JobStatus.Failed_Retry;
                case UploadContinueCode.Login:
                    // retry with different Session
                    return JobStatus.Failed_Retry;
                case UploadContinueCode.Stop:
                    // a retry has no chance to succeed
                    return JobStatus.Aborted;
                default:
                    return JobStatus.Failed_Retry;
            }
        }

        /// <summary>
        /// Reads the finished request's result and logs all of its fields at Debug level.
        /// </summary>
        private static UploadResult GetUploadResult(UploadRequest httpRequest)
        {
            UploadResult uploadResult = httpRequest.GetResult();
            log.Debug(
                 "UploadResult: http:" + uploadResult.HttpCode + "/" + uploadResult.HttpCodeNum
                + " msg:" + uploadResult.Message
                + " rc:" + uploadResult.ReturnCode
                + " cc:" + uploadResult.ContinueCode
                + " fileId:" + uploadResult.FileId
                + " resumeOn:" + uploadResult.ResumeOn
                + " fileLen:" + uploadResult.FileLength
                + " others:" + uploadResult.Others
                );
            return uploadResult;
        }

        private static String GetResponseMsg(WebResponse webResponse)
        {
            using (StreamReader reader = new StreamReader(webResponse.GetResponseStream()))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Used when an exception came up after the HTTP request itself had succeeded: it logs the
        /// server message and throws an ApplicationException that wraps the original error.
        /// </summary>
        private static void CheckUnexpectedResponce(UploadRequest httpRequest, String logPrefix, Exception optEx = null)
        {
            if (httpRequest.IsSuccseeded)
            {
                UploadResult uploadResult = GetUploadResult(httpRequest);
                String errConnMsg = "Unexpected response from server: " + uploadResult.Message;
                log.Error(logPrefix + errConnMsg);
                throw new ApplicationException(errConnMsg, optEx);
            }
        }

        private static bool CheckUploadLimits(UploadRequest uploadRequest, String logPrefix)
        {
            return true;
        }

        private static void ThrowUnexpectedResponse(WebResponse webResponse, String logPrefix, Exception optEx = null)
        {
            String errConnMsg = "Unexpected response from server: " + GetResponseMsg(webResponse);
            log.Error(logPrefix + errConnMsg);
            throw new ApplicationException(errConnMsg, optEx);
        }

        /// <summary>
        /// Returns a new random GUID in hyphenated form on every call; the arguments do not change
        /// the result.
        /// </summary>
        private static String GetJobKey(String login, String domain, String recipient, String fullpath, String project)
        {
            return Guid.NewGuid().ToString("D");
        }

        /// <summary>
        /// Resumes a job by key alone, with no credential check.
        /// </summary>
        public JobInfo ResumeUpload_(String fileid)
        {
            try
            {
                UploadJobData uploadJob = this.GetJobData(fileid);
                if (uploadJob == null)
                    throw new FaultException<UnknownJobFault>(
                        new UnknownJobFault(), "DentalShare job is unknown");
                return this.ResumeUpload(uploadJob);
            }
            catch (FaultException)
            {
                throw;
            }
            catch (Exception e)
            {
                String msg = UserErrorMessage(e);
                throw new FaultException<DentalShareFault>(new DentalShareFault("ResumeUpload failed: " + msg), msg);
            }
        }

        /// <summary>
        /// Resumes a job after checking that login and domain match its owner; a different password
        /// replaces the stored one first.
        /// </summary>
        public JobInfo ResumeUpload(String login, String domain, String passwd, String fileid)
        {
            try
            {
                if (String.IsNullOrEmpty(login))
                    throw new ArgumentNullException("login");
                if (String.IsNullOrEmpty(domain))
                    throw new ArgumentNullException("domain");
                if (String.IsNullOrEmpty(passwd))
                    throw new ArgumentNullException("passwd");

                UploadJobData uploadJob = this.GetJobData(fileid);
                if (uploadJob == null)
                    throw new FaultException<UnknownJobFault>(
                        new UnknownJobFault(), "DentalShare job is unknown", new FaultCode("Receiver"));

                // Owner check by exact, case-sensitive string comparison.
                if (login != uploadJob.UserLogin || domain != uploadJob.UserDomain)
                    throw new FaultException<WrongUserFault>(
                        new WrongUserFault(), "Wrong user for this DentalShare job");

                if (passwd != uploadJob.UserPasswd)
                {
                    uploadJob.ChangePasswd(login, domain, passwd);
                }

                return this.ResumeUpload(uploadJob);
            }
            catch (FaultException)
            {
                throw;
            }
            catch (Exception e)
            {
                String msg = UserErrorMessage(e);
                throw new FaultException<DentalShareFault>(new DentalShareFault("ResumeUpload failed: " + msg), msg);
            }
        }

        /// <summary>
        /// Queues a job again, first throwing away its server upload and local package when these
        /// cannot be reused; a finished job is only reported.
        /// </summary>
        private JobInfo ResumeUpload(UploadJobData job, bool autoresume = false)
        {
            if (job.JobStatus == JobStatus.Finished)
            {
                return CreateJobInfo(job);
            }

            Init();

            String encrFilename = GetJobTempName(job) + ".enc";
            // The package is discarded for aborted or canceled jobs, and, for ended jobs or
            // auto-resume, when it is missing or fails the size and checksum check in
            // CheckEncryptedFile.
            if (job.JobStatus == JobStatus.Aborted
                || job.JobStatus == JobStatus.Canceled
                || ((job.JobStatus >= JobStatus.Unknown || autoresume)
                    && (!job.IsPackaged || !CheckEncryptedFile(job, encrFilename))))
            {
                if (!String.IsNullOrEmpty(job.UploadID))
                {
                    this.CancelUploadOnServer(job);
                }
                job.ResetUploadData();
                TryDeleteFile(encrFilename);
                SaveJobData(job);
            }

            // Only unpackaged jobs need their source file checked again.
            if (!job.IsPackaged)
                job.CheckInputFileStatus();

            // Retry and skip levels start from zero, so a resumed job is scheduled without earlier
            // backoff.
            job.ResetPackageRetryLevel();
            job.ResetSkipUploadLevel();

            job.SetJobStatus(JobStatus.Queued, "Reset job to resume");
            QueueFileUpload(job);

            return CreateJobInfo(job);
        }

        /// <summary>
        /// A package counts as usable only when the file exists, is not empty, has the job's final
        /// size and its SHA-256 hex string equals the stored checksum; each failure is logged.
        /// </summary>
        private static bool CheckEncryptedFile(UploadJobData job, string encrname)
        {
            String logPrefix = String.Format("Upload job {0}: ", job.Filename);
            if (File.Exists(encrname))
            {
                FileInfo encrFile = new FileInfo(encrname);
                if (encrFile.Length < 1)
                {
                    log.ErrorFormat(logPrefix + "Packaged upload file is empty: " + encrname);
                }
                else if (encrFile.Length != job.FinalSize)
                {
                    log.ErrorFormat(logPrefix + "Packaged upload file has wrong size: " + encrname);
                }
                else  
                {
                    using (SHA256 hashSha = SHA256.Create())
                    {
                        log.Debug(logPrefix + "re-compute the hash");
                        using (Stream srcstrm = File.OpenRead(encrname))
                        {
                            hashSha.ComputeHash(srcstrm);
                        }
                        if (Utils.BytesToHexStr(hashSha.Hash) != job.Checksum)
                        {
                            log.ErrorFormat(logPrefix + "Packaged upload file has wrong checksum: " + encrname);
                        }
                        else
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Cancels a job by key alone, with no credential check.
        /// </summary>
        public JobInfo CancelUpload_(String fileid)
        {
            try
            {
                UploadJobData uploadJob = this.GetJobData(fileid);
                if (uploadJob == null)
                    throw new FaultException<UnknownJobFault>(
                        new UnknownJobFault(), "DentalShare job is unknown");
                return this.CancelUpload(uploadJob);
            }
            catch (FaultException)
            {
                throw;
            }
            catch (Exception e)
            {
                String msg = UserErrorMessage(e);
                throw new FaultException<DentalShareFault>(new DentalShareFault("CancelUpload failed: " + msg), msg);
            }
        }

        /// <summary>
        /// Cancels a job after the same owner check and password update as ResumeUpload.
        /// </summary>
        public JobInfo CancelUpload(String login, String domain, String passwd, String fileid)
        {
            try
            {
                if (String.IsNullOrEmpty(login))
                    throw new ArgumentNullException("login");
                if (String.IsNullOrEmpty(domain))
                    throw new ArgumentNullException("domain");
                if (String.IsNullOrEmpty(passwd))
                    throw new ArgumentNullException("passwd");

                UploadJobData uploadJob = this.GetJobData(fileid);
                if (uploadJob == null)
                    throw new FaultException<UnknownJobFault>(
                        new UnknownJobFault(), "DentalShare job is unknown");

                if (login != uploadJob.UserLogin || domain != uploadJob.UserDomain)
                    throw new FaultException<WrongUserFault>(
                        new WrongUserFault(), "Wrong user for this DentalShare job");

                if (passwd != uploadJob.UserPasswd)
                {
                    uploadJob.ChangePasswd(login, domain, passwd);
                }

                return this.CancelUpload(uploadJob);
            }
            catch (FaultException)
            {
                throw;
            }
            catch (Exception e)
            {
                String msg = UserErrorMessage(e);
                throw new FaultException<DentalShareFault>(new DentalShareFault("CancelUpload failed: " + msg), msg);
            }
        }

        /// <summary>
        /// Cancels a job that is not finished: it marks and saves it, sends an error and queue
        /// message, removes it from the queue, cancels on the server, deletes temp files and may
        /// drop it from the index.
        /// </summary>
        private JobInfo CancelUpload(UploadJobData job)
        {
            try
            {
                if (job.JobStatus == JobStatus.Finished)
                {
                    return CreateJobInfo(job);
                }

                Init();

                // The status is set before the job leaves the queue, so a running upload sees it
                // as stopped and ends.
                job.SetJobStatus(JobStatus.Canceled, "by user");

                SaveJobData(job);

                MessagePort.Send(new UploadError(
                        job.JobKey, job.Filename, job.Project,
                        job.JobStatus.ToString(), "by user"));

                // The queue message is sent only when the job was actually in the queue.
                lock (this._jobQueue)
                {
                    if (this._jobQueue.Remove(job))
                    {
                        MessagePort.Send(new UploadQueueChange(
                            job.JobKey, job.Filename, job.Project,
                            job.JobStatus.ToString(), this._jobQueue.Count));
                    }
                }

                // Runs after the job has left the queue, so a failed server cancel stays in
                // _cancelList for later retries.
                if (!String.IsNullOrEmpty(job.UploadID))
                {
                    CancelUploadOnServer(job);
                }

                TryDeleteTempFiles(job);

                // Unless canceled jobs are to be kept, the job leaves the index, except when its
                // finalize outcome is unknown.
                if (!cfg.KeepCanceledJobs && !job.finalizingUnknown)
                {
                    lock (_jobIndex)
                    {
                        _jobIndex.Remove(job.JobKey);
                    }
                }

                return CreateJobInfo(job);
            }
            catch (FaultException)
            {
                throw;
            }
            catch (Exception e)
            {
                String msg = UserErrorMessage(e);
                throw new FaultException<DentalShareFault>(new DentalShareFault("CancelUpload failed: " + msg), msg);
            }
        }

        /// <summary>
        /// Records the cancel as pending, both in the list and in the database, before trying it,
        /// so a failed attempt is retried by CancelUploadsOnServer and survives a restart; returns
        /// true only when a server accepted it.
        /// </summary>
        private bool CancelUploadOnServer(UploadJobData job)
        {
            UploadCancel cancel = CreateUploadCancel(job);
            if (cancel == null)
                return false;
            try
            {
                lock (_cancelList)
                {
                    UploadCancelDAO dao = new UploadCancelDAO();
                    // Contains uses UploadCancel's equality, so a repeated cancel for the same
                    // upload is stored only once.
                    if (!_cancelList.Contains(cancel))
                    {
                        _cancelList.Add(cancel);
                        dao.Save(cancel);
                    }
                    // Attempts run under the _cancelList lock, so they do not overlap with the
                    // idle retries.
                    if (CancelUploadOnServer(cancel))
                    {
                        _cancelList.Remove(cancel);
                        cancel.SetSucceded();
                        dao.Save(cancel);

                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                log.Error("CancelUploadOnServer failed:", e);
            }
            return false;
        }

        /// <summary>
        /// Loads cancels that have not succeeded since the cutoff into _cancelList and returns how
        /// many were loaded.
        /// </summary>
        private int LoadOldUploadCancelData(DateTime openCancelsSince)
        {
            UploadCancelDAO dao = new UploadCancelDAO();

            UploadCancel[] oldOpenCancels;
            lock (_cancelList)
            {
                oldOpenCancels = dao.FindCancelsNotSucceded(openCancelsSince);
                _cancelList.AddRange(oldOpenCancels);
                if (oldOpenCancels.Length > 0)
                    log.Debug(oldOpenCancels.Length.ToString() + " outstanding cancel(s) loaded");

                return oldOpenCancels.Length;
            }
        }

        /// <summary>
        /// Retries every pending cancel; successful ones are removed from the list and saved as
        /// succeeded.
        /// </summary>
        private void CancelUploadsOnServer()
        {
            lock (_cancelList)
            {
                if (_cancelList.Count > 0)
                {
                    try
                    {
                        UploadCancelDAO dao = new UploadCancelDAO();

                        int idx = 0;
                        // The index advances only past failures, because RemoveAt shifts the later
                        // items down into the current slot.
                        while (idx < _cancelList.Count)
                        {
                            UploadCancel cancel = _cancelList[idx];
                            if (CancelUploadOnServer(cancel))
                            {
                                _cancelList.RemoveAt(idx);
                                cancel.SetSucceded();
                                dao.Save(cancel);
                            }
                            else
                            {
                                idx++;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        log.Error("CancelUploadsOnServer failed:", e);
                    }
                }
            }
        }

        /// <summary>
        /// Sends a cancel to the mirrors of the grant and returns whether it counts as done: a
        /// mirror that says the upload already finished ends it at once, a cancel whose finalize
        /// outcome is unknown must reach every mirror, and any other needs at least one.
        /// </summary>
        private bool CancelUploadOnServer(UploadCancel cancel)
        {
            if (cancel == null)
                throw new ArgumentNullException("cancel");

            int tryHubsCount = 0;
            Boolean alreadyFinished = false;

            uploadGrant grant = cancel.Grant;

            foreach (String ihubServer in grant.mirrors)
            {
                Session session = null;
                try
                {
                    session = SessionProvider.GetSession(ihubServer, cancel.UserDomain, cancel.UserLogin, cancel.UserPasswd);
                    // Skipped sessions do not count as tries.
                    if (session.TestSkip())
                        continue;

                    // False from the server means the upload had already finished; the local job,
                    // when indexed, is then marked finished.
                    if (session.cancelUpload(grant))
                    {
                        log.Info(grant.id + " canceled on file server " + ihubServer + " (" + session.ServiceHost + ")");
                    }
                    else
                    {
                        UploadJobData job = this.GetJobData(cancel.JobKey);
                        log.Warn(grant.id + " NOT canceled, already FINISHED on file server " + ihubServer + " (" + session.ServiceHost + ")");
                        if (job == null)
                        {
                            log.Warn("Job Info for " + grant.id + " not found!");
                        }
                        else
                        {
                            job.SetJobStatus(JobStatus.Finished, "File Upload Finished");
                        }
                        alreadyFinished = true;
                    }
                    tryHubsCount++;
                    if (alreadyFinished)
                        break;
                }
                catch (Exception e)
                {
                    Exception ex = e is AggregateException ? e.InnerException : e;
                    if (ex is System.ServiceModel.FaultException<BackendException>)
                    {
                        var fault = ex as System.ServiceModel.FaultException<BackendException>;
                        String faultMsg = UserErrorMessage(ex) + fault.Detail.message;
                        log.Error("CancelUpload of " + grant.id + " on "
                            + ihubServer + " failed! : " + faultMsg);
                    }
                    else if (ex is System.ServiceModel.FaultException<AuthenticationException>)
                    {
                        var fault = ex as System.ServiceModel.FaultException<AuthenticationException>;
                        String faultMsg = UserErrorMessage(ex) + fault.Detail.message;
                        log.Error("CancelUpload of " + grant.id + " on "
                            + ihubServer + " failed! : " + faultMsg);
                        // Authentication and authorization failures count as tries, because
                        // repeating them cannot succeed; backend failures do not count.
                        tryHubsCount++;
                    }
                    else if (ex is System.ServiceModel.FaultException<AuthorizationException>)
                    {
                        var fault = ex as System.ServiceModel.FaultException<AuthorizationException>;
                        String faultMsg = UserErrorMessage(ex) + fault.Detail.message;
                        log.Error("CancelUpload of " + grant.id + " on "
                            + ihubServer + " failed! : " + faultMsg);
                        tryHubsCount++;
                    }
                    else
                    {
                        if (session != null)
                        {
                            log.Error("CancelUpload of " + grant.id + " on "
                                + ihubServer + " (" + session.ServiceHost + ") failed! : " + ex.Message);
                        }
                        else
                        {
                            log.Error("CancelUpload of " + grant.id + " on "
                                + ihubServer + " (no session) failed! : " + ex.Message);
                        }
                        // Connection-level failures push the session's skip level unless it is in
                        // a forced retry.
                        if (session != null && !session.ForcedRetry)
                            session.NextSkipLevel();
                    }
                }
                // With cfgTryCancelAllMirrors set, this break never happens and every mirror is
                // tried.
                if (tryHubsCount > 0 && !cancel.finalizingUnknown && !cfgTryCancelAllMirrors)
                    break;
            }
            if (alreadyFinished)
                return true;
            // For example, with three mirrors and one backend failure, the count is 2 of 3 and the
            // cancel stays pending.
            if (cancel.finalizingUnknown)
                return tryHubsCount == grant.mirrors.Count();
            return tryHubsCount > 0;
        }

        /// <summary>
        /// Returns a JobInfo for an indexed job, or an UnknownJobFault for any other key.
        /// </summary>
        public JobInfo GetStatus(String fileid)
        {
            try
            {
                UploadJobData uploadJob = this.GetJobData(fileid);
                if (uploadJob != null)
                {
                    return CreateJobInfo(uploadJob);
                }
                else
                {
                    throw new FaultException<UnknownJobFault>(new UnknownJobFault(), "DentalShare job is unknown");
                }
            }
            catch (FaultException)
            {
                throw;
            }
            catch (Exception e)
            {
                String msg = UserErrorMessage(e);
                throw new FaultException<DentalShareFault>(new DentalShareFault("GetStatus failed: " + msg), msg);
            }
        }

        /// <summary>
        /// Lists queued jobs first with their 1-based queue position, then every other indexed job
        /// in start order; both collections are copied under their own locks before the JobInfos
        /// are built.
        /// </summary>
        public JobInfo[] ListUploadJobs()
        {
            try
            {
                List<JobInfo> list = new List<JobInfo>();

                List<UploadJobData> inUploadQueue;
                List<UploadJobData> inUploadIndex;

                lock (_jobIndex)
                {
                    inUploadIndex = new List<UploadJobData>(this._jobIndex.Values);
                }
                lock (_jobQueue)
                {
                    inUploadQueue = new List<UploadJobData>(_jobQueue.ToArray());
                }

                int queuePos = 1;
                foreach (UploadJobData job in inUploadQueue)
                {
                    JobInfo jobInfo = CreateJobInfo(job);
                    jobInfo.QueuePosition = queuePos++;
                    list.Add(jobInfo);
                }
                foreach (UploadJobData job in inUploadIndex.OrderBy(j => j.StartAt))
                {
                    if (!inUploadQueue.Contains(job))
                    {
                        list.Add(CreateJobInfo(job));
                    }
                }
                return list.ToArray();
            }
            catch (FaultException)
            {
                throw;
            }
            catch (Exception e)
            {
                String msg = UserErrorMessage(e);
                throw new FaultException<DentalShareFault>(new DentalShareFault("ListUploadJobs failed: " + msg), msg);
            }
        }

        /// <summary>
        /// Asks the user's servers in order for the target users and converts them to the service's
        /// type; returns an empty array when there are no servers.
        /// </summary>
        public TargetUser[] ListTargetUsers(String login, String domain, String passwd)
        {
            try
            {
                IList<String> tryDSServers = GetAllServers(login, domain);
                Func<Session, targetUser[]> methodCall = (session) => { return session.listTargetUsers(); };

                List<TargetUser> list = new List<TargetUser>();
                targetUser[] targets = this.TryServersToCall(tryDSServers, methodCall, "listTargetUsers", login, domain, passwd);
                if (targets != null)
                {
                    foreach (targetUser source in targets)
                    {
                        list.Add(CreateTargetUser(source));
                    }
                }
                return list.ToArray();
            }
            catch (FaultException)
            {
                throw;
            }
            catch (Exception e)
            {
                String msg = UserErrorMessage(e);
                throw new FaultException<DentalShareFault>(new DentalShareFault("ListTargetUsers failed: " + msg), msg);
            }
        }

        /// <summary>
        /// Copies a server target user into the interface type, with services and property
        /// information converted when present.
        /// </summary>
        private TargetUser CreateTargetUser(targetUser source)
        {
            TargetUser result = new TargetUser();

            result.UserName = source.UserId;
            result.DisplayName = source.DisplayName;
            result.URL = source.URL;
            result.ImgURL = source.ImgURL;
            result.Description = source.Description;

            if (source.Services != null)
            {
                result.Services = source.Services.Select(s =>
                    new Service(s.TechnicalName, s.Description)
                ).ToArray();
            }
            if (source.PropertyInfo != null)
            {
                result.PropertyInfo = source.PropertyInfo.Select(p =>
		            new DentalShareServiceInterface.PropertyInfo(p.propertyName, p.lastChanged, p.hash)
		            ).ToArray();
            }
            return result;
        }

        /// <summary>
        /// Reads another user's property through the caller's session; userName must be
        /// "login@domain", split at its last '@'.
        /// </summary>
        public Property GetUserProperty(String myLogin, String myDomain, String myPasswd, String userName, String propertyName)
        {
            try
            {
                if (String.IsNullOrEmpty(userName))
                    throw new ArgumentNullException("UserName");
                // Rejects names where '@' is missing, first or last: "a@b" gives login "a" and
                // domain "b", while "@b" and "a@" are refused.
                int idx = userName.LastIndexOf('@');
                if (idx < 1 || idx == userName.Length - 1 || userName.Length < 3)
                    throw new ArgumentException("Invalid UserName format");
                String userLogin = userName.Substring(0, idx);
                String userDomain = userName.Substring(idx + 1);

                IList<String> tryDSServers = GetAllServers(myLogin, myDomain);
                Func<DentalShareCommunication.Session, DentalShareCommunication.DentalShareWSv2.property> methodCall = (session) =>
                {
                    return session.getUserProperty(userLogin, userDomain, propertyName);
                };
                DentalShareCommunication.DentalShareWSv2.property result = this.TryServersToCall<DentalShareCommunication.DentalShareWSv2.property>(tryDSServers, methodCall, "getUserProperty", myLogin, myDomain, myPasswd);
                if (result != null)
                {
                    return new Property(result.propertyName, result.lastChanged, result.hash)
                    {
                        Content = result.content
                    };
                }
                return null;
            }
            catch (FaultException)
            {
                throw;
            }
            catch (Exception e)
            {
                String msg = UserErrorMessage(e);
                throw new FaultException<DentalShareFault>(new DentalShareFault("GetUserProperty failed: " + msg), msg);
            }
        }

        /// <summary>
        /// Calls methodCall on each server in turn and returns the first result, also loading the
        /// user's server configuration after a success; authentication and unknown-property faults
        /// end the search at once, and otherwise the last error decides the fault thrown.
        /// </summary>
        private TRes TryServersToCall<TRes>(IList<String> tryServers
            , Func<Session, TRes> methodCall, String methodName, String login, String domain, String passwd)
        {
            Exception ex = null;
            foreach (String ihubServer in tryServers)
            {
                Session session = null;
                try
                {
                    session = SessionProvider.GetSession(ihubServer, domain, login, passwd);
                    TRes res = methodCall(session);
                    // Runs only after a successful call, and fetches configuration only for a user
                    // who has none yet.
                    UpdateServerConfigOnce(session);
                    return res;
                }
                catch (Exception e)
                {
                    String errorMsg = UserErrorMessage(e);
                    if (session != null)
                    {
                        log.Error(methodName + "  at " + ihubServer + " (" + session.ServiceHost + ") failed! : " + errorMsg);
                    }
                    else
                    {
                        log.Error(methodName + "  at " + ihubServer + " failed! : " + errorMsg);
                    }
                    ex = e is AggregateException ? e.InnerException : e;
                    if (ex is System.ServiceModel.FaultException<AuthenticationException>)
                    {
                        throw new FaultException<AuthenticationFault>(
                            new AuthenticationFault(), "Authentication failed");
                    }
                    if (ex is System.ServiceModel.FaultException<UnknownPropertyException>)
                    {
                        throw new FaultException<UnknownPropertyFault>(
                            new UnknownPropertyFault(ex.Message), ex.Message);
                    }
                }
            }
            // When every server failed, an unreachable last server gives ServerUnreachableFault
            // and any other error a DentalShareFault; an empty list returns the type's default.
            if (ex != null)
            {
                if (ex is System.ServiceModel.EndpointNotFoundException)
                {
                    throw new FaultException<ServerUnreachableFault>(
                        new ServerUnreachableFault(), "Dentalshare server is unreachable");
                }
                throw new FaultException<DentalShareFault>(
                    new DentalShareFault(methodName + " failed: " + UserErrorMessage(ex)), UserErrorMessage(ex));
            }
            return default(TRes);
        }

        /// <summary>
        /// Tries the user's servers in order and returns true at the first successful login; a
        /// failed authentication gives false, while an unreachable last server or any other error
        /// becomes a fault.
        /// </summary>
        public bool Login(String login, String domain, String passwd)
        {
            try
            {
                Exception ex = null;
                IList<String> tryDSServers = GetAllServers(login, domain);
                foreach (String ihubServer in tryDSServers)
                {
                    Session session = null;
                    try
                    {
                        session = SessionProvider.GetSession(ihubServer, domain, login, passwd);
                        // A login that returns false records no error, so the next server is
                        // tried.
                        if (session.Login(true))
                        {
                            UpdateServerConfigOnce(session);
                            return true;
                        }
                    }
                    catch (Exception e)
                    {
                        String errorMsg = UserErrorMessage(e);
                        if (session != null)
                        {
                            log.Error("Login  at " + ihubServer + " (" + session.ServiceHost + ") failed! : " + errorMsg);
                        }
                        else
                        {
                            log.Error("Login  at " + ihubServer + " failed! : " + errorMsg);
                        }
                        ex = e is AggregateException ? e.InnerException : e;
                    }
                }
                if (ex != null && ex is System.ServiceModel.EndpointNotFoundException)
                {
                    throw new FaultException<ServerUnreachableFault>(
                        new ServerUnreachableFault(), "Dentalshare server is unreachable");
                }
                // Only the last exception is checked; an authentication fault falls through to
                // return false.
                if (ex != null && !(ex is System.ServiceModel.FaultException<AuthenticationException>))
                {
                    throw new FaultException<DentalShareFault>(
                        new DentalShareFault("Login failed: " + UserErrorMessage(ex)), UserErrorMessage(ex));
                }
            }
            catch (FaultException)
            {
                throw;
            }
            catch (Exception e)
            {
                String msg = UserErrorMessage(e);
                throw new FaultException<DentalShareFault>(new DentalShareFault("Login failed: " + msg), msg);
            }
            return false;
        }

        /// <summary>
        /// Passes the dongle ID to DongleIdProvider and reports success; failures become
        /// DentalShareFaults.
        /// </summary>
        public bool SelectDongle(String dongleId)
        {
            try
            {
                DongleIdProvider.SelectDongle(dongleId);
                return true;
            }
            catch (FaultException)
            {
                throw;
            }
            catch (Exception e)
            {
                String msg = UserErrorMessage(e);
                throw new FaultException<DentalShareFault>(new DentalShareFault("SelectDongle failed: " + msg), msg);
            }
        }

        /// <summary>
        /// Posts the signup form to the portal and maps the answer, or any exception, to a numeric
        /// result through SignupError instead of throwing a fault.
        /// </summary>
        public int SignupNewUser(SignupInformation info)
        {
            try
            {
                if (info == null)
                    throw new ArgumentNullException("info");

                Session.InitHttpClient();
                String requestUrl = dsCfg.PortalServer + "/signup";
                var formData = new Dictionary<String, String> {
                    { "group", info.Group},
                    { "login", info.Login},
                    { "password", info.Password},
                    { "name", info.Name},
                    { "dongle", info.DongleID},
                    { "url", info.URL},
                    { "imageUrl", info.ImageURL},
                    { "email", info.Email},
                    { "description", info.Description},
                };
                using (var request = new HttpRequestMessage(HttpMethod.Post, requestUrl))
                using (var encodedContent = new FormUrlEncodedContent(formData))
                {
                    request.Content = encodedContent;
                    // A 60 second timeout per request; the call and the content read block the
                    // calling thread.
                    request.SetTimeout(TimeSpan.FromSeconds(60));
                    var response = Session.HttpClient.Send(request);
                    var responseContent = response.Content.ReadAsStringAsync().Result;

                    Console.Write(responseContent);
                    return SignupError.mapAndLogError(responseContent);
                }
            }
            catch (IOException e)
            {
                // Exceptions are sorted by type so the logged category names their kind.
                return SignupError.mapAndLogException("IOException", e);
            }
            catch (HttpRequestException e)
            {
                return SignupError.mapAndLogException("WebException", e);
            }
            catch (Exception e)
            {
                return SignupError.mapAndLogException("Exception", e);
            }
        }

        /// <summary>
        /// Uses the user's own server list once UpdateServerConfigOnce has stored one, and the
        /// global server list until then.
        /// </summary>
        private IList<String> GetAllServers(String login, String domain)
        {
            String userKey = login + "@" + domain;
            if (userServerConfig.ContainsKey(userKey))
            {
                return userServerConfig[userKey].Servers;
            }
            return dsCfg.DentalShareServers;
        }

        /// <summary>
        /// Returns the user's whitelist, fetching the server configuration first when it is
        /// unknown; throws ApplicationException when it is still unknown afterwards.
        /// </summary>
        private IList<String> GetWhiteListServers(String login, String domain, String passwd)
        {
            String userKey = login + "@" + domain;
            DentalShareUtils.ServerConfig config;
            if (userServerConfig.TryGetValue(userKey, out config))
            {
                return config.WhitelistServers;
            }
            // The call itself does nothing; its success makes TryServersToCall run
            // UpdateServerConfigOnce, which stores the user's configuration, and when every server
            // fails it throws a fault instead.
            TryServersToCall(dsCfg.DentalShareServers, (session) =>  { 
                return true; // getConfigOverrides 
            }, "getConfigOverrides", login, domain, passwd);
            if (userServerConfig.TryGetValue(userKey, out config))
            {
                return config.WhitelistServers;
            }
            throw new ApplicationException("WhiteListServers currently unknown!");
        }

        /// <summary>
        /// Loads the server's configuration overrides once per session user, applies them to the
        /// global settings, stores the user's server configuration and updates the global server
        /// list; returns false when the user already has one.
        /// </summary>
        private bool UpdateServerConfigOnce(Session session)
        {
            if (userServerConfig.ContainsKey(session.User))
                return false;

            // Each override key maps to its array of values.
            Dictionary<String, String[]> appSettings = session.getConfigOverrides()
                .ToDictionary(k => k.key, v => v.value);

            // The overrides change the process-wide settings, not only this user's.
            AppSettingsHelper.SetParameters(Settings.Default, appSettings);

            DentalShareUtils.ServerConfig config = DentalShareUtils.ServerConfig.Create(appSettings);
            userServerConfig[session.User] = config;
            dsCfg.UpdateDentalShareServerList(config.Servers);
            return true;
        }

        /// <summary>
        /// Always answers true while the service can answer calls.
        /// </summary>
        public bool IsAlive()
        {
            return true;
        }
    }
}
