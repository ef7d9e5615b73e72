using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using Xunit;

namespace Nortavex.Startup.Tests
{
    public class PortalConfigurationsTests : IDisposable
    {
        const string GuidA = "3f2b8c1e-6a4d-4e8b-9c2a-1d5e7f9a0b11";
        const string GuidB = "8a6d2f40-1c3b-4d7e-a5f9-6e2c0b4d9f22";
        readonly string m_LocalFile = Path.Combine(Application.StartupPath, "Portals.xml");
        readonly string m_ServerFile = Path.Combine(Application.StartupPath, "Server_Portals.xml");

        public void Dispose()
        {
            File.Delete(m_LocalFile);
            File.Delete(m_ServerFile);
        }

        internal static string ConfigurationXml(string startupUrl, params string[] portals)
        {
            return "<Configuration>" + (startupUrl == null ? "" : "<Startup><UpdateURL>" + startupUrl + "</UpdateURL></Startup>")
                + "<Portals>" + string.Concat(portals) + "</Portals></Configuration>";
        }

        internal static string PortalXml(string guid, string name, string url, string more = "")
        {
            return "<Portal><Guid>" + guid + "</Guid><DisplayName>" + name + "</DisplayName><ConnectionURL>" + url + "</ConnectionURL>" + more + "</Portal>";
        }

        string[] LocalPortalNames()
        {
            var doc = new XmlDocument();
            doc.Load(m_LocalFile);
            return doc.SelectNodes("/Configuration/Portals/Portal/DisplayName").Cast<XmlNode>().Select(n => n.InnerText).ToArray();
        }

        [Fact]
        public void ReadPortalInfoReadsPortalsAndStartupAndSkipsBrokenPortals()
        {
            File.WriteAllText(m_LocalFile, ConfigurationXml(@"http://server\portal",
                PortalXml(GuidA.ToUpper(), "Alpha", "http://server/bin/start.aspx", "<AutoUpdate>disabled</AutoUpdate>"),
                PortalXml("no-guid", "Broken", "http://server/"),
                PortalXml(GuidB, "Beta", "http://beta", "<Description>Training</Description><AlternateURLs><URL>http://beta-2/</URL></AlternateURLs>")));

            var configurations = new PortalConfigurations();
            configurations.ReadPortalInfo();

            Assert.Equal("http://server/portal/", configurations.StartupURL);
            Assert.Equal(Guid.Empty.ToString(), configurations.StartUpPortal.PortalGuid);
            Assert.Equal(new[] { "Alpha", "Beta" }, configurations.Portals.Select(p => p.Name));
            var alpha = configurations.PortalGuidLookup[GuidA];
            Assert.False(alpha.AutoUpdate);
            Assert.Equal("http://server/", alpha.PrimaryURL);
            var beta = configurations.PortalGuidLookup[GuidB];
            Assert.True(beta.AutoUpdate);
            Assert.Equal("Training", beta.Description);
            Assert.Equal("http://beta/", beta.CurrentURL);
            Assert.True(beta.Failover());
            Assert.Equal("http://beta-2/", beta.CurrentURL);
        }

        [Fact]
        public void UpdateXMLTakesAFirstFileWholeThenAddsNewPortalsAndReplacesOnlyWhenAsked()
        {
            var configurations = new PortalConfigurations();
            File.WriteAllText(m_ServerFile, ConfigurationXml(null, PortalXml(GuidA, "Alpha", "http://server/")));
            Assert.Equal(GuidA, configurations.UpdateXML(m_ServerFile, false, false));
            Assert.Equal(new[] { "Alpha" }, LocalPortalNames());

            // the first portal of the server's file is the one to select, and is taken as the server has it
            File.WriteAllText(m_ServerFile, ConfigurationXml("http://server/",
                PortalXml(GuidB, "Beta", "http://server/"), PortalXml(GuidA, "Alpha renamed", "http://server/")));
            Assert.Equal(GuidB, configurations.UpdateXML(m_ServerFile, false, false));
            Assert.Equal(new[] { "Alpha", "Beta" }, LocalPortalNames());
            Assert.Equal("http://server/", configurations.StartupURL);
            Assert.Equal(2, configurations.Portals.Count);

            configurations.UpdateXML(m_ServerFile, true, false);
            Assert.Equal(new[] { "Alpha renamed", "Beta" }, LocalPortalNames());

            // a portal is the same whatever the case of its guid
            File.WriteAllText(m_ServerFile, ConfigurationXml(null, PortalXml(GuidA.ToUpper(), "Alpha upper", "http://server/")));
            configurations.UpdateXML(m_ServerFile, true, false);
            Assert.Equal(new[] { "Alpha upper", "Beta" }, LocalPortalNames());
        }

        [Fact]
        public void RemovePortalFromXMLRemovesThePortalAndAStartupOfItsAddress()
        {
            File.WriteAllText(m_LocalFile, ConfigurationXml("http://server/",
                PortalXml(GuidA, "Alpha", "http://server/"), PortalXml(GuidB, "Beta", "http://beta/")));
            var configurations = new PortalConfigurations();

            configurations.RemovePortalFromXML(GuidB.ToUpper());
            Assert.Equal(new[] { "Alpha" }, LocalPortalNames());
            Assert.Equal("http://server/", configurations.StartupURL);

            configurations.RemovePortalFromXML(GuidA);
            Assert.Empty(configurations.Portals);
            Assert.Null(configurations.StartUpPortal);
        }
    }

    public class PortalInfoTests
    {
        [Fact]
        public void FailoverWalksTheAlternateURLsAndReconnectGoesBack()
        {
            var portal = new PortalInfo(Guid.NewGuid().ToString(), "Alpha", "http://a/");
            portal.AddAlternativeURL("http://b/");
            Assert.Equal("http://a/", portal.CurrentURL);
            Assert.True(portal.Failover());
            Assert.Equal("http://b/", portal.CurrentURL);
            Assert.False(portal.Failover());
            Assert.Equal("http://b/", portal.CurrentURL);
            portal.Reconnect();
            Assert.Equal("http://a/", portal.CurrentURL);
        }
    }
}
