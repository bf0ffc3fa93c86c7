using System;
using System.Runtime.Caching;
using System.Runtime.InteropServices;
using System.Web.Http;
using log4net;

namespace PLRatingWorkstation
{
    public class AFTFileController : ApiController
    {
        private static ObjectCache cache = MemoryCache.Default;
        private static object instanceLock = new object();
        private ILog log;

        public AFTFileController(ILog log)
        {
            this.log = log;
        }

        [HttpGet]
        public string GetInstance()
        {
            return Guid.NewGuid().ToString();
        }

        [HttpGet]
        public int SSOInit(string instanceKey, string initString)
        {
            try
            {
                TNowCliLib.IEFS efsInstance = GetEfsInstance(instanceKey);
                if (initString == null)
                {
                    initString = string.Empty;
                }
                return efsInstance.SSOInit(initString);
            }
            catch (Exception ex)
            {
                log.Error(ex.Message, ex);
                throw;
            }            
        }

        [HttpGet]
        public string SSOType(string instanceKey)
        {
            try
            {                
                TNowCliLib.IEFS efsInstance = GetEfsInstance(instanceKey);
                return efsInstance.SSOType();
            }
            catch (Exception ex)
            {
                log.Error(ex.Message, ex);
                throw;
            }
        }

        [HttpPost]
        public int SSOLogin([FromUri]string instanceKey, [FromBody]SSOLoginCredentials credentials)
        {
            try
            {                
                TNowCliLib.IEFS efsInstance = GetEfsInstance(instanceKey);
                return efsInstance.SSOLogin(credentials.username, credentials.pwd);
            }
            catch (Exception ex)
            {
                log.Error(ex.Message, ex);
                throw;
            }
        }

        [HttpGet]
        public int Resume(string instanceKey)
        {
            try
            {                
                TNowCliLib.IEFS efsInstance = GetEfsInstance(instanceKey);
                return efsInstance.Resume(string.Empty);
            }
            catch (Exception ex)
            {
                log.Error(ex.Message, ex);
                throw;
            }
        }

        [HttpGet]
        public bool CredentialsExists(string instanceKey, int sessionHandle, string siteKeys)
        {
            try
            {
                bool credentialsExists = false;
                TNowCliLib.IEFS efsInstance = GetEfsInstance(instanceKey);

                string[] sites = siteKeys.Split(',');
                foreach (var siteKey in sites)
                {
                    string userName = string.Empty;
                    string password = string.Empty;
                    string pin = string.Empty;

                    int siteHandle = efsInstance.SSOGetSiteHandle(sessionHandle, siteKey);
                    if (siteHandle != 0)
                    {
                        userName = efsInstance.SSOGetUserName(sessionHandle, siteHandle);
                        password = efsInstance.SSOGetPassword(sessionHandle, siteHandle);
                        pin = efsInstance.SSOGetPIN(sessionHandle, siteHandle);
                    }

                    if (string.IsNullOrEmpty(userName?.Trim() ?? string.Empty) &&
                        string.IsNullOrEmpty(password?.Trim() ?? string.Empty) &&
                        string.IsNullOrEmpty(pin?.Trim() ?? string.Empty))
                    {
                        continue;
                    }
                    
                    credentialsExists = true;
                    break;
                }

                return credentialsExists;
            }
            catch (Exception ex)
            {
                log.Error(ex.Message, ex);
                throw;
            }
        }

        [HttpGet]
        public int SSOGetSiteHandle(string instanceKey, int sessionHandle, string siteKey)
        {
            try
            {
                TNowCliLib.IEFS efsInstance = GetEfsInstance(instanceKey);
                return efsInstance.SSOGetSiteHandle(sessionHandle, siteKey);
            }
            catch (Exception ex)
            {
                log.Error(ex.Message, ex);
                throw;
            }
        }

        [HttpGet]
        public string SSOGetUserName(string instanceKey, int sessionHandle, int siteHandle)
        {
            try
            {
                TNowCliLib.IEFS efsInstance = GetEfsInstance(instanceKey);
                return efsInstance.SSOGetUserName(sessionHandle, siteHandle);
            }
            catch (Exception ex)
            {
                log.Error(ex.Message, ex);
                throw;
            }
        }

        [HttpGet]
        public string SSOGetPassword(string instanceKey, int sessionHandle, int siteHandle)
        {
            try
            {
                TNowCliLib.IEFS efsInstance = GetEfsInstance(instanceKey);
                return efsInstance.SSOGetPassword(sessionHandle, siteHandle);
            }
            catch(Exception ex)
            {
                log.Error(ex.Message, ex);
                throw;
            }
        }

