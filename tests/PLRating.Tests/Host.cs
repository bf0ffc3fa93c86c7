using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
using Telverel.Helper;
using Xunit;

// The tests share this machine's registry, ports and binding files.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PLRating.Tests
{
    /// <summary>
    /// Starts the programs in the tests' output folder the way README.md does, and reads what they
    /// leave behind.
    /// </summary>
    static class Host
    {
        public static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;
        public const string ConsumersPath = @"SOFTWARE\Telverel\PLRating\ServiceRootUrlConsumers";
        public const string ConsumersKey = @"HKEY_LOCAL_MACHINE\" + ConsumersPath;
        public static readonly string ServiceLog = Path.Combine(Folder, "Logs", "PLRatingInstallerService.log");
        public static readonly string WorkstationLogs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Telverel", "PL Rating", "Logs");

        private static readonly KeyValueConfigurationCollection settings =
            ConfigurationManager.OpenExeConfiguration(Path.Combine(Folder, "PLRatingInstallerService.exe")).AppSettings.Settings;
        public static readonly string HostName = settings["HostName"].Value;
        public static readonly string ServiceName = settings["serviceName"].Value;
        public static readonly int DefaultPort = int.Parse(settings["portNumber"].Value);

        static Host()
        {
            // Mono's client does not read LocalMachine Root: it takes the certificate as curl -k does.
            ServicePointManager.ServerCertificateValidationCallback = delegate { return true; };
        }

        /// <summary>
        /// The port recorded where Mono keeps HKEY_LOCAL_MACHINE: this process would go on seeing the
        /// values it first read of a key that it has read through Registry.GetValue.
        /// </summary>
        public static int RecordedPort
        {
            get
            {
                try
                {
                    return int.Parse(XDocument.Load("/etc/mono/registry/LocalMachine/software/telverel/plrating/values.xml").Root
                        .Elements("value").Single(value => (string)value.Attribute("name") == "WorkstationPort").Value);
                }
                catch (Exception)
                {
                    return 0;
                }
            }
        }

        public static string BindingFile(int port, string extension)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".mono", "httplistener", port + extension);
        }

        /// <summary>The setup a start of the service makes for the port, recorded as its port.</summary>
        public static void SetUp(int port)
        {
            ServiceHelper.REGISTRY_PATH = ConsumersPath;
            Assert.Equal(StatusCode.Success, ServiceHelper.DoInitialWork(HostName, port.ToString(), ServiceName, Path.GetTempFileName(), 30));
            SetValue(@"SOFTWARE\Telverel\PLRating", "WorkstationPort", port);
        }

        /// <summary>Sets a value for other processes to read at once: Mono writes it to disk now.</summary>
        private static void SetValue(string subKey, string name, object value)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(subKey))
            {
                key.SetValue(name, value);
                key.Flush();
            }
        }

        public static Process Start(string fileName, string arguments)
        {
            var startInfo = new ProcessStartInfo(fileName, arguments) { UseShellExecute = false, WorkingDirectory = Folder };
            startInfo.EnvironmentVariables["MONO_IOMAP"] = "all";
            return Process.Start(startInfo);
        }

        /// <summary>
        /// Starts the service and waits until it has allowed the handler and its port is in the
        /// registry, which Mono writes to disk a few seconds after a change.
        /// </summary>
        public static Process StartService(out int port)
        {
            string lockFile = Path.Combine(Folder, "service.lock");
            // mono-service leaves its lock behind when a signal comes before it listens for signals.
            File.Delete(lockFile);
            File.Delete(ServiceLog);
            var service = Start("mono-service", $"--no-daemon -l:{lockFile} PLRatingInstallerService.exe");
            try
            {
                WaitForLog(ServiceLog, "Found root user folder");
                port = int.Parse(Regex.Match(Read(ServiceLog), $"listening at https://{HostName}:(\\d+)/").Groups[1].Value);
                for (var deadline = DateTime.UtcNow.AddSeconds(30); RecordedPort != port; Thread.Sleep(250))
                {
                    Assert.True(DateTime.UtcNow < deadline, "port not recorded");
                }

                return service;
            }
            catch
            {
                service.Kill();
                throw;
            }
        }

        public static void Stop(Process process)
        {
            Start("kill", "-TERM " + process.Id).WaitForExit();
            Assert.True(process.WaitForExit(30000), "still running");
        }

        public static string Get(int port, string path)
        {
            using (var client = new WebClient())
            {
                return client.DownloadString($"https://{HostName}:{port}/{ServiceName}/{path}");
            }
        }

        public static string Read(string path)
        {
            if (!File.Exists(path))
            {
                return string.Empty;
            }

            using (var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                return reader.ReadToEnd();
            }
        }

        public static void WaitForLog(string path, string text)
        {
            for (var deadline = DateTime.UtcNow.AddSeconds(90); !Read(path).Contains(text); Thread.Sleep(250))
            {
                Assert.True(DateTime.UtcNow < deadline, $"'{text}' not logged in {path}:\n{Read(path)}");
            }
        }

        /// <summary>A new folder of user profiles, named where Windows names it.</summary>
        public static string NewProfiles()
        {
            string profiles = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(profiles);
            SetValue(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList", "ProfilesDirectory", profiles);
            return profiles;
        }

        public static string ChromeFile(string user, params string[] path)
        {
            return Path.Combine(new[] { user, "AppData", "Local", "Google", "Chrome", "User Data" }.Concat(path).ToArray());
        }

        public static string FirefoxFile(string user)
        {
            return Path.Combine(user, "AppData", "Roaming", "Mozilla", "Firefox", "Profiles", "x1y2.default", "mimetypes.rdf");
        }

        public static readonly XNamespace RDF = "http://www.w3.org/1999/02/22-rdf-syntax-ns#";
        public static readonly XNamespace NC = "http://home.netscape.com/NC-rdf#";

        public static JToken ChromeScheme(string file)
        {
            return JObject.Parse(File.ReadAllText(file))["protocol_handler"]["excluded_schemes"]["plrating"];
        }

        /// <summary>The descriptions of the plrating scheme and of its handler in a Firefox profile.</summary>
        public static XElement[] FirefoxEntries(string file)
        {
            return XDocument.Load(file).Descendants(RDF + "Description")
                .Where(d => ((string)d.Attribute(RDF + "about")).EndsWith(":plrating")).ToArray();
        }

        public static string Write(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }
    }
}
