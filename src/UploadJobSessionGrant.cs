using DentalShareCommunication;
using DentalShareCommunication.DentalShareWSv2;

namespace DentalShareService
{
    /// <summary>
    /// A job with the session and grant its upload runs on. WrongSessionServer: the session's server
    /// is not among the job's mirrors, so the upload has to start again on a mirror.
    /// </summary>
    internal class UploadJobSessionGrant
    {
        public UploadJobSessionGrant(UploadJobData job, Session session, uploadGrant grant, bool wrongSessionServer)
        {
            Job = job;
            Session = session;
            Grant = grant;
            WrongSessionServer = wrongSessionServer;
        }

        public UploadJobData Job { get; private set; }
        public Session Session { get; private set; }
        public uploadGrant Grant { get; private set; }
        public bool WrongSessionServer { get; private set; }
    }
}
