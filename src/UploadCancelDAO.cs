/*
 * Data access for stored upload cancels, looked up by job key or queried for the ones not yet
 * succeeded.
 */
using System;
using System.Linq;
using NHibernate.Criterion;
using DentalShareUtils;

namespace DentalShareService
{
    class UploadCancelDAO : GenericDAO<UploadCancel, string>
    {
        public virtual UploadCancel? GetItem(string jobKey)   // returns null if not found
        {
            return GetItemByID(jobKey);
        }

        public UploadCancel[] FindCancelsNotSucceded(DateTime since)
        {
            // A null _succeded marks a cancel that has not succeeded yet, and since is inclusive.
            DetachedCriteria criteria = DetachedCriteria.For<UploadCancel>()
                .Add(Restrictions.IsNull("_succeded"))
                .Add(Restrictions.Ge("_created", since));
            return GetItemsWithCriteria(criteria).ToArray();
        }
    }
}
