using System;
using System.IO;
using System.Net;
using Xunit;

namespace PLRating.Tests
{
    public class WorkstationTests
    {
        private static readonly string StartupLog = Path.Combine(Host.WorkstationLogs, "PLRatingWorkstation.log");

        private static System.Diagnostics.Process StartWorkstation(string argument)
        {
            return Host.Start("xvfb-run", "-a mono PLRatingWorkstation.exe " + argument);
        }

        [Fact]
        public void Workstation_ServesItsApiBelowTheServiceUrl()
        {
            // The service records the port and binds the certificate; under Mono only one process
            // can listen on the port, so it is stopped first.
            Host.Stop(Host.StartService(out int port));
            string instance = Guid.NewGuid().ToString();
            string instanceLog = Path.Combine(Host.WorkstationLogs, instance + ".log");
            var workstation = StartWorkstation($"plrating://{instance}/");
            try
            {
                Host.WaitForLog(instanceLog, "Web server listening at");

                Assert.Equal("true", Host.Get(port, instance + "/api/Status/IsRunning"));
                string first = Host.Get(port, instance + "/api/AFTFile/GetInstance");
                Guid.Parse(first.Trim('"'));
                Assert.NotEqual(first, Host.Get(port, instance + "/api/AFTFile/GetInstance"));

                Assert.Throws<WebException>(() => Host.Get(port, instance + "/api/AFTFile/SSOType?instanceKey=not-a-guid"));
                Assert.Contains("instanceKey is not valid", Host.Read(instanceLog));
            }
            finally
            {
                Host.Start("pkill", $"-f \"^mono PLRatingWorkstation.exe plrating://{instance}/\"").WaitForExit();
                workstation.WaitForExit(30000);
            }
        }

        [Theory]
        [InlineData("", "An argument was not supplied")]
        [InlineData("plrating://not-a-guid/", "was not in the expected format")]
        public void Workstation_EndsWithTheReasonLogged_WhenTheArgumentNamesNoInstance(string argument, string reason)
        {
            File.Delete(StartupLog);

            Assert.True(StartWorkstation(argument).WaitForExit(60000));
            Assert.Contains(reason, Host.Read(StartupLog));
        }
    }
}
