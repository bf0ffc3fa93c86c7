using Microsoft.Win32;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Telverel.Helper;
using Xunit;

namespace PLRating.Tests
{
    public class ServiceHelperTests
    {
        private const int Port = 44390;
        private readonly string logFile = Path.GetTempFileName();

        private StatusCode Do(int renewDaysBeforeExpiry)
        {
            return ServiceHelper.DoInitialWork(Host.HostName, Port.ToString(), Host.ServiceName, logFile, renewDaysBeforeExpiry);
        }

        private static string BoundThumbprint()
        {
            return new X509Certificate2(Host.BindingFile(Port, ".cer")).Thumbprint;
        }

        [Fact]
        public void DoInitialWork_MakesReusesAndRenewsTheCertificate_AndUndoRemovesTheSetup()
        {
            ServiceHelper.REGISTRY_PATH = Host.ConsumersPath;
            ServiceHelper.EnableLogging = true;
            File.Delete(Host.BindingFile(Port, ".cer"));

            Assert.Equal(StatusCode.Success, Do(30));
            var certificate = new X509Certificate2(Host.BindingFile(Port, ".cer"));
            Assert.Equal("CN=" + Host.HostName, certificate.Subject);
            Assert.True(File.Exists(Host.BindingFile(Port, ".pvk")));
            Assert.Equal($"https://{Host.HostName}:{Port}/", Registry.GetValue(Host.ConsumersKey, Host.ServiceName, null));
            var root = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
            root.Open(OpenFlags.ReadOnly);
            Assert.Contains(root.Certificates.Cast<X509Certificate2>(), c => c.Thumbprint == certificate.Thumbprint);

            Assert.Equal(StatusCode.Success, Do(30));
            Assert.Equal(certificate.Thumbprint, BoundThumbprint());
            Assert.Contains("Reusing certificate " + certificate.Thumbprint, File.ReadAllText(logFile));

            // Beyond the certificate's life, so it is due for renewal.
            Assert.Equal(StatusCode.Success, Do(400));
            Assert.NotEqual(certificate.Thumbprint, BoundThumbprint());

            Assert.Equal(StatusCode.Success, ServiceHelper.UndoInitialWork(Host.HostName, Port.ToString(), Host.ServiceName, logFile, 30));
            Assert.False(File.Exists(Host.BindingFile(Port, ".cer")));
            Assert.False(File.Exists(Host.BindingFile(Port, ".pvk")));
            Assert.Null(Registry.GetValue(Host.ConsumersKey, Host.ServiceName, null));
        }

        [Fact]
        public void DoInitialWork_ReturnsTheStepThatFailed_WithTheExceptionLogged()
        {
            ServiceHelper.REGISTRY_PATH = null;
            ServiceHelper.EnableLogging = true;

            Assert.Equal(StatusCode.RegistryFailed, Do(30));
            Assert.Contains("ArgumentNullException", File.ReadAllText(logFile));
            Assert.Contains("Status: RegistryFailed", File.ReadAllText(logFile));
        }
    }
}
