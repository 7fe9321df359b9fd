/*
 * Gives the named pipe service one entry point that hands every contract call, with its arguments
 * unchanged, to FileTransferEngine.Instance and returns the engine's answer as it is.
 * OpenServiceHost and CloseServiceHost set the lifetime: the engine instance is reached before the
 * host starts, and on close the host stops before the engine does.
 */
using System;
using DentalShareServiceInterface;

namespace DentalShareService
{
    /// <summary>
    /// The service behind the named pipe endpoint: opens and closes the engine and the host, and
    /// hands each call to the one engine.
    /// </summary>
    public class FileTransfer : IFileTransfer
    {
        /// <summary>
        /// One shared object, made when the class is first used.
        /// </summary>
        public static FileTransfer Instance { get; } = new FileTransfer();

        /// <summary>
        /// Evaluated on every call rather than kept, so each call reaches whatever
        /// FileTransferEngine.Instance gives at that moment.
        /// </summary>
        private static FileTransferEngine Engine => FileTransferEngine.Instance;

        public void OpenServiceHost()
        {
            // Reading Instance before the host starts means any setup done on its first access has
            // happened before a call can come in through the pipe.
            FileTransferEngine engine = FileTransferEngine.Instance;
            FileTransferHost.StartService();
        }

        public void CloseServiceHost()
        {
            // Stops in the reverse order of OpenServiceHost, so the host stops taking calls before
            // the engine is stopped.
            FileTransferHost.StopService();
            FileTransferEngine.StopInstance();
        }

        public JobInfo UploadFile(String login, String domain, String passwd, String recipient, String filename, String project)
            => Engine.UploadFile(login, domain, passwd, recipient, filename, project);

        public JobInfo ResumeUpload(String login, String domain, String passwd, String fileid)
            => Engine.ResumeUpload(login, domain, passwd, fileid);

        public JobInfo ResumeUpload_(String fileid) => Engine.ResumeUpload_(fileid);

        public JobInfo CancelUpload(String login, String domain, String passwd, String fileid)
            => Engine.CancelUpload(login, domain, passwd, fileid);

        public JobInfo CancelUpload_(String fileid) => Engine.CancelUpload_(fileid);

        public JobInfo GetStatus(String fileid) => Engine.GetStatus(fileid);

        public JobInfo[] ListUploadJobs() => Engine.ListUploadJobs();

        public TargetUser[] ListTargetUsers(String login, String domain, String passwd)
            => Engine.ListTargetUsers(login, domain, passwd);

        public Property GetUserProperty(String myLogin, String myDomain, String myPasswd, String userName, String propertyName)
            => Engine.GetUserProperty(myLogin, myDomain, myPasswd, userName, propertyName);

        public bool Login(String login, String domain, String passwd) => Engine.Login(login, domain, passwd);

        public bool SelectDongle(String dongleId) => Engine.SelectDongle(dongleId);

        public int SignupNewUser(SignupInformation info) => Engine.SignupNewUser(info);

        public bool IsAlive() => Engine.IsAlive();
    }
}
