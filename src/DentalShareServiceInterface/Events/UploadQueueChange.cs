/*
 * Carries one upload-queue event to the service's listeners as a data contract. The two shorter
 * constructors both chain into the full one. The bool form sets Status to "Finished" when removed
 * and to "Queued" otherwise. The status form always sets Removed to true. The properties are set
 * only in that constructor.
 */
using System;
using System.Runtime.Serialization;

namespace DentalShareServiceInterface.Events
{
    /// <summary>
    /// A job entered, changed in or left the upload queue.
    /// </summary>
    [DataContract]
    public class UploadQueueChange : IEventMessage
    {
        /// <summary>Queued (removed false) or left the queue finished (removed true).</summary>
        public UploadQueueChange(String jobKey, String filename, String project, bool removed, int queueLength)
            : this(jobKey, filename, project, removed, removed ? "Finished" : "Queued", queueLength)
        {
        }

        /// <summary>Left the queue with the given status.</summary>
        public UploadQueueChange(String jobKey, String filename, String project, String status, int queueLength)
            : this(jobKey, filename, project, true, status, queueLength)
        {
        }

        /// <summary>
        /// The full form takes removed and status as given, with no check between them. A caller
        /// may pair removed false with any status, not just "Queued".
        /// </summary>
        public UploadQueueChange(String jobKey, String filename, String project, bool removed, String status, int queueLength)
        {
            JobKey = jobKey;
            Filename = filename;
            Project = project;
            Removed = removed;
            Status = status;
            QueueLength = queueLength;
        }

        [DataMember] public String JobKey { get; private set; }
        [DataMember] public String Filename { get; private set; }
        [DataMember] public String Project { get; private set; }
        [DataMember] public bool Removed { get; private set; }
        [DataMember] public String Status { get; private set; }
        [DataMember] public int QueueLength { get; private set; }
    }
}
