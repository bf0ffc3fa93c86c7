using System.Configuration;
using System.Xml;

namespace PLRatingInstallerService
{
    /// <summary>
    /// Declared type of the log4net section in App.config, so that ConfigureLog finds the section's
    /// configSource: Mono fills SectionInformation.ConfigSource only for typed sections. The log4net
    /// elements themselves are read by log4net from that file.
    /// </summary>
    class Log4NetSection : ConfigurationSection
    {
        protected override bool OnDeserializeUnrecognizedElement(string elementName, XmlReader reader)
        {
            reader.Skip();
            return true;
        }
    }
}
