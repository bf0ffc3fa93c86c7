/*
 * Runs as a Windows service that picks a local port, configures the machine for that port, hosts
 * an HTTPS Web API there and allows the protocol handler for users. On startup the chain is: build
 * the container, configure logging, read settings, choose a port, configure the system, start the
 * web host, allow the handler, then schedule a daily reconfiguration. The chosen port is kept in
 * the registry so the next start can reuse it or undo the setup made for it. The installer class
 * starts the service after install, stops it before uninstall, and has a fresh service instance
 * undo the setup on uninstall or rollback.
 */
using Cassia;
using log4net;
using log4net.Config;
using log4net.Repository.Hierarchy;
using Microsoft.Owin.Hosting;
using Microsoft.Win32;
using Newtonsoft.Json;
using StructureMap;
using StructureMap.Pipeline;
using System;
using System.Collections;
using System.Configuration;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Threading.Tasks;
using System.Timers;
using System.Web.Http;
using Telverel.Helper;

namespace PLRatingInstallerService
{
    public class PLRatingInstallerService : ServiceBase, IInteractiveService
    {
        private IDisposable webApp;
        /// <summary>
        /// Set only by InteractiveStart; while true, OnStart skips RequestAdditionalTime, which is
        /// only meaningful when the Service Control Manager runs the service.
        /// </summary>
        private bool isInteractiveStart;
        private WorkstationSettings workstationSettings;
        private System.Timers.Timer updateTimer;
        private System.ComponentModel.IContainer components;
        /// <summary>
        /// Stores the port chosen on the last start under this machine-wide key, so a later start
        /// or the uninstall can find the setup made for it.
        /// </summary>
        private const string registryKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Telverel\PLRating";
        private const string registryPortValueName = "WorkstationPort";
        /// <summary>
        /// Assigned to ServiceHelper.REGISTRY_PATH before each ServiceHelper configure or undo
        /// call.
        /// </summary>
        private const string serviceHelperRegistryPath = @"SOFTWARE\Telverel\PLRating\ServiceRootUrlConsumers";
        private const string workstationProcessName = "PLRatingWorkstation.exe";
        private const string protocolHandlerName = "plrating";
        /// <summary>
        /// Built by ConfigureIoC; null until StartService or UninstallService runs, so
        /// OnSessionChange relies on a completed start.
        /// </summary>
        IContainer container;

        private ILog log { get; set; }

        public PLRatingInstallerService()
        {
            InitializeComponent();
        }

        public void InteractiveStart(string[] args)
        {
            Console.WriteLine("Starting...");
            isInteractiveStart = true;
            OnStart(args);
            Console.WriteLine("Ready.");
        }

        public void InteractiveStop()
        {
            Console.WriteLine("Stopping...");
            OnStop();
        }

        private void ConfigureIoC()
        {
            // Scanning registers every ApiController in this assembly, so the web host can resolve
            // controllers from this container.
            var registry = new StructureMap.Registry();

            registry.Scan(scan =>
            {
                scan.TheCallingAssembly();
                scan.AddAllTypesOf<ApiController>();
            });

            // Each ILog request gets a new logger named after the type that receives it, or after
            // this service when resolved directly.
            registry
                .For<ILog>().Use(ctx => LogManager.GetLogger(ctx.ParentType ?? GetType())).AlwaysUnique();

            container = new Container(registry);
            // Startup reads this static container, so ConfigureIoC must run before StartWebServer.
            Startup.Container = container;
        }

        private void ConfigureLog()
        {
            // The log4net section is expected to name an external file through configSource, which
            // is resolved relative to the service assembly's folder.
            string location = Assembly.GetAssembly(typeof(PLRatingInstallerService)).Location;
            string basePath = Path.GetDirectoryName(location);
            string file = ConfigurationManager.OpenExeConfiguration(location).GetSection("log4net").SectionInformation.ConfigSource;
            string logConfig = Path.Combine(basePath, file);
            // Set before Configure so the log4net file can refer to LogBasePath when it is loaded.
            GlobalContext.Properties["LogBasePath"] = basePath;
            XmlConfigurator.Configure(new FileInfo(logConfig));
            // Needs the container, so ConfigureLog must follow ConfigureIoC.
            log = container.GetInstance<ILog>();
        }