        [HttpGet]
        public string SSOGetPIN(string instanceKey, int sessionHandle, int siteHandle)
        {
            try
            {
                TNowCliLib.IEFS efsInstance = GetEfsInstance(instanceKey);
                return efsInstance.SSOGetPIN(sessionHandle, siteHandle);
            }
            catch (Exception ex)
            {
                log.Error(ex.Message, ex);
                throw;
            }
        }

        [HttpGet]
        public string SSOGetComment(string instanceKey, int sessionHandle, int siteHandle)
        {
            try
            {
                TNowCliLib.IEFS efsInstance = GetEfsInstance(instanceKey);
                return efsInstance.SSOGetComment(sessionHandle, siteHandle);
            }
            catch (Exception ex)
            {
                log.Error(ex.Message, ex);
                throw;
            }
        }

        [HttpPost]
        public int SSOWriteSiteInfo([FromUri]string instanceKey, [FromBody]SiteInfo siteInfo)
        {
            try
            {
                TNowCliLib.IEFS efsInstance = GetEfsInstance(instanceKey);
                return efsInstance.SSOWriteSiteInfo(
                                            siteInfo.SiteKey,
                                            siteInfo.UserName,
                                            siteInfo.Password1,
                                            siteInfo.Password2,
                                            siteInfo.Pin,
                                            siteInfo.Comment);
            }
            catch (Exception ex)
            {
                log.Error(ex.Message, ex);
                throw;
            }
        }

        [HttpGet]
        public int LastErrorCode(string instanceKey)
        {
            try
            {
                TNowCliLib.IEFS efsInstance = GetEfsInstance(instanceKey);
                return efsInstance.LastErrorCode();
            }
            catch (Exception ex)
            {
                log.Error(ex.Message, ex);
                throw;
            }
        }

        [HttpGet]
        public int SSOCloseSession(string instanceKey, int sessionHandle)
        {
            try
            {                
                TNowCliLib.IEFS efsInstance = GetEfsInstance(instanceKey);
                return efsInstance.SSOCloseSession(sessionHandle);
            }
            catch (Exception ex)
            {
                log.Error(ex.Message, ex);
                throw;
            }
        }

        [HttpGet]
        public void SSOLogOut(string instanceKey, int sessionHandle)
        {
            try
            {
                TNowCliLib.IEFS efsInstance = GetEfsInstance(instanceKey);
                efsInstance.SSOLogOut(sessionHandle);
            }
            catch(Exception ex)
            {
                log.Error(ex.Message, ex);
                throw;
            }
        }

        [HttpGet]
        public void SSOClose(string instanceKey)
        {
            try
            {
                TNowCliLib.IEFS efsInstance = GetEfsInstance(instanceKey);
                efsInstance.SSOClose();
            }
            catch(Exception ex)
            {
                log.Error(ex.Message, ex);
                throw;
            }
        }

        private TNowCliLib.IEFS GetEfsInstance(string instanceKey)
        {
            TNowCliLib.IEFS efsInstance;
            Guid instanceKeyGuid;
            if (!Guid.TryParse(instanceKey, out instanceKeyGuid))
            {
                throw new ArgumentException("instanceKey is not valid");
            }
            
            efsInstance = (TNowCliLib.IEFS)cache[instanceKey];

            if (efsInstance == null)
            {
                lock (instanceLock)
                {
                    efsInstance = (TNowCliLib.IEFS)cache[instanceKey];
                    if (efsInstance == null)
                    {
                        CacheItemPolicy cachePolicy = new CacheItemPolicy() { SlidingExpiration = new TimeSpan(0, 5, 0) };
                        efsInstance = (TNowCliLib.IEFS)Activator.CreateInstance(Marshal.GetTypeFromCLSID(new Guid("BBE32004-53DD-11DB-8AC3-00187168F89C")));
                        efsInstance.Resume(string.Empty);
                        cache.Add(instanceKey, efsInstance, cachePolicy);
                    }
                }
            }

            return efsInstance;
        }

        public class SSOLoginCredentials
        {
            public string username { get; set; }
            public string pwd { get; set; }
        }

        public class SiteInfo
        {
            public string SiteKey { get; set; }
            public string UserName { get; set; }
            public string Password1 { get; set; }
            public string Password2 { get; set; }
            public string Pin { get; set; }
            public string Comment { get; set; }
        }
    }
}
