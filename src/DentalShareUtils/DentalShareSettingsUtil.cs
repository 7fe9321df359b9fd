using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;

namespace DentalShareUtils
{
    /// <summary>
    /// The installation's settings from the appSettings of the program's config file:
    /// UploadTempDir (relative paths count from the program's folder), DentalShareServers
    /// (comma-separated base URLs) and PortalServer.
    /// </summary>
    public class DentalShareSettingsUtil
    {
        private static readonly DentalShareSettingsUtil _instance = new DentalShareSettingsUtil();

        private readonly object _lock = new object();
        private List<String> _servers;

        public static DentalShareSettingsUtil Instance
        {
            get { return _instance; }
        }

        private DentalShareSettingsUtil()
        {
            var appSettings = ConfigurationManager.AppSettings;
            UploadTempDir = Path.Combine(AppContext.BaseDirectory, appSettings["UploadTempDir"] ?? "data");
            PortalServer = (appSettings["PortalServer"] ?? "").TrimEnd('/');
            _servers = (appSettings["DentalShareServers"] ?? "")
                .Split(",; ".ToCharArray(), StringSplitOptions.RemoveEmptyEntries).ToList();
        }

        public String UploadTempDir { get; private set; }

        public String PortalServer { get; private set; }

        public IList<String> DentalShareServers
        {
            get
            {
                lock (_lock)
                {
                    return _servers.ToArray();
                }
            }
        }

        /// <summary>
        /// Takes the server list a server sent with its config overrides; an empty list changes nothing.
        /// </summary>
        public void UpdateDentalShareServerList(IList<String> servers)
        {
            if (servers == null || servers.Count == 0)
                return;
            lock (_lock)
            {
                _servers = servers.ToList();
            }
        }
    }
}