        protected override void OnStart(string[] arg)
        {
            // StartService runs on a worker thread so this thread can keep asking the Service
            // Control Manager for more time.
            Task startTask = Task.Factory.StartNew(StartService);

            // startTimeout is in seconds; int.Parse throws if the setting is missing or not a
            // number. Example: 30 sets a deadline 30 s ahead; the checks at about 10 s and 20 s
            // find time left and request 10 s more, and the check at about 30 s or 40 s finds the
            // deadline passed and throws.
            int timeout = int.Parse(ConfigurationManager.AppSettings["startTimeout"]);
            DateTime timeoutTime = DateTime.UtcNow.AddSeconds(timeout);

            // If StartService throws, Wait rethrows it wrapped in an AggregateException, which
            // fails the start.
            while (!startTask.Wait(10000))
            {
                if (timeoutTime < DateTime.UtcNow)
                {
                    throw new System.TimeoutException("Timed out starting PLRatingInstallerService");
                }
                else
                {
                    if (!isInteractiveStart)
                        RequestAdditionalTime(10000);
                }
            }
        }

        private WorkstationSettings ReadConfiguration()
        {
            try
            {
                log.Debug("Reading configuration");

                string location = Assembly.GetAssembly(typeof(PLRatingInstallerService)).Location;
                // Settings come from the service assembly's own config file, as in ConfigureLog.
                KeyValueConfigurationCollection configuration = ConfigurationManager.OpenExeConfiguration(location).AppSettings.Settings;

                var settings = new WorkstationSettings(configuration);

                if (string.IsNullOrWhiteSpace(settings.HostName))
                {
                    throw new ConfigurationErrorsException("HostName configuration setting is invalid.");
                }

                if (string.IsNullOrWhiteSpace(settings.ServiceName))
                {
                    throw new ConfigurationErrorsException("ServiceName configuration setting is invalid.");
                }

                // GetValue returns null when the key is missing and the default 0 when only the
                // value is missing; either way LastPortNumber ends up 0 when no port was recorded,
                // unless WorkstationSettings sets it otherwise.
                int? storedPort = (int?)Microsoft.Win32.Registry.GetValue(registryKey, registryPortValueName, 0);
                if (storedPort != null)
                {
                    settings.LastPortNumber = storedPort.Value;
                }

                log.Debug("Current configuration:\r\n" + JsonConvert.SerializeObject(settings));
                return settings;
            }
            catch (Exception ex)
            {
                log.Error(ex.Message, ex);
                throw;
            }
        }

        private void StartService()
        {
            ConfigureIoC();
            ConfigureLog();

            try
            {
                log.Info("Starting service");

                // Each step depends on the one before: the port must be chosen before the system
                // is configured for it, and the web server listens on that configured port.
                workstationSettings = ReadConfiguration();

                SetCurrentPort();

                ConfigureService();

                StartWebServer();

                container.GetInstance<ProtocolHandlerHelper>().SetAllowProtocolHandler(protocolHandlerName);

                StartUpdateTimer();
            }
            catch (Exception ex)
            {
                log.Error(ex.Message, ex);
                throw;
            }
        }

        private void SetCurrentPort()
        {
            log.Debug("Setting current port");

            PortHelper portHelper = container.GetInstance<PortHelper>();

            // see if previous port is still in use:
            int portToSet = workstationSettings.LastPortNumber;
            // A recorded port is kept when a workstation process is running, because that process
            // may still use it. With no process running, it is kept only if it is free.
            if (portToSet != 0)
            {
                // is workstation running?
                if (Process.GetProcessesByName("PLRatingWorkstation").Length == 0 && !portHelper.IsPortAvailable(portToSet))
                {
                    portToSet = 0;
                }
            }
            // find a new port
            if (portToSet == 0)
            {
                // Tries to find a free port from DefaultPortNumber, passing 10 as the second
                // argument; a result of 0 means none was found and ends in the exception below.
                portToSet = portHelper.FindAvailablePort(workstationSettings.DefaultPortNumber, 10);
            }

            if (portToSet != 0)
            {
                // save current port so we can undo on next reboot
                Microsoft.Win32.Registry.SetValue(registryKey, registryPortValueName, portToSet, RegistryValueKind.DWord);
                workstationSettings.CurrentPortNumber = portToSet;
                log.Info("Current port set to " + portToSet.ToString());
                return;
            }

            throw new InvalidOperationException("Unable to locate unused port.");
        }

