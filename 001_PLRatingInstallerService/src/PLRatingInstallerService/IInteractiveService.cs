/*
 * Interface with two members: a start taking string arguments, and a stop.
 */
using System.ServiceProcess;
using Telverel.Helper;

namespace PLRatingInstallerService
{
    internal interface IInteractiveService
    {
        void InteractiveStart(string[] args);

        void InteractiveStop();
    }
}
