/*
 * Saves users with their last portal through separate History instances and loads them back.
 * Because each save and load uses a new instance, the data must go through the history folder,
 * which Dispose deletes, rather than through any one instance.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace Nortavex.Startup.Tests
{
    public class HistoryTests : IDisposable
    {
        readonly PortalInfo m_Alpha = new PortalInfo("3f2b8c1e-6a4d-4e8b-9c2a-1d5e7f9a0b11", "Alpha", "http://server/");
        readonly PortalInfo m_Beta = new PortalInfo("8A6D2F40-1C3B-4D7E-A5F9-6E2C0B4D9F22", "Beta", "http://server/");

        public void Dispose()
        {
            Directory.Delete(Path.Combine(Application.StartupPath, "Data", "History"), true);
        }

        [Fact]
        public void UsersAndTheirPortalsAreSavedAndLoadedAgain()
        {
            // The same case-insensitive table collects every user across all the saves.
            var entries = CollectionsUtil.CreateCaseInsensitiveHashtable();
            new History().SaveHistory(entries, "Alice", m_Alpha);
            // An empty user name is loaded back as the current domain user, as the check below
            // shows.
            new History().SaveHistory(entries, "", m_Beta);

            // Beta's GUID is upper case in its PortalInfo but lower case in this lookup, so
            // loading must find portals by their lower-case GUID.
            var lookup = new Dictionary<string, PortalInfo> { { m_Alpha.PortalGuid, m_Alpha }, { m_Beta.PortalGuid.ToLower(), m_Beta } };
            var loaded = CollectionsUtil.CreateCaseInsensitiveHashtable();
            // LoadHistory returns the user of the latest save exactly as it was given; here that
            // is the empty name.
            Assert.Equal("", new History().LoadHistory(loaded, lookup));
            Assert.Same(m_Alpha, loaded["alice"]);
            Assert.Same(m_Beta, loaded[Environment.UserDomainName + "\\" + Environment.UserName]);

            // a portal that is gone is skipped; a user without a portal changes no entry
            lookup.Remove(m_Alpha.PortalGuid);
            // This is saved last, so its name is the one returned, even though it adds no entry.
            new History().SaveHistory(entries, "bob", null);
            loaded.Clear();
            Assert.Equal("bob", new History().LoadHistory(loaded, lookup));
            Assert.Same(m_Beta, Assert.Single(loaded.Values));
        }
    }
}
