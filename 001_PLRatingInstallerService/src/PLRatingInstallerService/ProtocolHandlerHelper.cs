using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using log4net;
using Microsoft.Win32;

namespace PLRatingInstallerService
{
    class ProtocolHandlerHelper
    {
        ILog log;
        public ProtocolHandlerHelper(ILog log)
        {
            this.log = log;
        }
        public void SetAllowProtocolHandlerForUser(string protocolHandlerName, string userSid) {
            var userPath = GetUserProfileFolder(userSid);
            SetAllowProtocolHandlerNonIE(protocolHandlerName, userPath);
            SetAllowProtocolHandlerIE(protocolHandlerName, userSid);
        }

        public void SetAllowProtocolHandler(string protocolHandlerName)
        {
            try
            {
                var rootUserFolder = GetUserProfileRootFolder();
                log.Debug("SetAllowProtocolHandler: Found root user folder '" + rootUserFolder + "'");

                foreach (var userPath in Directory.GetDirectories(rootUserFolder))
                {
                    SetAllowProtocolHandlerNonIE(protocolHandlerName, userPath);
                }
            }
            catch (Exception ex)
            {
                log.Error(ex.Message, ex);
            }
        }

        void SetAllowProtocolHandlerNonIE(string protocolHandlerName, string userFolderPath)
        {
            if (Directory.Exists(userFolderPath))
            {
                log.Debug("Setting non-IE protocol handlers in " + userFolderPath);

                // Set for chrome
                string path = $"{userFolderPath}\\AppData\\Local\\Google\\Chrome\\User Data\\Local State";
                if (File.Exists(path))
                {
                    SetAllowProtocolHandlerChrome(path, protocolHandlerName);
                }

                path = $"{userFolderPath}\\AppData\\Local\\Google\\Chrome\\User Data\\Default\\Preferences";
                if (File.Exists(path))
                {
                    SetAllowProtocolHandlerChrome(path, protocolHandlerName);
                }

                string profilesRootPath = $"{userFolderPath}\\AppData\\Roaming\\Mozilla\\Firefox\\Profiles\\";
                if (Directory.Exists(profilesRootPath))
                {
                    // Set for Firefox
                    string[] subDirectories = Directory.GetDirectories(profilesRootPath).Where(dir => dir.Contains(".default")).ToArray();
                    foreach (string profile in subDirectories)
                    {
                        string fullPathProfile = Path.Combine(profile, "mimetypes.rdf");
                        if (File.Exists(fullPathProfile))
                        {
                            log.Debug("Processing.. " + fullPathProfile);
                            SetAllowProtocolHandlerFirefox(protocolHandlerName, fullPathProfile);
                        }
                    }
                }
            }
            else
            {
                log.Debug("Unable to set non-IE protocol handlers when the path is empty");
            }
        }

        bool SetAllowProtocolHandlerIE(string protocolHandlerName, string userSid)
        {
            try
            {
                string regKeyPath = string.Format(userSid + @"\Software\Microsoft\Internet Explorer\ProtocolExecute\" + protocolHandlerName);
                log.Debug("Setting up IE handler allowance for protocol '" + protocolHandlerName + "'. Settings will be saved to user registry key '" + regKeyPath + "'.");
                using (var reg = RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Registry64)) 
                {
                    var subKey = reg.OpenSubKey(regKeyPath, true);
                    if (subKey == null)
                    {
                        subKey = reg.CreateSubKey(regKeyPath);
                    }

                    if (subKey == null)
                        throw new ApplicationException(string.Format("Unable to create registry key '{0}\\{1}'", reg.Name, regKeyPath));

                    subKey.SetValue("WarnOnOpen", "0", RegistryValueKind.DWord);
                    subKey.Close();
                }

                return true;
            }
            catch (Exception ex)
            {
                log.Warn("Unable to set protocol handler allowance for IE.", ex);
                return false;
            }
        }

        void SetAllowProtocolHandlerChrome(string localStateFileFullPath, string protocolHandlerName)
        {
            log.Debug("Setting up chrome handler allowance for protocol '" + protocolHandlerName + "'. Settings will be saved to '" + localStateFileFullPath + "'");
            try
            {
                bool success = false;
                JObject obj = null;
                string content = null;

                using (StreamReader streamReader = new StreamReader(localStateFileFullPath, Encoding.UTF8))
                {
                    content = streamReader.ReadToEnd();
                }

                if (!(string.IsNullOrEmpty(content)))
                {
                    obj = JObject.Parse(content);
                }

                if (obj["protocol_handler"] == null)
                {
                    obj.Add("protocol_handler", JObject.Parse("{\"excluded_schemes\": {\"" + protocolHandlerName + "\": false}}"));
                    success = true;
                }
                else if (obj["protocol_handler"]["excluded_schemes"] == null)
                {
                    var protocolHandlerObj = obj["protocol_handler"] as JObject;
                    if(protocolHandlerObj != null)
                        protocolHandlerObj.Add("excluded_schemes", JObject.Parse("{\"" + protocolHandlerName + "\": false}"));
                    success = true;
                }
                else if (obj["protocol_handler"]["excluded_schemes"].SelectToken(protocolHandlerName) == null || obj["protocol_handler"]["excluded_schemes"].SelectToken(protocolHandlerName).ToString() == "True")
                {
                    var excludedSchemeObj = obj["protocol_handler"]["excluded_schemes"] as JObject;
                    if (excludedSchemeObj != null && excludedSchemeObj.SelectToken(protocolHandlerName) == null)
                    {
                        excludedSchemeObj.Add(protocolHandlerName, null);
                    }
                    excludedSchemeObj[protocolHandlerName] = false;
                    success = true;
                }

                if (success)
                {
                    File.WriteAllText(localStateFileFullPath, obj.ToString());
                }
            }
            catch (Exception ex)
            {
                log.Warn("Unable to set protocol handler allowance for Chrome.", ex);
            }
        }

