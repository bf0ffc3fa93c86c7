using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Runtime.Caching;
using System.Web.Http;
using Newtonsoft.Json;
using RatingUtilsLib;
using log4net;

namespace PLRatingWorkstation
{    
    public class RatingUtilsController : ApiController
    {
        private ILog log;
        
        public RatingUtilsController(ILog log)
        {
            this.log = log;
        }

        [HttpGet]
        public bool TestInternetSettings()
        {
            bool result = false;
            log.Debug("Testing intenret settings");
            try
            {
                var utils = (Utils)Activator.CreateInstance(Type.GetTypeFromProgID("RatingUtils.Utils"));
                result = (!utils.CheckTrustedSites() && !utils.CheckInternetSettings());
                log.Debug("Testing intenret settings - result: " + result);
            }
            catch (Exception ex)
            {
                log.Error(ex.Message, ex);
                result = false;
            }
            return result;
        }

        [HttpPut]
        public void PutValueIntoRegistry(RegistryItem registryItem)
        {
            if (log.IsDebugEnabled)
            {
                log.Debug("Putting value into registry: " + JsonConvert.SerializeObject(registryItem));                
            }
            try
            {                                
                var utils = (Utils)Activator.CreateInstance(Type.GetTypeFromProgID("RatingUtils.Utils"));
                utils.PutValueIntoRegistry(registryItem.Hive, registryItem.Key, registryItem.Value, registryItem.Data);
            }
            catch (Exception ex)
            {                
                log.Error(ex.Message, ex);
            }            
        }

        [HttpPut]
        public void PutValuesIntoRegistry(IEnumerable<RegistryItem> registryItems)
        {
            if (log.IsDebugEnabled)
            {
                log.Debug("Putting values into registry: " + JsonConvert.SerializeObject(registryItems));
            }
            try
            {                
                var utils = (Utils)Activator.CreateInstance(Type.GetTypeFromProgID("RatingUtils.Utils"));
                foreach (var registryItem in registryItems)
                {
                    try
                    {
                        utils.PutValueIntoRegistry(registryItem.Hive, registryItem.Key, registryItem.Value, registryItem.Data);
                    }
                    catch(Exception ex)
                    {
                        string message = ex.Message + "\r\n" + JsonConvert.SerializeObject(registryItem);
                        log.Error(message, ex);
                    }
                }
            }
            catch (Exception ex)
            {                
                log.Error(ex.Message, ex);
            }
        }

        [HttpPost]
        public string GetValueFromRegistry2(RegistryItem registryItem)
        {
            if (log.IsDebugEnabled)
            {
                log.Debug("Getting value from registry: " + JsonConvert.SerializeObject(registryItem));
            }
            string result = string.Empty;
            try
            {
                var utils = (Utils)Activator.CreateInstance(Type.GetTypeFromProgID("RatingUtils.Utils"));
                utils.GetValueFromRegistry2(registryItem.Hive, registryItem.Key, registryItem.Value);
                result = utils.RegistryValue;
                log.Debug("Getting value from registry - result: " + result);
            }
            catch (Exception ex)
            {                
                log.Error(ex.Message, ex);
            }
            return result;
        }

        [HttpDelete]
        public void DoDeleteFile(File file)
        {            
            log.Debug("Deleting file: " + file.FileName);
            try
            {
                var utils = (Utils)Activator.CreateInstance(Type.GetTypeFromProgID("RatingUtils.Utils"));
                utils.DoDeleteFile(file.FileName);
            }
            catch (Exception ex)
            {              
                log.Error(ex.Message, ex);
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError) { Content = new StringContent(ex.Message)});
            }
        }

        [HttpPost]
        public void ExportTextToFile(File file)
        {            
            log.Debug("Exporting text to file: " + file.FileName);
            try
            {
                var utils = (Utils)Activator.CreateInstance(Type.GetTypeFromProgID("RatingUtils.Utils"));
                utils.ExportTextToFile(file.FileName, file.FileContent);
            }
            catch (Exception ex)
            {                
                log.Error(ex.Message, ex);
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError) { Content = new StringContent(ex.Message) });
            }
        }

        [HttpGet]
        public string FileExists(string filePath)   
        {            
            var result = string.Empty;

            log.Debug("Testing existence of file: " + filePath);
            try
            {
                var utils = (Utils)Activator.CreateInstance(Type.GetTypeFromProgID("RatingUtils.Utils"));
                utils.FileExists = filePath;
                result = utils.FileExists;
            }
            catch (Exception ex)
            {                
                log.Error(ex.Message, ex);                
            }
            return result;
        }

        [HttpGet]
        public string LoadFile(string filePath)
        {            
            log.Debug("Loading file: " + filePath);
            try
            {
                var utils = (Utils)Activator.CreateInstance(Type.GetTypeFromProgID("RatingUtils.Utils"));
                utils.LoadFile = filePath;
                return utils.LoadFile;
            }
            catch (Exception ex)
            {                
                log.Error(ex.Message, ex);
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError) { Content = new StringContent(ex.Message) });
            }
        }

        [HttpPost]
        public void RunExe(File file)
        {           
            if (log.IsDebugEnabled)
            {
                log.Debug("Running exe: " + JsonConvert.SerializeObject(file));                
            }                
            try
            {                
                var utils = (Utils)Activator.CreateInstance(Type.GetTypeFromProgID("RatingUtils.Utils"));
                utils.RunExe(file.FileName, file.Parms);
            }
            catch (Exception ex)
            {                
                log.Error(ex.Message, ex);
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError) { Content = new StringContent(ex.Message) });
            }
        }

        [HttpGet]
        public string GetFileVersion(string fileOrProduct)
        {
            string result = string.Empty;
            try
            {
                var utils = (Utils)Activator.CreateInstance(Type.GetTypeFromProgID("RatingUtils.Utils"));
                result = utils.GetFileVersion(fileOrProduct);
            }
            catch(Exception ex)
            {
                log.Warn(ex.Message, ex);
                // Ignore the exception. All callers of this method are expecting a string,
                // and just looking for one or more of the first few characters of the string to
                // know what version it is.
                // It will come back "" if this method fails ...
            }            
            return result;
        }

        public class RegistryItem
        {
            public string Hive { get; set; }
            public string Key { get; set; }
            public string Value { get; set; }
            public string Data { get; set; }
        }

        public class File
        {
            public string FileName { get; set; }
            public string FileContent { get; set; }
            public string Parms { get; set; }
        }
    }    
}
