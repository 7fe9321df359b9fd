namespace DentalShareService
{
  using DentalShareServiceInterface.Events;
  using DentalShareUtils;
  using log4net;
  using log4net.Appender;
  using System;
  using System.ComponentModel;
  using System.Configuration.Install;
  using System.Reflection;
  using System.ServiceModel;
  using System.ServiceProcess;

  /// <summary>
  /// Exception will be thrown if a instance of dentalshare client is already running.
  /// </summary>
  /// <seealso cref="System.ApplicationException" />
  public class ApplicationAlreadyRunningException : ApplicationException
  {
    /// <summary>
    /// The default message
    /// </summary>
    private static string DEFAULT_MESSAGE = "An other dentalshare client is already running!";

    /// <summary>
    /// Initializes a new instance of the <see cref="ApplicationAlreadyRunningException"/> class.
    /// </summary>
    public ApplicationAlreadyRunningException() : base(DEFAULT_MESSAGE)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="ApplicationAlreadyRunningException"/> class.
    /// </summary>
    /// <param name="innerException">The inner exception.</param>
    public ApplicationAlreadyRunningException(Exception innerException) : base(DEFAULT_MESSAGE, innerException)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="ApplicationAlreadyRunningException"/> class.
    /// </summary>
    /// <param name="message">The message.</param>
    public ApplicationAlreadyRunningException(string message) : base(message)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="ApplicationAlreadyRunningException"/> class.
    /// </summary>
    /// <param name="message">The message.</param>
    /// <param name="innerException">The inner exception.</param>
    public ApplicationAlreadyRunningException(string message, Exception innerException) : base(message, innerException)
    {
    }
  }

  /// <summary>
  /// ServiceClass
  /// </summary>
  /// <seealso cref="System.ServiceProcess.ServiceBase" />
  internal class DentalShareSrvc : ServiceBase
  {
    private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    /// <summary>
    /// Initializes a new instance of the <see cref="DentalShareSrvc"/> class.
    /// </summary>
    public DentalShareSrvc()
    {
      // Must match the ServiceName set by the installer, or the service control manager cannot
      // find this service.
      this.ServiceName = "dentalshare Service";
      this.EventLog.Log = "Application";
      // These flags decide which of the overrides below the service control manager will call;
      // pause, continue and shutdown close or reopen the hosts.
      this.CanHandlePowerEvent = true;
      this.CanHandleSessionChangeEvent = true;
      this.CanPauseAndContinue = true;
      this.CanShutdown = true;
      this.CanStop = true;
    }

    /// <summary>
    /// Defines the entry point of the application.
    /// </summary>
    /// <param name="args">The command arguments.</param>
    private static void Main(string[] args)
    {
      try
      {
        bool forTesting = false;
        Utils.InitLogDir(null);

        // Check for testing
        for (int i = 0; i < args.Length; i++)
        {
          // Either "/c" or "-c" selects console mode; any other argument is ignored and the
          // process runs as a Windows service.
          if (args[i] == @"/c") forTesting = true;
          else if (args[i] == @"-c") forTesting = true;
        }

        if (forTesting == true)
        {
          // Console mode opens the same hosts as OnStart, but outside the service control manager,
          // so it works without installing the service.
          OpenServiceHosts();
          Console.WriteLine("Service is available. Press <ENTER> to exit.");
          Console.ReadLine();
          CloseServiceHosts();
        }
        else
        {
          // Default run method for ServiceBase
          Run(new DentalShareSrvc());
        }
      }
      catch (Exception e)
      {
        log.Error("dentalshare Service ended unexpectedly!", e);
        // Exit code -1 marks an abnormal end; the error is logged first because the process stops
        // immediately after.
        Environment.Exit(-1);
      }
    }

    /// <summary>
    /// Executes when a Service gets disposed.
    /// Put cleanup, deallocation code here.
    /// </summary>
    /// <param name="disposing"><c>true</c> if executed by the Service-Manager, otherwise <c>false</c>.</param>
    protected override void Dispose(bool disposing)
    {
      // Closing also runs on dispose, so the hosts are closed even when the service is torn down
      // without a stop request; a failure here is rethrown before base.Dispose runs.
      CloseServiceHosts();
      base.Dispose(disposing);
    }

    /// <summary>
    /// Executes when a Start command is requested by the Service-Manager.
    /// </summary>
    /// <param name="args">Arguments.</param>
    protected override void OnStart(string[] args)
    {
      // Hosts open before base.OnStart, so an exception here fails the start request instead of
      // reporting a running service with no hosts.
      OpenServiceHosts();
      base.OnStart(args);
    }

    /// <summary>
    /// Executes on a StopRequest.
    /// </summary>
    protected override void OnStop()
    {
      CloseServiceHosts();
      base.OnStop();
    }

    /// <summary>
    /// Executes when the Service receives a Pause Command from the Service-Manager.
    /// This method is only called when the CanPauseAndContinue-Property is set to <c>TRUE</c>.
    /// </summary>
    protected override void OnPause()
    {
      // Pausing closes the hosts completely; OnContinue has to reopen them from scratch.
      CloseServiceHosts();
      base.OnPause();
    }

    /// <summary>
    /// Executes when the Service receives a Continue-Command from the Service-Manager.
    /// This method is only called when the CanPauseAndContinue-Property is set to <c>TRUE</c>.
    /// </summary>
    protected override void OnContinue()
    {
      OpenServiceHosts();
      base.OnContinue();
    }

    /// <summary>
    /// Executes when the system is shutting down.
    /// This method is only called when the CanShutdown-Property is set to <c>TRUE</c>.
    /// </summary>
    protected override void OnShutdown()
    {
      CloseServiceHosts();
      base.OnShutdown();
    }

    /// <summary>
    /// Executes when a Custom Command is sent to the Service by the Service-Manager.
    /// </summary>
    /// <param name="command">The command.</param>
    protected override void OnCustomCommand(int command)
    {
      base.OnCustomCommand(command);
    }

    /// <summary>
    /// Executes when the Service is notified, that the Powerstatus has changed.
    /// </summary>
    /// <param name="powerStatus">The power status.</param>
    /// <returns><c>true</c> if power event was handled.</returns>
    protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus)
    {
      return base.OnPowerEvent(powerStatus);
    }

    /// <summary>
    /// Executes when the Monitored Session has changed.
    /// </summary>
    /// <param name="changeDescription">Description of the change.</param>
    protected override void OnSessionChange(SessionChangeDescription changeDescription)
    {
      base.OnSessionChange(changeDescription);
    }

    /// <summary>
    /// Opens the service hosts.
    /// </summary>
    /// <exception cref="ApplicationAlreadyRunningException">Application is already running.</exception>
    private static void OpenServiceHosts()
    {
      log.Info("Starting");

      try
      {
        // The "Starting" status goes out before the host opens, so a listener can see "Starting"
        // without a following "Started" when opening fails.
        MessagePort.Send(new ServiceStatus("dentalshareService", "Starting"));
        FileTransfer.Instance.OpenServiceHost();
        MessagePort.Send(new ServiceStatus("dentalshareService", "Started"));
      }
      catch (ApplicationAlreadyRunningException e)
      {
        log.Error("OpenServiceHosts failed!", e);
        // Rethrown with "throw e", which resets the stack trace to this method; the original trace
        // survives only in the logged entry above.
        throw e;
      }
      catch (AddressAlreadyInUseException e)
      {
        log.Error("OpenServiceHosts failed!", e);
        // A port already bound by another process is reported as a second running instance, so
        // callers see one exception type for both cases.
        throw new ApplicationAlreadyRunningException(e);
      }
      catch (Exception e)
      {
        log.Error("OpenServiceHosts failed!", e);
        throw e;
      }
    }

    /// <summary>
    /// Closes the service hosts.
    /// </summary>
    private static void CloseServiceHosts()
    {
      log.Info("Stopping");

      try
      {
        // Any close failure is logged and rethrown, so Stop, Pause and Shutdown fail as well.
        FileTransfer.Instance.CloseServiceHost();
      }
      catch (Exception e)
      {
        log.Error("CloseServiceHosts failed!", e);
        throw e;
      }
    }
  }

  /// <summary>
  /// Provides the Basic Installation of the DentalShareClient as Service.
  /// </summary>
  /// <seealso cref="System.Configuration.Install.Installer" />
  [RunInstaller(true)]
  public class DentalShareSrvcInstaller : Installer
  {
    /// <summary>
    /// Initializes a new instance of the <see cref="DentalShareSrvcInstaller"/> class.
    /// </summary>
    public DentalShareSrvcInstaller()
    {
      var serviceProcessInstaller = new System.ServiceProcess.ServiceProcessInstaller();
      var serviceInstaller = new System.ServiceProcess.ServiceInstaller();

      // Runs under LocalSystem, so no user name or password is needed; both are cleared
      // explicitly.
      serviceProcessInstaller.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
      serviceProcessInstaller.Username = null;
      serviceProcessInstaller.Password = null;

      serviceInstaller.DisplayName = "dentalshare Service";
      // Automatic start means the hosts open at system boot without a user logging on.
      serviceInstaller.StartType = System.ServiceProcess.ServiceStartMode.Automatic;

      // Must be the same as the defined Servicename.
      serviceInstaller.ServiceName = "dentalshare Service";

      Installers.Add(serviceProcessInstaller);
      Installers.Add(serviceInstaller);
    }
  }
}
