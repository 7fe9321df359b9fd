using System;
using System.Collections.Generic;
using System.Reflection;
using log4net;

namespace DentalShareCommunication
{
    /// <summary>
    /// Keeps one <see cref="Session"/> per server and user, and moves the sessions' skip
    /// levels on from one scheduler round to the next.
    /// </summary>
    public static class SessionProvider
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private static readonly Dictionary<String, Session> sessions = new Dictionary<String, Session>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The session of login@domain on <paramref name="server"/> (made on first use). A
        /// password other than the stored one replaces it and makes the next call log in again.
        /// </summary>
        public static Session GetSession(String server, String domain, String login, String passwd)
        {
            String key = Session.AdjustProtocol(server) + "|" + login + "@" + domain;
            lock (sessions)
            {
                Session session;
                if (sessions.TryGetValue(key, out session))
                {
                    session.SetPassword(passwd);
                    return session;
                }
                session = new Session(server, domain, login, passwd);
                sessions.Add(key, session);
                log.Debug("New session " + session.User + " at " + session.ServiceHost);
                return session;
            }
        }

        /// <summary>
        /// After an upload attempt or an idle round: sessions passed over since count one
        /// round down; a forced retry ends.
        /// </summary>
        public static void SkipTestedSessions()
        {
            foreach (Session session in AllSessions())
                session.SkipRoundPassed();
        }

        /// <summary>Until the next round no session is passed over.</summary>
        public static void SetForcedRetry()
        {
            foreach (Session session in AllSessions())
                session.ForcedRetry = true;
        }

        private static Session[] AllSessions()
        {
            lock (sessions)
            {
                Session[] all = new Session[sessions.Count];
                sessions.Values.CopyTo(all, 0);
                return all;
            }
        }
    }
}
