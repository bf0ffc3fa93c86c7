using Microsoft.Win32;
using PLRatingInstallerService;
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace PLRating.Tests
{
    public class InstallerServiceTests
    {
        private const string EmptyFirefoxProfile =
            "<?xml version=\"1.0\"?>\n<RDF:RDF xmlns:NC=\"http://home.netscape.com/NC-rdf#\" xmlns:RDF=\"http://www.w3.org/1999/02/22-rdf-syntax-ns#\">\n" +
            "  <RDF:Seq RDF:about=\"urn:schemes:root\" />\n</RDF:RDF>";

        [Fact]
        public void Service_ServesHttpsAndAllowsTheHandlerForEachProfile_ThenStops()
        {
            string user = Path.Combine(Host.NewProfiles(), "someone");
            string localState = Host.Write(Host.ChromeFile(user, "Local State"), "{\"browser\": {}}");
            string preferences = Host.Write(Host.ChromeFile(user, "Default", "Preferences"), "{}");
            string firefox = Host.Write(Host.FirefoxFile(user), EmptyFirefoxProfile);

            var service = Host.StartService(out int port);
            try
            {
                Assert.Contains($"Web server listening at https://{Host.HostName}:{port}/{Host.ServiceName}", Host.Read(Host.ServiceLog));
                Assert.Contains("== START: [DoInitialWork]", Host.Read(Host.ServiceLog));
                Assert.Equal("true", Host.Get(port, "api/Status/IsRunning"));
                // No RatingUtils component here: the controller, which the container builds with
                // its log, answers through its own catch.
                Assert.Equal("false", Host.Get(port, "api/RatingUtils/CheckRealtime"));

                Assert.False((bool)Host.ChromeScheme(localState));
                Assert.False((bool)Host.ChromeScheme(preferences));
                var handler = Host.FirefoxEntries(firefox).Single(d => (string)d.Attribute(Host.RDF + "about") == "urn:scheme:handler:plrating");
                Assert.Equal("true", (string)handler.Attribute(Host.NC + "useSystemDefault"));
            }
            finally
            {
                Host.Stop(service);
            }

            Assert.Contains("Stopping service", Host.Read(Host.ServiceLog));
            Assert.Throws<SocketException>(() => new TcpClient(Host.HostName, port));
        }

        [Fact]
        public void Service_MovesToTheNextFreePort_WhenTheRecordedOneIsTaken_AndUndoesItsSetup()
        {
            Host.SetUp(Host.DefaultPort);
            var other = new TcpListener(IPAddress.Loopback, Host.DefaultPort);
            other.Start();
            try
            {
                Host.Stop(Host.StartService(out int port));
                // Under Mono a port that recent connections still wait on counts as taken too.
                Assert.InRange(port, Host.DefaultPort + 1, Host.DefaultPort + 9);
                Assert.True(File.Exists(Host.BindingFile(port, ".cer")));
            }
            finally
            {
                other.Stop();
            }

            Assert.False(File.Exists(Host.BindingFile(Host.DefaultPort, ".cer")));
            Assert.Contains("== START: [UndoInitialWork]", Host.Read(Host.ServiceLog));
        }

        [Fact]
        public void UninstallAndRollback_UndoTheSetupForTheRecordedPort()
        {
            var installer = new ServiceInstaller();
            foreach (Action<IDictionary> undo in new Action<IDictionary>[] { installer.Uninstall, installer.Rollback })
            {
                Host.SetUp(Host.DefaultPort + 2);

                undo(new Hashtable());

                Assert.False(File.Exists(Host.BindingFile(Host.DefaultPort + 2, ".pvk")));
                Assert.Null(Registry.GetValue(Host.ConsumersKey, Host.ServiceName, null));
            }
        }
    }
}
