/*
 * Data contract that carries one upload job's state to the client. Identity values such as key,
 * upload id, file, path, project, sender, recipient, file time, size and the changed flag are
 * fixed by the constructor. Status, reason, times, retry level, progress and queue position have
 * public setters, so the service can fill them in after the object is built.
 */
using System;
using System.Runtime.Serialization;
using DentalShareServiceInterface.Events;

namespace DentalShareServiceInterface
{
    /// <summary>
    /// The state of one upload job as reported to the client.
    /// </summary>
    [DataContract]
    public class JobInfo
    {
        /// <summary>
        /// The constructor sets only the identity values; Status and Reason stay null, the times
        /// null, RetryLevel and QueuePosition 0, and Progress null until a caller sets them.
        /// </summary>
        public JobInfo(String jobKey, String uploadId, String filename, String fullPath,
            String project, String sender, String recipient,
            DateTime fileTime, long fileSize, bool inputFileChanged)
        {
            JobKey = jobKey;
            UploadID = uploadId;
            Filename = filename;
            FullPath = fullPath;
            Project = project;
            Sender = sender;
            Recipient = recipient;
            FileTime = fileTime;
            FileSize = fileSize;
            InputFileChanged = inputFileChanged;
        }

        [DataMember] public String JobKey { get; private set; }
        [DataMember] public String UploadID { get; private set; }
        [DataMember] public String Filename { get; private set; }
        [DataMember] public String FullPath { get; private set; }
        [DataMember] public String Project { get; private set; }
        [DataMember] public String Sender { get; private set; }
        [DataMember] public String Recipient { get; private set; }
        [DataMember] public DateTime FileTime { get; private set; }
        [DataMember] public long FileSize { get; private set; }
        /// <summary>The source file is gone or changed since the job was made.</summary>
        [DataMember] public bool InputFileChanged { get; private set; }

        [DataMember] public String Status { get; set; }
        [DataMember] public String Reason { get; set; }
        /// <summary>
        /// These are nullable so that an unset time stays null instead of becoming
        /// DateTime.MinValue.
        /// </summary>
        [DataMember] public DateTime? StartedAt { get; set; }
        [DataMember] public DateTime? FinishedAt { get; set; }
        [DataMember] public int RetryLevel { get; set; }
        /// <summary>
        /// This reuses the UploadProgress event type, so a snapshot of the packing and upload
        /// counters travels with the job info.
        /// </summary>
        [DataMember] public UploadProgress Progress { get; set; }
        /// <summary>Position in the upload queue, 1 first; 0 when not queued.</summary>
        [DataMember] public int QueuePosition { get; set; }
    }
}
