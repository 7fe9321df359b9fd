using System;
using System.Collections.Generic;
using NHibernate;
using NHibernate.Criterion;

namespace DentalShareUtils
{
    /// <summary>
    /// Reads and writes objects of one mapped class; each call opens its own session, so the objects
    /// handed out are detached. Save inserts or updates.
    /// </summary>
    public class GenericDAO<T, ID> where T : class
    {
        public T GetItemByID(ID id)
        {
            // Every call holds HibernateUtil.SyncRoot for the whole session, so no two sessions
            // opened through this class run at the same time.
            lock (HibernateUtil.SyncRoot)
            {
                using (ISession session = HibernateUtil.OpenSession())
                {
                    return session.Get<T>(id);
                }
            }
        }

        public IList<T> GetItems()
        {
            return GetItemsWithCriteria(DetachedCriteria.For<T>());
        }

        public IList<T> GetItemsWithCriteria(DetachedCriteria criteria)
        {
            lock (HibernateUtil.SyncRoot)
            {
                using (ISession session = HibernateUtil.OpenSession())
                {
                    return criteria.GetExecutableCriteria(session).List<T>();
                }
            }
        }

        public void Save(params T[] items)
        {
            InTransaction(session =>
            {
                // Merge copies each item's state into the session and inserts it when no row
                // exists; the objects passed in stay detached.
                foreach (T item in items)
                    session.Merge(item);
            });
        }

        public void Delete(params T[] items)
        {
            InTransaction(session =>
            {
                foreach (T item in items)
                    session.Delete(item);
            });
        }

        private static void InTransaction(Action<ISession> work)
        {
            lock (HibernateUtil.SyncRoot)
            {
                using (ISession session = HibernateUtil.OpenSession())
                using (ITransaction tx = session.BeginTransaction())
                {
                    work(session);
                    // If work throws, Commit is skipped and disposing the transaction rolls it
                    // back, so a batch is stored whole or not at all.
                    tx.Commit();
                }
            }
        }
    }
}
