/*
 * Holds the workstation's host name, service name and script-debugging flag in the base
 * ConfigurationSection's property bag, so they can be read from an application config file.
 * Json.NET serializes only members marked JsonProperty, because the class opts in.
 * CurrentPortNumber is also serialized but has no configuration attribute.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System.Configuration;
namespace PLRatingWorkstation
{
    [JsonObject(MemberSerialization.OptIn)]
    class WorkstationSettings : ConfigurationSection
    {
        /// <summary>
        /// Returning false lets the setters write to a section loaded from a config file, where the
        /// base class would otherwise reject the assignment as read-only.
        /// </summary>
        public override bool IsReadOnly() { return false; }
        [ConfigurationProperty("hostName", IsRequired = true)]
        [JsonProperty]
        public string HostName
        {
            get
            {
                return (string)this["hostName"];
            }
            set
            {
                this["hostName"] = value;
            }
        }
        /// <summary>
        /// This has no ConfigurationProperty, so it is never read from or written to the config
        /// file and exists only in memory and in JSON.
        /// </summary>
        [JsonProperty]
        public int CurrentPortNumber { get; set; }
        [ConfigurationProperty("serviceName", IsRequired = true)]
        [JsonProperty]
        public string ServiceName
        {
            get
            {
                return (string)this["serviceName"];
            }
            set
            {
                this["serviceName"] = value;
            }
        }
        /// <summary>
        /// When the attribute is absent, DefaultValue supplies false, so the cast to bool below
        /// gets a value instead of null.
        /// </summary>
        [ConfigurationProperty("enableScriptDebugging", IsRequired = false, DefaultValue = false)]
        [JsonProperty]
        public bool EnableScriptDebugging
        {
            get
            {
                return (bool)this["enableScriptDebugging"];
            }
            set
            {
                this["enableScriptDebugging"] = value;
            }
        }
    }
}
