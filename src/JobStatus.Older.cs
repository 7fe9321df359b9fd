/*
 * Named job states. The members take implicit values from 0 (Created) to 14 (Unknown) in
 * declaration order, so reordering them changes their numbers.
 */
using System.Xml.Serialization;
using DentalShareServiceInterface;
using log4net;

namespace DentalShareService
{
    internal enum JobStatus
    {
        Created,

        Queued,

        Started,

        Initialized,

        Packaged,

        Uploaded,

        Failed_Continue,

        Failed_Wait,

        Failed_Retry,

        Stopped,

        Aborted,

        Blocked,

        Canceled,

        Finished,

        Unknown
    }
}
