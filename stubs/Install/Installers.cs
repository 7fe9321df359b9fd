// Stand-in for System.Configuration.Install and the Windows service installers, which are not
// served for .NET: only the members the service's installer class sets. Installing into Windows'
// service control manager is not rebuilt; these classes just hold what was set.
using System.Collections.Generic;

namespace System.Configuration.Install
{
    public class Installer
    {
        public List<Installer> Installers { get; } = new List<Installer>();
    }
}

namespace System.ServiceProcess
{
    public enum ServiceAccount
    {
        LocalService,
        NetworkService,
        LocalSystem,
        User
    }

    public class ServiceProcessInstaller : System.Configuration.Install.Installer
    {
        public ServiceAccount Account { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
    }

    public class ServiceInstaller : System.Configuration.Install.Installer
    {
        public string DisplayName { get; set; }
        public string ServiceName { get; set; }
        public ServiceStartMode StartType { get; set; }
    }
}
