/*
 * Holds upload jobs in insertion order, found by JobKey; adding a second job with a key already
 * present throws ArgumentException.
 */
using System;
using System.Collections.ObjectModel;

namespace DentalShareService
{
    /// <summary>
    /// Upload jobs by their JobKey.
    /// </summary>
    internal class UploadJobList : KeyedCollection<String, UploadJobData>
    {
        public bool ContainsKey(String jobKey)
        {
            return Contains(jobKey);
        }

        protected override String GetKeyForItem(UploadJobData item)
        {
            return item.JobKey;
        }
    }
}
