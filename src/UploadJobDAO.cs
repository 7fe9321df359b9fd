/*
 * Queries stored upload jobs by job key, by status class and by start time. FindOpenJobs and
 * FindClosedJobs share the ClosedStates set, and one negates it, so together they split the jobs
 * started at or after since by status.
 */
using System;
using System.Linq;
using NHibernate.Criterion;

using DentalShareUtils;

namespace DentalShareService
{
    class UploadJobDAO : GenericDAO<UploadJobData, string>
    {
        /// <summary>
        /// Closed means every status with a value at or above Unknown except Undefined, so this
        /// split depends on enum order: new closed states must be placed after Unknown.
        /// </summary>
        private static readonly JobStatus[] ClosedStates = Enum.GetValues(typeof(JobStatus))
            .Cast<JobStatus>()
            .Where(v => v >= JobStatus.Unknown && v != JobStatus.Undefined)
            .ToArray();

        public virtual UploadJobData? GetItem(string jobKey)   // returns null if not found
        {
            return GetItemByID(jobKey);
        }

        /// <summary>
        /// Filters on the mapped _jobKey field and returns the first match, or null when nothing
        /// matches.
        /// </summary>
        public UploadJobData? FindJobByKey(string jobKey)
        {
                DetachedCriteria criteria = DetachedCriteria.For<UploadJobData>()
                    .Add(Restrictions.Eq("_jobKey", jobKey));
                return GetItemsWithCriteria(criteria).FirstOrDefault();
        }

        /// <summary>
        /// Undefined is left out of ClosedStates, so jobs in that state count as open.
        /// </summary>
        public UploadJobData[] FindOpenJobs(DateTime since)
        {
                DetachedCriteria criteria = DetachedCriteria.For<UploadJobData>()
                    .Add(Restrictions.Ge("_startAt", since))
                    .Add(Restrictions.Not(Restrictions.In("_jobStatus", ClosedStates)));
                return GetItemsWithCriteria(criteria).ToArray();
        }
        public UploadJobData[] FindClosedJobs(DateTime since)
        {
                DetachedCriteria criteria = DetachedCriteria.For<UploadJobData>()
                    .Add(Restrictions.Ge("_startAt", since))
                    .Add(Restrictions.In("_jobStatus", ClosedStates));
                return GetItemsWithCriteria(criteria).ToArray();
        }
        /// <summary>
        /// Lt is strict, so a job started exactly at before is not returned. FindOpenJobs and
        /// FindClosedJobs include that job when given the same value.
        /// </summary>
        public UploadJobData[] FindJobsStartedBefore(DateTime before)
        {
                DetachedCriteria criteria = DetachedCriteria.For<UploadJobData>()
                .Add(Restrictions.Lt("_startAt", before));
                return GetItemsWithCriteria(criteria).ToArray();
        }
    }
}
