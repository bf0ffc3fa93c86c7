using log4net;
using System.Net.NetworkInformation;
using System.Collections.Generic;
using System.Linq;

namespace PLRatingInstallerService
{
    class PortHelper
    {
        List<int> usedPorts;

        ILog log;

        public PortHelper(ILog log)
        {
            this.log = log;
            this.log.Debug("Getting active TCP listeners");
            var activeListeners = IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners();
            usedPorts = activeListeners.Select(p => p.Port).ToList();

            this.log.Debug("Ports found: " + string.Join(", ", usedPorts));
        }

        public int FindAvailablePort(int startingPort, int numberOfPorts)
        {
            log.Debug("Finding available port");
            for (int i = startingPort; i < (startingPort + numberOfPorts); i++)
            {
                if (IsPortAvailable(i))
                {
                    return i;
                }
            }

            return 0;
        }

        public bool IsPortAvailable(int port)
        {
            bool isAvailable = !usedPorts.Contains(port);
            log.Debug($"Checking port {port}; Is available = {isAvailable}");
            return isAvailable;
        }
    }
}
