using log4net;
using PLRatingInstallerService;
using System.IO;
using System.Linq;
using Xunit;

namespace PLRating.Tests
{
    public class ProtocolHandlerHelperTests
    {
        private static void AllowForEachProfile()
        {
            new ProtocolHandlerHelper(LogManager.GetLogger(typeof(ProtocolHandlerHelperTests))).SetAllowProtocolHandler("plrating");
        }

        [Fact]
        public void Chrome_SchemeIsAllowed_WhenExcludedSchemesIsMissingOrExcludesIt()
        {
            string profiles = Host.NewProfiles();
            string withoutExcludedSchemes = Host.Write(Host.ChromeFile(Path.Combine(profiles, "a"), "Local State"), "{\"protocol_handler\": {}}");
            string excluded = Host.Write(Host.ChromeFile(Path.Combine(profiles, "b"), "Local State"),
                "{\"protocol_handler\": {\"excluded_schemes\": {\"plrating\": true, \"mailto\": true}}}");

            AllowForEachProfile();

            Assert.False((bool)Host.ChromeScheme(withoutExcludedSchemes));
            Assert.False((bool)Host.ChromeScheme(excluded));
            Assert.Equal("{\"plrating\":false,\"mailto\":true}", Host.ChromeScheme(excluded).Parent.Parent.ToString(Newtonsoft.Json.Formatting.None));
        }

        [Fact]
        public void Firefox_ExistingHandlerEntryIsSetToTheSystemDefault_WithoutDuplicates()
        {
            string firefox = Host.Write(Host.FirefoxFile(Path.Combine(Host.NewProfiles(), "a")),
                "<?xml version=\"1.0\"?>\n<RDF:RDF xmlns:NC=\"http://home.netscape.com/NC-rdf#\" xmlns:RDF=\"http://www.w3.org/1999/02/22-rdf-syntax-ns#\">\n" +
                "  <RDF:Seq RDF:about=\"urn:schemes:root\"><RDF:li RDF:resource=\"urn:scheme:plrating\" /></RDF:Seq>\n" +
                "  <RDF:Description RDF:about=\"urn:scheme:plrating\" NC:value=\"plrating\"><NC:handlerProp RDF:resource=\"urn:scheme:handler:plrating\" /></RDF:Description>\n" +
                "  <RDF:Description RDF:about=\"urn:scheme:handler:plrating\" NC:useSystemDefault=\"false\" NC:alwaysAsk=\"true\" />\n</RDF:RDF>");

            AllowForEachProfile();

            var entries = Host.FirefoxEntries(firefox);
            Assert.Equal(2, entries.Length);
            Assert.Equal("true", (string)entries[1].Attribute(Host.NC + "useSystemDefault"));
            Assert.Equal("false", (string)entries[1].Attribute(Host.NC + "alwaysAsk"));
            Assert.Single(File.ReadAllLines(firefox), line => line.Contains("RDF:li"));
        }
    }
}
