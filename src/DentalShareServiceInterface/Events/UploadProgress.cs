using System;
using System.Runtime.Serialization;

namespace DentalShareServiceInterface.Events
{
    /// <summary>
    /// How far an upload job got in packing (compress + encrypt) and uploading.
    /// </summary>
    [DataContract]
    public class UploadProgress : IEventMessage
    {
        public UploadProgress(String jobKey, String filename, long fileSize)
        {
            JobKey = jobKey;
            Filename = filename;
            FileSize = fileSize;
        }

        [DataMember] public String JobKey { get; private set; }
        [DataMember] public String Filename { get; private set; }
        [DataMember] public long FileSize { get; private set; }
        /// <summary>Bytes of the source file packed so far.</summary>
        [DataMember] public long CompressRead { get; private set; }
        /// <summary>Bytes of the packed file written so far.</summary>
        [DataMember] public long CompressWritten { get; private set; }
        /// <summary>Bytes of the packed file available for upload.</summary>
        [DataMember] public long UploadTotal { get; private set; }
        [DataMember] public long Uploaded { get; private set; }
        /// <summary>Upload rate in bytes per second.</summary>
        [DataMember] public double Rate { get; private set; }
        [DataMember] public bool IsStalled { get; private set; }

        public void UpdateCompress(long read, long written)
        {
            CompressRead = read;
            CompressWritten = written;
        }

        public void UpdateUpload(long total, long uploaded)
        {
            UploadTotal = total;
            Uploaded = uploaded;
            IsStalled = false;
        }

        public void UpdateUpload(long total, long uploaded, double rate)
        {
            UpdateUpload(total, uploaded);
            Rate = rate;
        }

        public void Stalled()
        {
            Rate = 0;
            IsStalled = true;
        }
    }
}