        private void ConfigureService()
        {
            log.Debug("Configuring system");

            // GetTempFileName creates an empty file that ServiceHelper writes its log to; its text
            // is copied into the service log and the file is deleted.
            string logFile = Path.GetTempFileName();

            ServiceHelper.REGISTRY_PATH = serviceHelperRegistryPath;

            ServiceHelper.EnableLogging = true;

            // LastPortNumber is the value read at startup and is not changed here. When the port
            // moved, the setup made for the old port is undone before the new one is applied.
            if (workstationSettings.LastPortNumber != 0 &&
                workstationSettings.CurrentPortNumber != workstationSettings.LastPortNumber)
            {
                // undo previous work
                log.Debug("Undoing previous configuration");

                ServiceHelper.UndoInitialWork(
                    workstationSettings.HostName,
                    workstationSettings.LastPortNumber.ToString(),
                    workstationSettings.ServiceName,
                    logFile,
                    workstationSettings.RenewDaysBeforeExpiry);
            }

            StatusCode status = ServiceHelper.DoInitialWork(
                    workstationSettings.HostName,
                    workstationSettings.CurrentPortNumber.ToString(),
                    workstationSettings.ServiceName,
                    logFile,
                    workstationSettings.RenewDaysBeforeExpiry);

            log.Info("System configuration updated\n" + File.ReadAllText(logFile));
            File.Delete(logFile);

            // The helper's log is recorded before the status is checked, so failed runs are logged
            // too.
            if (status != StatusCode.Success)
            {
                throw new Exception(string.Format("Failed to configure system.  Status code is {0}", status));
            }            
        }

        private void UndoConfigureService()
        {
            log.Debug("Undoing system configuration");

            // Undoes the setup for LastPortNumber, the port stored in the registry, because
            // uninstall runs in a new instance that never chose a current port.
            string logFile = Path.GetTempFileName();

            ServiceHelper.REGISTRY_PATH = serviceHelperRegistryPath;

            ServiceHelper.EnableLogging = true;

            ServiceHelper.UndoInitialWork(
                workstationSettings.HostName,
                workstationSettings.LastPortNumber.ToString(),
                workstationSettings.ServiceName,
                logFile,
                workstationSettings.RenewDaysBeforeExpiry);

            log.Info("System configuration undone\n" + File.ReadAllText(logFile));
            File.Delete(logFile);
        }

        private void StartWebServer()
        {
            log.Debug("Starting web server");

            // Host, port and service name form the HTTPS URL that the system configuration step
            // prepared.
            string url = string.Format(
                "https://{0}:{1}/{2}",
                workstationSettings.HostName,
                workstationSettings.CurrentPortNumber,
                workstationSettings.ServiceName);

            webApp = WebApp.Start<Startup>(url);

            log.Info("Web server listening at " + url);
        }

        private void StartUpdateTimer()
        {
            // System.Timers.Timer repeats by default, so ConfigureService runs again every 24
            // hours until OnStop disposes the timer.
            TimeSpan updateTimeSpan = new TimeSpan(24, 0, 0); // 1 day
            updateTimer = new System.Timers.Timer(updateTimeSpan.TotalMilliseconds);
            updateTimer.Elapsed += UpdateTimer_Elapsed;
            updateTimer.Enabled = true;
        }

        /// <summary>
        /// Runs on a thread-pool thread; exceptions are caught and logged so one failed refresh
        /// does not take down the process and the next tick still runs.
        /// </summary>
        private void UpdateTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            log.Debug("Update timer elapsed");

            try
            {
                ConfigureService();
            }
            catch (Exception ex)
            {
                log.Error(ex.Message, ex);
            }
        }

        protected override void OnStop()
        {
            log.Info("Stopping service");

            if (updateTimer != null)
            {
                // Disposing stops further daily refreshes before the web host is shut down.
                updateTimer.Dispose();
            }

            if (webApp != null)
            {
                webApp.Dispose();
            }
        }

