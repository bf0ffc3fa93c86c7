/*
 * Web API controller with two GET checks, each backed by a COM object that is created from the
 * "RatingUtils.Utils" ProgID on every call. Any exception, including failure to create that
 * object, is logged as a warning through the injected log4net logger and yields false. Both
 * methods return the negation of the COM object's check.
 */
using Cassia;
using Microsoft.Win32;
using RatingUtilsLib;
using System;
using System.Web.Http;

namespace PLRatingWorkstation
{
    public class RatingUtilsController : ApiController
    {
        private log4net.ILog log;

        public RatingUtilsController(log4net.ILog log)
        {
            this.log = log;
        }

        [HttpGet]
        public bool CheckRealtime()
        {
            bool result = false;
            try
            {
                Utils helper = (Utils)Activator.CreateInstance(Type.GetTypeFromProgID("RatingUtils.Utils"));
                // True only when the COM check reports false.
                result = !helper.CheckRealtime();
            }
            catch (Exception ex)
            {
                log.Warn(ex.Message, ex);
                result = false;
            }

            return result;
        }

        [HttpGet]
        public bool TestWorkstationInstaller(string serverVersion)
        {
            bool result = false;
            try
            {
                Utils helper = (Utils)Activator.CreateInstance(Type.GetTypeFromProgID("RatingUtils.Utils"));

                string localVersion = helper.GetFileVersion("integration");

                // Server "2.1" against local "2.3" goes on to the integration check, while server
                // "2.4" leaves false. A malformed version string throws and is caught below.
                if (new Version(serverVersion) <= new Version(localVersion))
                {
                    result = !helper.CheckIntegration();
                }
            }
            catch (Exception ex)
            {
                log.Warn(ex.Message, ex);
                result = false;
            }

            return result;
        }
    }
}
