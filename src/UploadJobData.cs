/*
 * Records one upload job from creation to its end. The constructor stats and hashes the source
 * file, makes a random AES key, encrypts the password and sets Created. The server-side steps
 * (InitializedOnServer, FinishedOnServer, BlockedOnServer, ResetUploadData) keep the upload ID,
 * mirrors and resume offset, and each SetJobStatus call also raises the static LogMessageForJob
 * event. Packaging and uploading have their own retry levels, which share _retryLevel and
 * _retryCount and get their wait from RetryWaitSeconds; SkipPackage and SkipUpload read those
 * waits.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Xml.Serialization;
using DentalShareService.Properties;
using DentalShareServiceInterface.Events;
using DentalShareUtils;
using log4net;

namespace DentalShareService
{
    /// <summary>
    /// One upload job: the source file, its packed (compressed + encrypted) form, the upload on the
    /// server and the job's status and retries. Kept in the database (UploadJobData.hbm.xml); V1.0
    /// data files hold the same fields.
    /// Statuses below <see cref="JobStatus.Unknown"/> are open, those from Unknown on closed;
    /// <see cref="JobStatus.Finished"/> is the one good end.
    /// </summary>
    internal class UploadJobData
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Read only by RetryWaitSeconds, for the base wait between retries.
        /// </summary>
        private static readonly Settings cfg = Settings.Default;

        /// <summary>Every status comment of every job, for the job's log file.</summary>
        public static event LogMessage LogMessageForJob;

        private String _jobKey;
        private String _userLogin;
        private String _userDomain;
        private String _cryptedPasswd;
        /// <summary>
        /// UserPasswd fills this from _cryptedPasswd when it is null, so a job that was loaded
        /// without the plain password still gives it back.
        /// </summary>
        [XmlIgnore]
        private String _userPasswd;
        private String _recipient;
        private String _filename;
        private String _project;
        private String _fullPath;
        private DateTime _fileTime;
        private long _fileSize;
        private String _fileHash;
        private String _fileAes;
        private String _uploadId;
        private String[] _mirrors;
        private long _resumeOffset;
        private long _finalSize;
        private String _checksum;
        private JobStatus _jobStatus;
        private String _lastComment;
        private DateTime _startAt;
        private DateTime _finishAt;
        private DateTime _retryAt;
        private int _retryLevel;
        private int _retryCount;
        private int _uploadRetryLevel;
        /// <summary>
        /// Set from outside through finalizingUnknown; ResetUploadData clears it.
        /// </summary>
        private bool _finalizingUnknown;

        // packaging retries last as long as the process
        [XmlIgnore]
        private int _packageRetryLevel;
        [XmlIgnore]
        private DateTime _packageRetryAt;
        [XmlIgnore]
        private bool _forcedPackageRetry;
        [XmlIgnore]
        private UploadProgress _progress;

        /// <summary>
        /// Being private, this is reachable only by reflection, so the file hashing and status
        /// setting of the other constructor do not run here.
        /// </summary>
        private UploadJobData()
        {
        }

        public UploadJobData(String jobKey, String login, String domain, String passwd,
            String recipient, String filename, String project, String fullpath)
        {
            _jobKey = jobKey;
            _recipient = recipient;
            _filename = filename;
            _project = project;
            _fullPath = fullpath;
            // Sets the login and domain, and encrypts the password.
            ChangePasswd(login, domain, passwd);

            // The length and UTC write time taken here are what CheckInputFileStatus compares
            // against later, so any change to either makes that check fail.
            FileInfo info = new FileInfo(fullpath);
            _fileTime = info.LastWriteTimeUtc;
            _fileSize = info.Length;
            // The hash is computed by streaming the whole file, so large files are not loaded into
            // memory.
            using (SHA256 sha = SHA256.Create())
            using (Stream src = File.OpenRead(fullpath))
            {
                _fileHash = Utils.BytesToHexStr(sha.ComputeHash(src));
            }
            // 32 random bytes make an AES-256 key, kept as 64 hex characters; FileAesKey turns it
            // back into bytes.
            _fileAes = Utils.BytesToHexStr(RandomNumberGenerator.GetBytes(32));
            _startAt = DateTime.Now;
            // This comes after all fields are set, because LogMessageForJob handlers get this job
            // as the sender.
            SetJobStatus(JobStatus.Created, "Upload of " + fullpath + " to " + recipient);
        }

        public String JobKey => _jobKey;
        public String UserLogin => _userLogin;
        public String UserDomain => _userDomain;
        public String UserPasswd
        {
            get
            {
                // DecryptPwd derives its key from the machine name, so a password encrypted on
                // another machine throws here. Null or empty text is passed through.
                if (_userPasswd == null)
                    _userPasswd = Utils.DecryptPwd(_cryptedPasswd);
                return _userPasswd;
            }
        }
        public String Recipient => _recipient;
        public String Sender => _userLogin + "@" + _userDomain;
        public String Filename => _filename;
        public String Project => _project;
        public String FullPath => _fullPath;
        public DateTime FileTime => _fileTime;
        public long FileSize => _fileSize;
        public String FileHash => _fileHash;
        /// <summary>The job's AES key as hex; the server gets it with the upload request.</summary>
        public String FileAes => _fileAes;
        /// <summary>
        /// Parses the hex again on every call, giving a new array each time, or null when _fileAes
        /// is null.
        /// </summary>
        public byte[] FileAesKey => Utils.HexStrToBytes(_fileAes);
        public String UploadID => _uploadId;
        public String[] Mirrors => _mirrors;
        public MirrorList MirrorList
        {
            // The getter asks the pool on every read; setting null clears the mirrors.
            get { return MirrorListPool.GetMirrorList(_mirrors); }
            set { _mirrors = value?.Mirrors; }
        }
        public long ResumeOffset
        {
            get { return _resumeOffset; }
            set { _resumeOffset = value; }
        }
        /// <summary>Length of the packed file, 0 until packed.</summary>
        public long FinalSize => _finalSize;
        /// <summary>SHA-256 of the packed file as hex.</summary>
        public String Checksum => _checksum;
        public JobStatus JobStatus => _jobStatus;
        public String LastComment => _lastComment;
        public DateTime StartAt => _startAt;
        public DateTime FinishAt => _finishAt;
        public DateTime RetryAt => _retryAt;
        public int RetryLevel => _retryLevel;
        public int RetryCount => _retryCount;
        public int UploadRetryLevel => _uploadRetryLevel;
        /// <summary>The finalize call got no answer: the server may or may not have finished the upload.</summary>
        public bool finalizingUnknown
        {
            get { return _finalizingUnknown; }
            set { _finalizingUnknown = value; }
        }
        public UploadProgress Progress
        {
            get
            {
                if (_progress == null)
                    _progress = new UploadProgress(_jobKey, _filename, _fileSize);
                return _progress;
            }
        }

        /// <summary>
        /// A packed size of 0 counts as not packaged, which is also how ResetUploadData marks the
        /// package to be made again.
        /// </summary>
        public bool IsPackaged => _finalSize > 0;
        /// <summary>
        /// True only while a package retry wait is running, that is after NextPackageRetryLevel and
        /// before _packageRetryAt. ResetPackageRetryLevel ends it.
        /// </summary>
        public bool IsPackageFailed => !IsPackaged && _packageRetryLevel > 0 && DateTime.Now < _packageRetryAt;
        /// <summary>Closed: the job does not go on (Finished included).</summary>
        public bool IsStopped => _jobStatus >= JobStatus.Unknown && _jobStatus != JobStatus.Undefined;
        public bool IsFinished => _jobStatus == JobStatus.Finished;
        /// <summary>
        /// Relies on the order of the enum values: every value from Failed_Continue up to
        /// Failed_Retry counts as failed, and so does Aborted.
        /// </summary>
        public bool IsFailed => (_jobStatus >= JobStatus.Failed_Continue && _jobStatus <= JobStatus.Failed_Retry)
            || _jobStatus == JobStatus.Aborted;

        // the database keeps the mirrors as one text
        private String MirrorsText
        {
            // The mirrors are joined with newlines, so ["a","b"] is stored as "a\nb".
            get { return _mirrors == null ? null : String.Join("\n", _mirrors); }
            // The text is split on newlines and passed through the pool, like the MirrorList
            // setter.
            set { _mirrors = value == null ? null : MirrorListPool.GetMirrorList(value.Split('\n')).Mirrors; }
        }

        public void ChangePasswd(String login, String domain, String passwd)
        {
            _userLogin = login;
            _userDomain = domain;
            // The plain password is kept so that UserPasswd does not decrypt it. EncryptPwd uses a
            // new random salt each time, so the stored text changes even when the password is the
            // same.
            _userPasswd = passwd;
            _cryptedPasswd = Utils.EncryptPwd(passwd);
        }

        /// <summary>
        /// Sets the status and hands the comment to <see cref="LogMessageForJob"/>;
        /// <see cref="JobStatus.Undefined"/> leaves the status and only logs the comment.
        /// </summary>
        public void SetJobStatus(JobStatus status, String comment)
        {
            String msg = comment;
            if (status != JobStatus.Undefined)
            {
                _jobStatus = status;
                // Only Finished sets the finish time; other statuses leave it as it was.
                if (status == JobStatus.Finished)
                    _finishAt = DateTime.Now;
                // A null comment keeps the previous _lastComment.
                if (comment != null)
                    _lastComment = comment;
                // For example, Finished with "done" gives "Finished: done", and an empty comment
                // gives just "Finished". With Undefined, msg stays the bare comment.
                msg = String.IsNullOrEmpty(comment) ? status.ToString() : status + ": " + comment;
            }
            log.Debug("Job " + _jobKey + " " + msg);
            // Handlers run at once on the calling thread, and any exception they throw reaches the
            // caller of SetJobStatus.
            LogMessageForJob?.Invoke(this, msg);
        }

        public void SetCheckData(long finalSize, String checksum)
        {
            _finalSize = finalSize;
            _checksum = checksum;
        }

        public void InitializedOnServer(String uploadId, String[] mirrors)
        {
            _uploadId = uploadId;
            // A newly initialized upload starts again from offset 0.
            MirrorList = MirrorListPool.GetMirrorList(mirrors);
            _resumeOffset = 0;
            SetJobStatus(JobStatus.Initialized, "Upload ID " + uploadId);
        }

        public void FinishedOnServer(String uploadId, String[] mirrors, String fileAes, long resumePosition)
        {
            _uploadId = uploadId;
            // A null mirror list keeps the mirrors the job already has.
            if (mirrors != null)
                MirrorList = MirrorListPool.GetMirrorList(mirrors);
            _resumeOffset = resumePosition;
            SetJobStatus(JobStatus.Finished, "Upload already finished on server");
        }

        public void BlockedOnServer(String uploadId, String fileAes, long resumePosition)
        {
            _uploadId = uploadId;
            _resumeOffset = resumePosition;
            SetJobStatus(JobStatus.Blocked, "Upload blocked on server");
        }

        /// <summary>
        /// Forgets the upload on the server; unless keepPackage, the packed file is to be made again.
        /// </summary>
        public void ResetUploadData(bool keepPackage = false)
        {
            // Clears the server side, including the unknown-finalize flag; a kept package still
            // has its size and checksum.
            _uploadId = null;
            _mirrors = null;
            _resumeOffset = 0;
            _finalizingUnknown = false;
            if (!keepPackage)
            {
                // A size of 0 makes IsPackaged false, so the package is made again.
                _finalSize = 0;
                _checksum = null;
            }
        }

        /// <summary>
        /// Throws when the source file is gone or changed since the job was made.
        /// </summary>
        public void CheckInputFileStatus()
        {
            FileInfo info = new FileInfo(_fullPath);
            if (!info.Exists)
                throw new ApplicationException("Input file not found: " + _fullPath);
            // The write time must match exactly, so touching the file without changing it also
            // counts as a change.
            if (info.Length != _fileSize || info.LastWriteTimeUtc != _fileTime)
                throw new ApplicationException("Input file changed: " + _fullPath);
        }

        /// <summary>
        /// Any exception, such as an IO error while reading the file info, becomes false here.
        /// </summary>
        public bool CheckInputFileStatusBool()
        {
            try
            {
                CheckInputFileStatus();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public bool ForcedPackageRetry
        {
            get { return _forcedPackageRetry; }
            set { _forcedPackageRetry = value; }
        }

        public bool SkipPackage()
        {
            // ForcedPackageRetry skips the wait, so packing is tried even while a package retry
            // wait is running.
            return !_forcedPackageRetry && IsPackageFailed;
        }

        public void NextPackageRetryLevel()
        {
            _packageRetryLevel++;
            // Sets the shared level to the packaging level and counts this try in the total.
            _retryLevel = _packageRetryLevel;
            _retryCount++;
            // For example, with RetryWaitSeconds set to 30, level 1 waits 30 seconds and level 2
            // waits 60.
            _packageRetryAt = DateTime.Now.AddSeconds(RetryWaitSeconds(_packageRetryLevel));
        }

        public void ResetPackageRetryLevel()
        {
            _packageRetryLevel = 0;
        }

        public bool SkipUpload()
        {
            // Uploading also waits while packaging is in its retry wait. After
            // ResetSkipUploadLevel, _retryAt is DateTime.MinValue, so the time check never blocks.
            return IsPackageFailed || DateTime.Now < _retryAt;
        }

        public void NextUploadRetryLevel()
        {
            _uploadRetryLevel++;
            _retryLevel = _uploadRetryLevel;
            _retryCount++;
            _retryAt = DateTime.Now.AddSeconds(RetryWaitSeconds(_uploadRetryLevel));
        }

        public void ResetSkipUploadLevel()
        {
            // _retryCount is not reset here, so it keeps counting every retry over the job's life.
            _uploadRetryLevel = 0;
            _retryLevel = 0;
            _retryAt = DateTime.MinValue;
        }

        /// <summary>
        /// The wait before retry number level: RetryWaitSeconds, doubled with each level up to 64 times.
        /// </summary>
        private static int RetryWaitSeconds(int level)
        {
            // The shift is 0 for level 0 or 1 and is capped at 6. With a base of 10: level 1 waits
            // 10 s, level 4 waits 80 s, and level 7 or higher waits 640 s.
            return cfg.RetryWaitSeconds << Math.Min(Math.Max(level - 1, 0), 6);
        }
    }
}
