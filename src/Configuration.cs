/*
 * Keeps the portal list and startup connection settings that the launcher reads from Portals.xml
 * beside the executable. UpdateXML merges a downloaded configuration into that file and
 * RemovePortalFromXML deletes one portal, and both end by calling ReadPortalInfo, which clears and
 * refills all in-memory state. URLs are normalized as they load. Each PortalInfo keeps an ordered
 * URL list with a cursor that Failover advances and Reconnect resets, so callers try the primary
 * URL first and then each alternate.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Xml;
using System.Web;
using System.Windows.Forms;
using System.Diagnostics;
using Microsoft.VisualBasic;

namespace Nortavex.Startup
{

    public class PortalConfigurations
    {

        /// <summary>
        /// Keys are lower-cased guids. A duplicate guid makes Add throw, so ReadPortalInfo logs
        /// that portal and skips it.
        /// </summary>
        private Dictionary<string, PortalInfo> m_PortalGuidLookup;
        private List<PortalInfo> m_Portals;
        private string m_StartupURL;
        /// <summary>
        /// Stays true unless ProxyEnabled parses as false; text that cannot be parsed keeps the
        /// default.
        /// </summary>
        private bool m_UseProxy;
        private string m_ProxyUrl;
        /// <summary>
        /// Alternate startup URLs, with the startup URL itself appended last when one is set.
        /// </summary>
        private List<string> m_StartupAlternateURLs;

        public PortalConfigurations()
        {
            m_Portals = new List<PortalInfo>();
            m_StartupAlternateURLs = new List<string>();
            m_PortalGuidLookup = new Dictionary<string, PortalInfo>();
            m_UseProxy = true;
        }

        public IList<PortalInfo> Portals
        {
            get { return m_Portals; }
        }

        public IDictionary<string, PortalInfo> PortalGuidLookup
        {
            get { return m_PortalGuidLookup; }
        }

        public string StartupURL
        {
            get { return m_StartupURL; }
        }

        /// <summary>
        /// Builds a new PortalInfo on every read, so changes made to it are not kept, and returns
        /// null when there is no startup URL. The alternates already end with m_StartupURL, so
        /// failover through this portal finishes on the startup URL again.
        /// </summary>
        public PortalInfo StartUpPortal
        {
            get
            {
                PortalInfo StartupPI = null;

                if (!string.IsNullOrEmpty(m_StartupURL))
                {
                    Guid StartupGuid = new Guid();
                    StartupPI = new PortalInfo(StartupGuid.ToString(), "StartUp", m_StartupURL);
                    foreach (string s in m_StartupAlternateURLs)
                    {
                        StartupPI.AddAlternativeURL(s);
                    }
                }

                return StartupPI;
            }
        }

        public bool UseProxy
        {
            get { return m_UseProxy; }
        }

        public string ProxyUrl
        {
            get { return m_ProxyUrl; }
        }

        /// <summary>
        /// Returns the inner text of the child matched by the XPath name, or defaultval when the
        /// node or the child is missing. An empty element yields an empty string, not the default.
        /// </summary>
        private string GetXmlValue(XmlNode node, string name, string defaultval)
        {
            if (node == null)
                return defaultval;
            node = node.SelectSingleNode(name);
            if (node == null)
                return defaultval;
            return node.InnerText;
        }

        private string GetXmlValue(XmlNode node, string defaultval)
        {
            if (node == null)
                return defaultval;
            return node.InnerText;
        }

        /// <summary>
        /// Copies the node at searchpath from newdoc into xmldoc when newdoc has one. A missing
        /// local node is created under path, and an existing one is replaced only when Overwrite is
        /// true. Nodes found only in the local document are left as they are.
        /// </summary>
        private void SyncNode(XmlDocument xmldoc, XmlDocument newdoc, string path, string element, string searchpath, bool Overwrite = false)
        {
            XmlElement newNode = null;
            XmlNode oNewNode = null;
            XmlNode exnode = null;

            if (string.IsNullOrEmpty(searchpath))
                searchpath = path + "/" + element;
            oNewNode = newdoc.DocumentElement.SelectSingleNode(searchpath);
            exnode = xmldoc.DocumentElement.SelectSingleNode(searchpath);

            if (oNewNode != null) // Exists on server
            {
                if (exnode == null) // Portal doesn't exist in configuration file
                {
                    newNode = xmldoc.CreateElement(element);
                    // The parent path must already exist in xmldoc.
                    XmlNode ParentNode = xmldoc.DocumentElement.SelectSingleNode(path);

                    // The first element of its kind goes to the front of the parent, and later
                    // ones go after the existing children.
                    if (ParentNode.SelectSingleNode(element) == null)
                        ParentNode.PrependChild(newNode);
                    else
                        ParentNode.AppendChild(newNode);
                    ParentNode.AppendChild(xmldoc.CreateWhitespace("\r\n\r\n"));
                    // Only the inner XML is copied, so attributes on the server element itself do
                    // not carry over.
                    newNode.InnerXml = oNewNode.InnerXml;
                }
                else if (Overwrite == true) // Update old one
                {
                    exnode.InnerXml = oNewNode.InnerXml;
                }
            }
        }

        /// <summary>
        /// Creates the element at the front of path when xmldoc lacks it, filling it from newdoc
        /// when newdoc has one. An existing local element is never touched.
        /// </summary>
        private void AssertNodeExists(XmlDocument xmldoc, XmlDocument newdoc, string path, string element)
        {
            XmlElement newNode = null;
            XmlNode oNewNode = null;

            oNewNode = newdoc.DocumentElement.SelectSingleNode(path + "/" + element);
            if (xmldoc.DocumentElement.SelectSingleNode(path + "/" + element) == null) // Node doesn't exist in configuration file
            {
                newNode = xmldoc.CreateElement(element);
                // Copy content from the server if there is any
                xmldoc.DocumentElement.SelectSingleNode(path).PrependChild(newNode);

                if (oNewNode != null)
                {
                    newNode.InnerXml = oNewNode.InnerXml;
                }
            }
        }

        /// <summary>
        /// Merges the file at filename into the local Portals.xml, or copies it there when none
        /// exists, then reloads the state. Returns the lower-cased guid of the file's first portal,
        /// or an empty string when it has none. replaceLocalStartupSettings decides whether an
        /// existing Startup section is overwritten, and replaceLocalSettings decides whether every
        /// existing portal is overwritten; the first portal is overwritten in any case.
        /// </summary>
        public string UpdateXML(string filename, bool replaceLocalSettings, bool replaceLocalStartupSettings)
        {
            string RecentPortalGuid = "";
            XmlDocument xmldoc = new XmlDocument();
            xmldoc.PreserveWhitespace = true;
            xmldoc.Load(filename);

            try
            {
                XmlNode portalsNode = xmldoc.DocumentElement.SelectSingleNode("Portals");
                if (portalsNode != null)
                    try { RecentPortalGuid = portalsNode.SelectSingleNode("Portal/Guid").InnerText.ToLower(); } catch {} // Pick the first defined
            }
            catch
            {
            }

            string path = Application.StartupPath + @"\Portals.xml";
            if (!System.IO.File.Exists(path))
            {
                System.IO.File.Copy(filename, path);
            }
            else
            {
                // Update local portals.xml
                XmlDocument xmldocOld = new XmlDocument();
                xmldocOld.PreserveWhitespace = true;

                xmldocOld.Load(path);

                // Add section structures if not exists
                SyncNode(xmldocOld, xmldoc, "/Configuration", "Startup", "", replaceLocalStartupSettings);
                AssertNodeExists(xmldocOld, xmldoc, "/Configuration", "Portals");

                foreach (XmlNode node in xmldoc.DocumentElement.SelectNodes(@"/Configuration/Portals/Portal"))
                {
                    // Portals match by guid ignoring case. translate lower-cases the hex letters A
                    // to F in the local Guid, and the server guid is lower-cased, so a local
                    // 0A1F... matches a server 0a1f....
                    SyncNode(xmldocOld, xmldoc, "/Configuration/Portals", "Portal",
                        @"/Configuration/Portals/Portal[translate(Guid,'ABCDEF','abcdef')='" + GetXmlValue(node, "Guid", "").ToLower() + @"']", replaceLocalSettings ||
                        GetXmlValue(node, "Guid", "").ToLower() == RecentPortalGuid);
                }

                xmldocOld.Save(path);
            }
            ReadPortalInfo();
            return RecentPortalGuid;
        }

        /// <summary>
        /// Deletes the first Portal whose Guid matches ignoring case. It also deletes the Startup
        /// section when its UpdateURL equals that portal's ConnectionURL ignoring case, then
        /// reloads. Without a local file only the reload runs, and edit failures are rethrown as
        /// BW2Exception.
        /// </summary>
        public void RemovePortalFromXML(string guid)
        {
            // Update local portals.xml
            string path = Application.StartupPath + @"\Portals.xml";
            if (System.IO.File.Exists(path))
            {
                try
                {
                    XmlDocument xmldoc = new XmlDocument();
                    xmldoc.PreserveWhitespace = true;
                    xmldoc.Load(path);

                    XmlNode portalsNode = xmldoc.DocumentElement.SelectSingleNode("Portals");
                    foreach (XmlNode node in portalsNode.SelectNodes("Portal/Guid"))
                    {
                        if (string.Compare(GetXmlValue(node, ""), guid, true) == 0)
                        {
                            string Portalurl = GetXmlValue(node.ParentNode, "ConnectionURL", "");
                            XmlNode startupNode = xmldoc.DocumentElement.SelectSingleNode("Startup");
                            string startupurl = GetXmlValue(startupNode, "UpdateURL", "");
                            // The raw file values are compared before NormalizeURL, so two URLs
                            // that differ only in their slashes keep the Startup section.
                            if (string.Compare(Portalurl, startupurl, true) == 0)
                                startupNode.ParentNode.RemoveChild(startupNode);
                            // node is the Guid element, so its parent Portal is the one removed.
                            node.ParentNode.ParentNode.RemoveChild(node.ParentNode);
                            break;
                        }
                    }
                    xmldoc.Save(path);
                }
                catch (Exception ex)
                {
                    throw new BW2Exception("Internal error occurred while updating configuration file Portals.xml.", ex);
                }
            }
            ReadPortalInfo();
        }

        /// <summary>
        /// Clears all state and rebuilds it from Portals.xml. A missing file is only traced and
        /// leaves the lists empty, and a root element other than Configuration loads nothing. Any
        /// other failure outside a single portal shows a message and exits with code 1. A portal
        /// that fails to build is traced and skipped.
        /// </summary>
        public void ReadPortalInfo()
        {
            m_PortalGuidLookup.Clear();
            m_Portals.Clear();
            m_StartupAlternateURLs.Clear();

            string path = Application.StartupPath + @"\Portals.xml";
            try
            {
                XmlDocument xmldoc = new XmlDocument();
                xmldoc.Load(path);

                if (xmldoc.DocumentElement.Name == "Configuration")
                {
                    m_StartupURL = GetXmlValue(xmldoc.DocumentElement.SelectSingleNode("/Configuration/Startup"), "UpdateURL", "");
                    m_StartupURL = NormalizeURL(m_StartupURL);

                    try
                    {
                        m_UseProxy = true;
                        // Reset first so that text Convert.ToBoolean rejects, meaning anything
                        // other than true or false in any case, leaves the proxy on.
                        m_UseProxy = Convert.ToBoolean(GetXmlValue(xmldoc.DocumentElement.SelectSingleNode("/Configuration/Startup"), "ProxyEnabled", "true"));
                    }
                    catch
                    {
                    }

                    try
                    {
                        m_ProxyUrl = "";
                        m_ProxyUrl = GetXmlValue(xmldoc.DocumentElement.SelectSingleNode("/Configuration/Startup"), "Proxy", "");
                    }
                    catch
                    {
                    }

                    // get the Alternate Connection URLs for the startup URL
                    try
                    {
                        XmlNode alternateURLsNode = xmldoc.DocumentElement.SelectSingleNode(@"/Configuration/Startup/AlternateURLs");
                        if (alternateURLsNode != null)
                        {
                            foreach (XmlNode altNode in alternateURLsNode.ChildNodes)
                            {
                                if (altNode.Name == "URL")
                                {
                                    string alturl = GetXmlValue(altNode, "");
                                    if (!string.IsNullOrEmpty(alturl))
                                    {
                                        m_StartupAlternateURLs.Add(NormalizeURL(alturl));
                                    }
                                }
                            }
                        }
                    }
                    catch
                    {
                    }

                    // This is essential so we don't reset current portal when StartupURL is set to empty
                    if (!string.IsNullOrEmpty(m_StartupURL))
                    {
                        m_StartupAlternateURLs.Add(m_StartupURL);
                    }

                    // A missing Portals element throws here and reaches the outer catch, which
                    // exits the process.
                    foreach (XmlNode node in xmldoc.DocumentElement.SelectSingleNode("Portals").ChildNodes)
                    {
                        if (node.Name == "Portal")
                        {
                            try
                            {
                                // AutoUpdate defaults to on. Only true or enabled, in any case,
                                // turn it on, so a value such as yes turns it off.
                                string strAutoUpdate = GetXmlValue(node, "AutoUpdate", "true").ToLower();
                                bool bAutoUpdate = false;
                                if (strAutoUpdate == "true" || strAutoUpdate == "enabled")
                                    bAutoUpdate = true;

                                // A missing Guid or DisplayName element throws. The constructor
                                // also rejects a guid it cannot parse, an empty name or an invalid
                                // connection URL. Each of these cases skips this portal through
                                // the catch below.
                                PortalInfo pi = new PortalInfo(node.SelectSingleNode("Guid").InnerText,
                                        node.SelectSingleNode("DisplayName").InnerText,
                                        NormalizeURL(GetXmlValue(node, "ConnectionURL", "")),
                                        bAutoUpdate);

                                pi.Description = GetXmlValue(node, "Description", "");

                                // An invalid alternate URL stops this loop and keeps the
                                // alternates added before it, while the portal itself is still
                                // registered.
                                try
                                {
                                    XmlNode AlternateConnNode = node.SelectSingleNode(@"AlternateURLs");
                                    if (AlternateConnNode != null)
                                    {
                                        foreach (XmlNode itemNode in AlternateConnNode.ChildNodes)
                                        {
                                            if (itemNode.Name == "URL")
                                            {
                                                string alturl = GetXmlValue(itemNode, "");
                                                if (!string.IsNullOrEmpty(alturl))
                                                {
                                                    pi.AddAlternativeURL(NormalizeURL(alturl));
                                                }
                                            }
                                        }
                                    }
                                }
                                catch
                                {
                                }

                                // The lookup entry is added first so that a duplicate guid throws
                                // before the portal reaches m_Portals, which keeps both
                                // collections in step.
                                m_PortalGuidLookup.Add(pi.PortalGuid.ToLower(), pi);
                                m_Portals.Add(pi);
                            }
                            catch (Exception ex)
                            {
                                Utils.StartUpTraceSource.TraceEvent(TraceEventType.Error, 1, "Configuration of " + GetXmlValue(node, "DisplayName", "'<DisplayName> missing'") + ": {0}", ex);
                            }
                        }
                    }
                }
            }
            catch (FileNotFoundException fnfe)
            {
                Utils.StartUpTraceSource.TraceEvent(TraceEventType.Error, 1, "Configuration missing: {0}", fnfe);
            }
            catch (Exception ex)
            {
                Utils.StartUpTraceSource.TraceEvent(TraceEventType.Error, 1, "Configuration error: {0}", ex);
                MessageBox.Show(Translations.GetCaption("Internal error occurred while reading configuration file Portals.xml."),
                    Translations.GetCaption("Login"));

                Utils.StartUpTraceSource.TraceEvent(TraceEventType.Error, 1, "Exiting startup process... (aborted)");
                Environment.Exit(1);
            }
        }

        private string NormalizeURL(string url)
        {
            if (string.IsNullOrEmpty(url))
                return url;
            url = url.Replace(@"\", @"/");

            var binPagePattern = @"/bin/\S*\.aspx";
            url = System.Text.RegularExpressions.Regex.Replace(url, binPagePattern, @"/");

            if (!url.EndsWith(@"/"))
                url += @"/";
            return url;
        }
    }



    /// <summary>
    /// One portal: a validated guid, a display name and an ordered list of connection URLs, with
    /// the primary always at index 0 and a cursor for failover.
    /// </summary>
    public class PortalInfo
    {

        public string PortalGuid { get; private set; }
        public string Name { get; private set; }
        public string Description { get; set; }
        public bool AutoUpdate { get; private set; }

        public PortalInfo(string portalGuid, string name, string primaryUrl)
            : this(portalGuid, name, primaryUrl, true)
        {
        }

        /// <summary>
        /// Rejects empty values, a guid that Guid.TryParse cannot read and a primary URL that is
        /// not an absolute URI. The guid is stored as passed, not normalized.
        /// </summary>
        public PortalInfo(string portalGuid, string name, string primaryUrl, bool autoUpdate)
        {
            if (string.IsNullOrEmpty(portalGuid) || string.IsNullOrEmpty(name) || string.IsNullOrEmpty(primaryUrl))
                throw new ArgumentException("Portal guid, name and primary url should not be empty");

            Guid v;
            if (!Guid.TryParse(portalGuid, out v))
                throw new ArgumentException(string.Format("String {0} cannot be parsed to a valid guid", portalGuid));
            AssertUrlIsValid(primaryUrl);

            PortalGuid = portalGuid;
            Name = name;
            AutoUpdate = autoUpdate;

            m_ConnectionURLs = new List<string>();
            m_ConnectionURLs.Add(primaryUrl);
        }

        public override string ToString()
        {
            return Name;
        }

        /// <summary>
        /// Appends after the existing URLs, so failover visits the alternates in the order they
        /// were added; duplicates are kept.
        /// </summary>
        public void AddAlternativeURL(string alternativeURL)
        {
            AssertUrlIsValid(alternativeURL);
            m_ConnectionURLs.Add(alternativeURL);
        }

        private void AssertUrlIsValid(string s)
        {
            if (string.IsNullOrEmpty(s))
                throw new ArgumentException("Portal url should not be empty");
            try
            {
                new Uri(s);
            }
            catch
            {
                throw new ArgumentException(string.Format("Portal url {0} is invalid", s));
            }
        }
        // helper collection for the alternate connection URLs
        // specifies the url used to connect to the intranet site
        // specifies alternate URL of the server if there is no connection on the primary URL
        private List<string> m_ConnectionURLs;

        // helper data to fail over throuh the alternate URLs
        // if the startup failes to connect the first URL
        // the next time it tries to connect the second URL and so on
        private int m_CurrentConnectionIndex;
        public void Reconnect()
        {
            m_CurrentConnectionIndex = 0;
        }

        /// <summary>
        /// Advances the cursor and returns true, or returns false and stays on the last URL. With
        /// three URLs, two calls succeed and the third returns false.
        /// </summary>
        public bool Failover()
        {
            if (m_CurrentConnectionIndex < m_ConnectionURLs.Count - 1)
            {
                ++m_CurrentConnectionIndex;
                return true;
            }

            return false;
        }

        public string PrimaryURL
        {
            get
            {
                return m_ConnectionURLs[0];
            }
        }

        public string CurrentURL
        {
            get
            {
                if (m_CurrentConnectionIndex < m_ConnectionURLs.Count)
                    return m_ConnectionURLs[m_CurrentConnectionIndex];
                return "";
            }
        }
    }

}
