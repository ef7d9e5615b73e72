/*
 * Drives the login window through its private click handlers and fields, reached by reflection,
 * against the portal server on a fresh temporary root. The constructor lays out two portal folders
 * on the server and writes a local Portals.xml that lists Training before Demo. It then records a
 * history entry for Demo and shows the form without running a message loop. Modal boxes that a
 * handler raises are answered through Dialogs.Answer, queued just before the click. Dispose
 * removes the server root and every local file and folder a test may leave.
 */
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Nortavex.Stubs;
using Xunit;
using static Nortavex.Startup.Tests.PortalServerTests;

namespace Nortavex.Startup.Tests
{
    /// <summary>
    /// The login window on two portals of the portal server stand-in, shown as the program shows it, with Alice's
    /// last login to Demo in the history; its menu items are clicked through their handlers.
    /// </summary>
    public class LoginFormTests : IDisposable
    {
        const string GuidA = "3f2b8c1e-6a4d-4e8b-9c2a-1d5e7f9a0b11";
        const string GuidB = "8a6d2f40-1c3b-4d7e-a5f9-6e2c0b4d9f22";
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own root and port.
        /// </summary>
        readonly string m_Root = Path.Combine(Path.GetTempPath(), "portal-" + Guid.NewGuid());
        readonly string m_Url = PortalServerTests.FreeLoopbackUrl();
        readonly PortalServer m_Server;
        readonly LoginForm m_Form;

        public LoginFormTests()
        {
            Directory.CreateDirectory(Path.Combine(m_Root, "Data/Objects/" + GuidA));
            Directory.CreateDirectory(Path.Combine(m_Root, "Data/Objects/" + GuidB));
            m_Server = new PortalServer(m_Root, m_Url);
            m_Server.Start();
            File.WriteAllText(Local("Portals.xml"), PortalConfigurationsTests.ConfigurationXml(null,
                PortalConfigurationsTests.PortalXml(GuidB, "Training", m_Url), PortalConfigurationsTests.PortalXml(GuidA, "Demo", m_Url)));
            // The history makes Demo the selected portal at start even though Training is listed
            // first, so the remove and clear tests act on Demo.
            new History().SaveHistory(CollectionsUtil.CreateCaseInsensitiveHashtable(), "Alice", new PortalInfo(GuidA, "Demo", m_Url));
            m_Form = new LoginForm(new StartUpArguments(new[] { "WelraTor.exe" }));
            // Show runs no message loop. Nothing is pumped until a handler opens a modal box, and
            // that is when a queued answer fires.
            m_Form.Show();
        }

        public void Dispose()
        {
            m_Form.Dispose();
            m_Server.Stop();
            Directory.Delete(m_Root, true);
            File.Delete(Local("Portals.xml"));
            foreach (var folder in new[] { "Data/History", "Data/Objects", "Data/Tracer", "Documents" })
                if (Directory.Exists(Local(folder)))
                    Directory.Delete(Local(folder), true);
        }

        void Click(string handler)
        {
            // The private handler is called with a null sender and empty arguments, so it must not
            // depend on which control raised it.
            typeof(LoginForm).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(m_Form, new object[] { null, EventArgs.Empty });
        }

        T Control<T>(string name)
        {
            // Reads a private field of the form, such as the portal list or a button, by its exact
            // name.
            return (T)typeof(LoginForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(m_Form);
        }

        [Fact]
        public void ClearAllLocalDataDeletesTheUsersAndCopyFoldersOfThePortalWhenConfirmed()
        {
            // Only the Users folder under Demo's objects and the Copy folders under Demo's
            // documents count as local data. Demo's assemblies, its work folders and the other
            // portal's users must survive.
            string[] cleared = { "Data/Objects/" + GuidA + "/Users/u.dat", "Documents/" + GuidA + "/One/Copy/c.doc", "Documents/" + GuidA + "/Two/Copy/c.doc" };
            string[] kept = { "Data/Objects/" + GuidA + "/Assemblies/a.dll", "Documents/" + GuidA + "/One/Work/w.doc", "Data/Objects/" + GuidB + "/Users/u.dat" };
            foreach (var file in cleared.Concat(kept))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Local(file)));
                File.WriteAllText(Local(file), file);
            }

            // A cancelled confirmation leaves every file in place.
            Dialogs.Answer<Form>(box => box.DialogResult = DialogResult.Cancel);
            Click("MenuItemClearCache_Click");
            Assert.All(cleared.Concat(kept), file => Assert.True(File.Exists(Local(file))));

