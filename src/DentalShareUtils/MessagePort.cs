using System;
using System.Linq;
using System.Reflection;
using DentalShareServiceInterface.Events;
using log4net;

namespace DentalShareUtils
{
    /// <summary>
    /// Sends the service's events to its listeners: each event goes to the log as one line naming
    /// its type and fields. Close ends the current sending; a later Send opens the port again.
    /// </summary>
    public static class MessagePort
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private static readonly object _lock = new object();
        private static bool _open = false;

        public static void Send(IEventMessage msg)
        {
            if (msg == null)
                return;
            String fields = String.Join(" ", msg.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Select(p => p.Name + "=" + p.GetValue(msg)));
            lock (_lock)
            {
                _open = true;
                log.Info(msg.GetType().Name + " " + fields);
            }
        }

        public static void Close()
        {
            lock (_lock)
            {
                if (_open)
                    log.Info("closed");
                _open = false;
            }
        }
    }
}
