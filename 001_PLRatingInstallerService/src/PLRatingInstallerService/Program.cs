using System;
using System.ServiceProcess;
using System.Threading.Tasks;

namespace PLRatingInstallerService
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main(string[] args)
        {
            var service = new PLRatingInstallerService();

            if (Environment.UserInteractive)
            {
                Task.Factory.StartNew(() => { service.InteractiveStart(args); }).Wait();

                Console.WriteLine("Press any key to end...");
                Console.ReadKey(false);
                service.InteractiveStop();

                Console.WriteLine("Complete.");
                Environment.Exit(0);
            }
            else
            {
                ServiceBase.Run(service);
            }
        }
    }
}