            Dialogs.Answer<Form>(box => box.DialogResult = DialogResult.OK);
            Click("MenuItemClearCache_Click");
            // Cleared folders are removed, not just emptied: only Assemblies remains under Demo's
            // objects, and the Two folder keeps no subfolder.
            Assert.All(cleared, file => Assert.False(Directory.Exists(Path.GetDirectoryName(Local(file)))));
            Assert.All(kept, file => Assert.True(File.Exists(Local(file))));
            Assert.Equal(new[] { "Assemblies" }, Directory.GetDirectories(Local("Data/Objects/" + GuidA)).Select(Path.GetFileName));
            Assert.Empty(Directory.GetDirectories(Local("Documents/" + GuidA + "/Two")));
        }

        [Fact]
        public void ShowLogfileOpensTheStartupLogWithNotepad()
        {
            string bin = Path.Combine(m_Root, "bin");
            string record = Path.Combine(m_Root, "notepad.txt");
            Directory.CreateDirectory(bin);
            // A shell script named Notepad.exe, placed first on PATH, writes the argument it
            // receives to a temporary file and then moves it into place. The record therefore
            // appears whole, and the wait below never reads it half written.
            File.WriteAllText(Path.Combine(bin, "Notepad.exe"), "#!/bin/sh\necho \"$1\" > " + record + ".tmp && mv " + record + ".tmp " + record + "\n");
            Process.Start("chmod", "+x " + Path.Combine(bin, "Notepad.exe")).WaitForExit();
            Directory.CreateDirectory(Local("Data/Tracer"));
            // Appending nothing creates the log if it is missing and leaves an existing log
            // unchanged.
            File.AppendAllText(Local("Data/Tracer/startup.log"), "");
            string path = Environment.GetEnvironmentVariable("PATH");
            // PATH is restored in finally so that a failing click cannot leave the script ahead of
            // real programs for later tests.
            Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
            try
            {
                Click("MenuItemShowLog_Click");
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
            }

            Assert.True(SpinWait.SpinUntil(() => File.Exists(record), 10000));
            // The program passes the log path built with backslashes onto its own folder; echo
            // adds the trailing newline.
            Assert.Equal(Application.StartupPath + "\\Data\\Tracer\\startup.log\n", File.ReadAllText(record));
        }

        [Fact]
        public void RemovePortalTakesTheSelectedPortalOutOfPortalsXmlAndTheList()
        {
            // The confirmation is accepted, and the portal removed is Demo, the one selected from
            // the history.
            Dialogs.Answer<Form>(box => box.DialogResult = DialogResult.OK);
            Click("MenuItemRemovePortal_Click");

            Assert.DoesNotContain(GuidA, File.ReadAllText(Local("Portals.xml")));
            Assert.Contains(GuidB, File.ReadAllText(Local("Portals.xml")));
            Assert.Equal(new[] { GuidB }, Control<ComboBox>("DropDownPortal").Items.OfType<PortalInfo>().Select(p => p.PortalGuid));
        }

        [Fact]
        public void AddingPortalsSelectsTheFirstPortalOfTheServer()
        {
            Directory.CreateDirectory(Path.Combine(m_Root, "download"));
            // The server offers only Training, which the local list already holds; the test checks
            // that it still ends up selected.
            File.WriteAllText(Path.Combine(m_Root, "download/Update_Portals.xml"), PortalConfigurationsTests.ConfigurationXml(null,
                PortalConfigurationsTests.PortalXml(GuidB, "Training", m_Url)));
            Dialogs.Answer<AddPortal>(form =>
            {
                form.Controls["TextBoxAddress"].Text = m_Url;
                ((Button)form.Controls["ButtonOK"]).PerformClick();
            });
            Click("MenuItemAddPortals_Click");

            // The selected item's text is the portal name.
            Assert.Equal("Training", Control<ComboBox>("DropDownPortal").SelectedItem.ToString());
        }

        [Fact]
        public void ALoginThatFailsSaysWhyAndLetsTheUserTryAgain()
        {
            // A client file that cannot run makes the login fail. The message box that results is
            // closed, and its title is recorded first.
            Directory.CreateDirectory(Path.Combine(m_Root, "Data/Objects/" + GuidA + "/Assemblies"));
            File.WriteAllText(Path.Combine(m_Root, "Data/Objects/" + GuidA + "/Assemblies/PrimeClient.exe"), "not a program");
            string shown = null;
            Dialogs.Answer<Form>(box => { shown = box.Text; box.Close(); });
            Click("ButtonOK_Click");

            Assert.Equal("Login", shown);
            // After the failure the window stays shown with its OK button enabled again, so the
            // user can make another attempt.
            Assert.True(m_Form.Visible);
            Assert.True(Control<Button>("ButtonOK").Enabled);
        }

        [Fact]
        public void TypingTheStartOfAKnownUserCompletesItAndSelectsTheRest()
        {
            var box = Control<TextBox>("TextBoxUsername");
            // Replacing the whole text with a prefix of a stored user name, as typing over a
            // selection does, triggers completion. The text becomes the full five-letter name, the
            // caret stays after the two typed letters, and the three completed letters (5 - 2) are
            // left selected.
            box.SelectAll();
            box.SelectedText = "al";

            Assert.Equal("Alice", box.Text);
            Assert.Equal(2, box.SelectionStart);
            Assert.Equal(3, box.SelectionLength);
        }
    }
}
