using System;
using System.Collections.Generic;
using System.Linq;

namespace DentalShareUtils
{
    /// <summary>
    /// The servers a user works with, from the config overrides of a server: "DentalShareServers"
    /// (all servers to try) and "WhitelistServers" (those the user's uploads may go to). Missing
    /// entries fall back to the configured servers and to the servers, in that order.
    /// </summary>
    public class ServerConfig
    {
        public const String ServersKey = "DentalShareServers";
        public const String WhitelistServersKey = "WhitelistServers";

        public IList<String> Servers { get; private set; }

        public IList<String> WhitelistServers { get; private set; }

        public static ServerConfig Create(IDictionary<String, String[]> settings)
        {
            ServerConfig config = new ServerConfig();
            config.Servers = Get(settings, ServersKey) ?? DentalShareSettingsUtil.Instance.DentalShareServers;
            config.WhitelistServers = Get(settings, WhitelistServersKey) ?? config.Servers;
            return config;
        }

        private static IList<String> Get(IDictionary<String, String[]> settings, String key)
        {
            String[] values;
            if (settings == null || !settings.TryGetValue(key, out values) || values == null)
                return null;
            String[] servers = values.Where(v => !String.IsNullOrWhiteSpace(v)).Select(v => v.Trim()).ToArray();
            return servers.Length > 0 ? servers : null;
        }
    }
}