        void SetAllowProtocolHandlerFirefox(string protocolHandlerName, string fullPathProfile)
        {
            try
            {
                XNamespace NC = "http://home.netscape.com/NC-rdf#";
                XNamespace RDF = "http://www.w3.org/1999/02/22-rdf-syntax-ns#";
                var readerSettings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
                XDocument doc;
                using (var reader = XmlReader.Create(fullPathProfile, readerSettings))
                {
                    doc = XDocument.Load(reader);
                }
                var rdfSeqNodes = doc.Descendants(RDF + "Seq");
                if (!rdfSeqNodes.Elements().Any(e => { return e.Attribute(RDF + "resource").Value == "urn:scheme:" + protocolHandlerName; }))
                {
                    var rdfNode = new XElement(RDF + "li");
                    rdfNode.SetAttributeValue(RDF + "resource", "urn:scheme:" + protocolHandlerName);
                    rdfSeqNodes.First().Add(rdfNode);
                }

                var rdfNodes = doc.Descendants(RDF + "RDF");
                var rdfDescNode = doc.Descendants(RDF + "Description");
                if (rdfDescNode.Any(x => x.Attribute(RDF + "about").Value == "urn:scheme:handler:" + protocolHandlerName))
                {
                    var handlerNodes = rdfDescNode.Where(x => x.Attribute(RDF + "about").Value == "urn:scheme:handler:" + protocolHandlerName);

                    handlerNodes.Attributes(NC + "useSystemDefault").FirstOrDefault().Value = "true";
                    handlerNodes.Attributes(NC + "alwaysAsk").FirstOrDefault().Value = "false";
                }
                else
                {
                    var rdfNode = new XElement(RDF + "Description");
                    rdfNode.SetAttributeValue(RDF + "about", "urn:scheme:handler:" + protocolHandlerName);
                    rdfNode.SetAttributeValue(NC + "useSystemDefault", "true");
                    rdfNode.SetAttributeValue(NC + "alwaysAsk", "false");
                    rdfNodes.First().Add(rdfNode);
                }


                if (!rdfDescNode.Any(x => x.Attribute(RDF + "about").Value == "urn:scheme:" + protocolHandlerName))
                {
                    var rdfNode = new XElement(RDF + "Description");

                    rdfNode.SetAttributeValue(RDF + "about", "urn:scheme:" + protocolHandlerName);
                    rdfNode.SetAttributeValue(NC + "value", protocolHandlerName);
                    
                    var handlerProp = new XElement(NC + "handlerProp");
                    handlerProp.SetAttributeValue(RDF + "resource", "urn:scheme:handler:" + protocolHandlerName);
                    rdfNode.Add(handlerProp);

                    rdfNodes.First().Add(rdfNode);
                }
                doc.Save(fullPathProfile);
                
                if (log.IsDebugEnabled)
                {
                    log.Debug("Successfully updated mimeTypes.rdf file " + doc.ToString());
                }
            }
            catch (Exception ex)
            {
                log.Warn("Unable to set protocol handler allowance for Firefox.", ex);
            }
        }

        string GetUserProfileFolder(string sid)
        {
            try
            {
                var regProfileListRoot = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList\" + sid;
                using (var reg = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (var subKey = reg.OpenSubKey(regProfileListRoot, false)) 
                {
                    if (subKey == null)
                        return string.Empty;

                    return (string)subKey.GetValue("ProfileImagePath");
                }                
            }
            catch (Exception ex)
            {
                log.Error(ex.Message, ex);
                return string.Empty;
            }
        }

        string GetUserProfileRootFolder()
        {
            try
            {
                var regProfileListRoot = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList";

                using (var reg = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (var subKey = reg.OpenSubKey(regProfileListRoot, false))
                {
                    if (subKey == null)
                        return string.Empty;

                    return (string)subKey.GetValue("ProfilesDirectory");
                }
            }
            catch (Exception ex)
            {
                log.Error(ex.Message, ex);
                return string.Empty;
            }
        }
    }
}
