/*
 * Tests Translations.GetCaption against a Translations.xml that is written beside the application
 * before each test and deleted after it. Lookup tries the current culture's neutral language, then
 * the default language, then returns the key itself. Keys match regardless of case. Clear is
 * called on both sides of each test so captions loaded in one test do not carry into the next.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Nortavex.Startup.Tests
{
    public class TranslationsTests : IDisposable
    {
        readonly string m_File = Path.Combine(Application.StartupPath, "Translations.xml");
        /// <summary>
        /// The thread culture is saved so Dispose can restore it after the tests change it.
        /// </summary>
        readonly CultureInfo m_Culture = Thread.CurrentThread.CurrentCulture;

        public TranslationsTests()
        {
            File.WriteAllText(m_File, "<translations>"
                + "<language code=\"default\"><data name=\"Exit\"><value>Quit</value></data><data name=\"Portal\"><value>Site</value></data></language>"
                + "<language code=\"de\"><data name=\"EXIT\"><value>Beenden</value></data></language>"
                + "</translations>");
            Translations.Clear();
        }

        public void Dispose()
        {
            Thread.CurrentThread.CurrentCulture = m_Culture;
            File.Delete(m_File);
            Translations.Clear();
        }

        [Fact]
        public void CaptionsComeFromTheCultureThenTheNeutralLanguageThenTheKey()
        {
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-AT");
            // de-AT finds the "de" language, and "exit" matches the entry "EXIT".
            Assert.Equal("Beenden", Translations.GetCaption("exit"));
            // Portal is absent from "de", so the default language supplies it.
            Assert.Equal("Site", Translations.GetCaption("Portal"));
            Thread.CurrentThread.CurrentCulture = new CultureInfo("fr-FR");
            Assert.Equal("Quit", Translations.GetCaption("Exit"));
            // A key found nowhere comes back as is, except that "@LF " becomes CRLF.
            Assert.Equal("Server timed out.\r\nDo you want to retry?", Translations.GetCaption("Server timed out.@LF Do you want to retry?"));
        }

        [Fact]
        public void ABrokenFileIsDeletedAndTheKeysStand()
        {
            File.WriteAllText(m_File, "<translations><language code=\"de\">");
            // With malformed XML the key itself is returned, and the file is expected to be
            // deleted.
            Assert.Equal("Exit", Translations.GetCaption("Exit"));
            Assert.False(File.Exists(m_File));
        }
    }
}
