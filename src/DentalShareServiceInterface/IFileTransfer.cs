using System;

namespace DentalShareServiceInterface
{
    /// <summary>
    /// The service contract of the file transfer service: the operations a client program calls
    /// over the named pipe endpoint.
    /// </summary>
    public interface IFileTransfer
    {
        JobInfo UploadFile(String login, String domain, String passwd, String recipient, String filename, String project);

        JobInfo ResumeUpload(String login, String domain, String passwd, String fileid);

        JobInfo ResumeUpload_(String fileid);

        JobInfo CancelUpload(String login, String domain, String passwd, String fileid);

        JobInfo CancelUpload_(String fileid);

        JobInfo GetStatus(String fileid);

        JobInfo[] ListUploadJobs();

        TargetUser[] ListTargetUsers(String login, String domain, String passwd);

        Property GetUserProperty(String myLogin, String myDomain, String myPasswd, String userName, String propertyName);

        bool Login(String login, String domain, String passwd);

        bool SelectDongle(String dongleId);

        int SignupNewUser(SignupInformation info);

        bool IsAlive();
    }
}
