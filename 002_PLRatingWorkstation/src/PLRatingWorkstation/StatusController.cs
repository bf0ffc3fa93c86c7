using System.Web.Http;

namespace PLRatingWorkstation
{
    public class StatusController : ApiController
    {
        [HttpGet]
        public bool IsRunning()
        {
            return true;
        }
    }
}
