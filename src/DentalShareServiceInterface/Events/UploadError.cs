/*
 * Serializable event for a failed upload job that carries its key, file name, project, status text
 * and reason, plus the retry level the job had reached.
 */
using System;
using System.Runtime.Serialization;

namespace DentalShareServiceInterface.Events
{
    /// <summary>
    /// An upload job failed or ended without success.
    /// </summary>
    [DataContract]
    public class UploadError : IEventMessage
    {
        /// <summary>
        /// This shorter constructor hands off to the full one with retry level 0.
        /// </summary>
        public UploadError(String jobKey, String filename, String project, String status, String reason)
            : this(jobKey, filename, project, status, reason, 0)
        {
        }

        public UploadError(String jobKey, String filename, String project, String status, String reason, int retryLevel)
        {
            JobKey = jobKey;
            Filename = filename;
            Project = project;
            Status = status;
            Reason = reason;
            // This holds whatever level the sender passes in, with no range check.
            RetryLevel = retryLevel;
        }

        [DataMember] public String JobKey { get; private set; }
        [DataMember] public String Filename { get; private set; }
        [DataMember] public String Project { get; private set; }
        [DataMember] public String Status { get; private set; }
        [DataMember] public String Reason { get; private set; }
        [DataMember] public int RetryLevel { get; private set; }
    }
}
