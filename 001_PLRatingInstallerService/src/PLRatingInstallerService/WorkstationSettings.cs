using System.Configuration;

namespace PLRatingInstallerService
{
    class WorkstationSettings
    {

        public string HostName { get; set; }
        public int DefaultPortNumber { get; set; }
        public int CurrentPortNumber { get; set; }
        public int LastPortNumber { get; set; }
        public string ServiceName { get; set; }
        public int StartTimeout { get; set; } = 180;
        public int RenewDaysBeforeExpiry { get; set; } = 30;


        public WorkstationSettings(KeyValueConfigurationCollection appSettings)
        {
            HostName = appSettings["HostName"].Value;
            DefaultPortNumber = int.Parse(appSettings["portNumber"].Value);
            ServiceName = appSettings["serviceName"].Value;


            if (appSettings["startTimeout"] != null)
            {
                StartTimeout = int.Parse(appSettings["startTimeout"].Value);
            }

            if (appSettings["renewDaysBeforeExpiry"] != null)
            {
                RenewDaysBeforeExpiry = int.Parse(appSettings["renewDaysBeforeExpiry"].Value);
            }
        }
    }
}
