using System;
using System.Configuration;
using System.IO;
using System.Reflection;
using System.Web.Http;
using System.Windows.Forms;
using log4net;
using log4net.Config;
using log4net.Util;
using Microsoft.Owin.Hosting;
using StructureMap;
using StructureMap.Graph;
using Newtonsoft.Json;

namespace PLRatingWorkstation
{
    static class Program
    {
        private const string registryKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Telverel\PLRating";
        private const string registryPortValueName = @"WorkstationPort";

        private const string handlerIdentifier = @"plrating:";

        private static ILog log { get; set; }
        private static WorkstationSettings workstationSettings;
        private static IDisposable webApp;
        private static IContainer container;
        private static string commIdentifier;


        private static void Main(string[] args)
        {
            try
            {
                ConfigureIoC();
                ConfigureStartupLog();
                commIdentifier = GetAndValidateExpectedArgument(args);
                ConfigureInstanceLog();

                // Change the current working directory, so we don't lock our EXE's directory.
                // This is just a safety measure, in case we want to delete these files in the future.
                Environment.CurrentDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Telverel\PL Rating");
                log.Debug("Current working directory is " + Environment.CurrentDirectory);

                workstationSettings = ReadConfiguration();

                StartWebServer();

                Application.Run();

            }
            catch(Exception ex)
            {
                log.Error(ex.Message, ex);
            }
            finally
            {
                if (webApp != null)
                {
                    webApp.Dispose();
                }                
            }
        }

        private static void ConfigureIoC()
        {
            var registry = new Registry();

            registry.Scan(scan =>
            {
                scan.TheCallingAssembly();
                scan.AddAllTypesOf<ApiController>();
            });

            registry.For<ILog>().Use(ctx => LogManager.GetLogger(ctx.ParentType ?? typeof(Program))).AlwaysUnique();

            container = new Container(registry);
            Startup.Container = container;
        }

        private static void ConfigureStartupLog()
        {
            XmlConfigurator.Configure(new FileInfo(GetLog4NetConfigPath("log4net.startup.config")));

            log = container.GetInstance<ILog>();
        }

        private static void ConfigureInstanceLog()
        {
            log.Debug("Reconfiguring log for instance " + commIdentifier);

            var configPath = GetLog4NetConfigPath("log4net.instance.config");

            GlobalContext.Properties["LogInstanceID"] = commIdentifier;

            XmlConfigurator.Configure(new FileInfo(configPath));

            log = container.GetInstance<ILog>();
        }

        private static string GetLog4NetConfigPath(string appSettingKey)
        {
            string assemblyFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string configPath = ConfigurationManager.AppSettings[appSettingKey];
            return Path.Combine(assemblyFolder, configPath);
        }

        private static WorkstationSettings ReadConfiguration()
        {
            try
            {
                log.Debug("Reading configuration");

                var config = (WorkstationSettings)ConfigurationManager.GetSection("workstationSettings");

                if (string.IsNullOrWhiteSpace(config.HostName))
                {
                    throw new ConfigurationErrorsException("HostName configuration setting is invalid.");
                }

                if (string.IsNullOrWhiteSpace(config.ServiceName))
                {
                    throw new ConfigurationErrorsException("ServiceName configuration setting is invalid.");
                }

                int? currentPortNumber = (int?)Microsoft.Win32.Registry.GetValue(registryKey, registryPortValueName, default(int));
                if (currentPortNumber.HasValue)
                {
                    config.CurrentPortNumber = currentPortNumber.Value;
                }
                else
                {
                    throw new InvalidOperationException("Unable to set current port.");
                }

                log.Debug("Current configuration:\r\n" + JsonConvert.SerializeObject(config));

                return config;
            }
            catch (Exception ex)
            {
                log.Error(ex.Message, ex);
                throw; // It is important to re-throw here, because we're not going to be able to do anything else if we get here.
            }
        }

        private static string GetAndValidateExpectedArgument(string[] args)
        {
            string commOperatingInstanceIdentifier = String.Empty;

            if (log.IsDebugEnabled)
            {
                log.Debug("Validating arguments:\r\n" + JsonConvert.SerializeObject(args));
            }

            if (args == null || args.Length < 1)
            {
                // No arguments found.
                throw new ApplicationException("An argument was not supplied to PLRatingWorkstation.");
            }

            // We are expecting something like "plrating://19c4e86f-6164-4af9-b86c-bef8f7901b21/"

            // Remove the "plrating:" URI handler registration alisas
            commOperatingInstanceIdentifier = args[0].Substring(handlerIdentifier.Length).Trim(char.Parse("/"));

            if (String.IsNullOrWhiteSpace(commOperatingInstanceIdentifier))
            {
                throw new ApplicationException("The argument supplied to PLRatingWorkstation was not extracted as expected.");
            }

            Guid commOperatingInstanceIdentifierGuid;
            if (!Guid.TryParse(commOperatingInstanceIdentifier, out commOperatingInstanceIdentifierGuid))
            {
                throw new ApplicationException("The argument supplied to PLRatingWorkstation was not in the expected format.");
            }

            log.Debug("InstanceID: " + commOperatingInstanceIdentifier);
            return commOperatingInstanceIdentifier;
        }

        private static void StartWebServer()
        {
            log.Debug("Starting web server");

            string baseAddress = string.Format("https://{0}:{1}/{2}/{3}", workstationSettings.HostName, workstationSettings.CurrentPortNumber, workstationSettings.ServiceName, commIdentifier);

            webApp = WebApp.Start<Startup>(baseAddress);

            log.Info("Web server listening at " + baseAddress);
        }
    }
}