        /// <summary>
        /// Called from the installer on a new instance, so it builds the container and logging
        /// itself instead of relying on OnStart.
        /// </summary>
        public void UninstallService(string initiatedBy)
        {
            try
            {
                ConfigureIoC();
                ConfigureLog();

                log.Debug("Uninstall of service initiated by " + initiatedBy);

                workstationSettings = ReadConfiguration();

                // kill workstation if running
                foreach (Process process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(workstationProcessName)))
                {
                    log.Debug(string.Format("Killing PLRatingWorkstation process {0} for session {1}", process.Id, process.SessionId));
                    process.Kill();
                }

                // Setup is undone only when a port was recorded in the registry.
                if (workstationSettings.LastPortNumber != 0)
                {
                    UndoConfigureService();
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown, so the installer can finish its uninstall or
                // rollback.
                log.Error(ex.Message, ex);
            }
        }

        /// <summary>
        /// Called only because CanHandleSessionChangeEvent is set in InitializeComponent.
        /// </summary>
        protected override void OnSessionChange(SessionChangeDescription changeDescription)
        {
            // only handle logon events:
            if (changeDescription.Reason == SessionChangeReason.SessionLogon)
            {
                // use Cassia to get Windows user info for session id in changeDescription:
                ITerminalServicesManager manager = new TerminalServicesManager();

                try
                {
                    using (var server = manager.GetLocalServer())
                    {
                        server.Open();
                        var session = server.GetSession(changeDescription.SessionId);
                        // The session's account is turned into its SID string, which the helper
                        // uses to target that user's settings.
                        string userSid = session.UserAccount.Translate(typeof(System.Security.Principal.SecurityIdentifier)).ToString();

                        // Set protocol handler for logged in user
                        container.GetInstance<ProtocolHandlerHelper>().SetAllowProtocolHandlerForUser(protocolHandlerName, userSid);
                    }
                }
                catch (Exception ex)
                {
                    // log if problem is writing to registry
                    log.Error(ex.Message, ex);                    
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            CanHandleSessionChangeEvent = true;
            ServiceName = "PLRatingInstallerService";
        }
    }

    [System.ComponentModel.RunInstaller(true)]
    public class ServiceInstaller : Installer
    {
        private System.ComponentModel.IContainer components;
        private ServiceProcessInstaller processInstaller;
        private System.ServiceProcess.ServiceInstaller installer;

        public ServiceInstaller()
        {
            InitializeComponent();
        }

        public override void Rollback(IDictionary savedState)
        {
            // A new service instance is created because the installer does not run inside the
            // service process.
            var service = new PLRatingInstallerService();
            service.UninstallService("Rollback");

            base.Rollback(savedState);
        }

        public override void Uninstall(IDictionary savedState)
        {
            var service = new PLRatingInstallerService();
            service.UninstallService("Uninstall");

            base.Uninstall(savedState);
        }

        protected override void OnAfterInstall(IDictionary savedState)
        {
            base.OnAfterInstall(savedState);

            // Starts the service right after install; GetServiceController returns null if the
            // service is not registered.
            using (var serviceController = GetServiceController())
            {
                if (serviceController != null)
                {
                    serviceController.Start();
                }
            }
        }

        protected override void OnBeforeUninstall(IDictionary savedState)
        {
            using (var serviceController = GetServiceController())
            {
                if (serviceController != null)
                {
                    // Only a running or starting service is stopped, and uninstall waits until it
                    // reports Stopped.
                    if ((serviceController.Status == ServiceControllerStatus.Running) ||
                        (serviceController.Status == ServiceControllerStatus.StartPending))
                    {
                        serviceController.Stop();
                        serviceController.WaitForStatus(ServiceControllerStatus.Stopped);
                    }
                }
            }

            base.OnBeforeUninstall(savedState);
        }

        private ServiceController GetServiceController()
        {
            // Matches on the service name set in InitializeComponent, so both places must use the
            // same name.
            return ServiceController.GetServices().FirstOrDefault(s => s.ServiceName == installer.ServiceName);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            processInstaller = new ServiceProcessInstaller();
            installer = new System.ServiceProcess.ServiceInstaller();

            // process informtaion:
            processInstaller.Account = ServiceAccount.LocalSystem;
            processInstaller.Password = null;
            processInstaller.Username = null;

            // service information:
            installer.Description = "Core setup required for PLRating workstation communication";
            installer.ServiceName = "PLRatingInstallerService";
            installer.DisplayName = "PLRating Installer Service";
            installer.ServicesDependedOn = new[] { "KeyIso", "HTTP" };
            installer.StartType = ServiceStartMode.Automatic;

            // Installers
            Installers.AddRange(new Installer[] { processInstaller, installer });
        }
    }
}
