/*
 * Runs WelraTor.exe under mono in child processes and checks its login and its self-update against
 * the portal server. Serve lays out the program folder (app) and the server root (portal) under
 * one temporary folder. WelraTors finds the processes whose command line mentions that folder. The
 * tests use it to wait for restarts, and Dispose uses it to kill whatever still runs before
 * removing the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Nortavex.Stubs;
using Xunit;

namespace Nortavex.Startup.Tests
{
    /// <summary>
    /// Starts of WelraTor in a child process, from a folder whose path has a space (a login and an update end their
    /// process with Kill), against the portal server stand-in on a free loopback port.
    /// </summary>
    public class SelfUpdateTests : IDisposable
    {
        const string Guid = "3f2b8c1e-6a4d-4e8b-9c2a-1d5e7f9a0b11";
        readonly string m_Folder = Path.Combine(Path.GetTempPath(), "welrator " + System.Guid.NewGuid());
        readonly string m_Url = PortalServerTests.FreeLoopbackUrl();
        PortalServer m_Server;

        string App(string path = "")
        {
            // With no argument this is the app folder itself, which the expected client command
            // line uses.
            return Path.Combine(m_Folder, "app", path);
        }

        string Root(string path)
        {
            string file = Path.Combine(m_Folder, "portal", path);
            // Creates the file's folder, so callers can write or copy straight to the returned
            // path.
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            return file;
        }

        // WelraTor's folder with a Portals.xml of one portal, served with its logo and client by the stand-in
        void Serve()
        {
            Directory.CreateDirectory(App());
            File.Copy(Path.Combine(Application.StartupPath, "WelraTor.exe"), App("WelraTor.exe"));
            File.WriteAllText(App("Portals.xml"), PortalConfigurationsTests.ConfigurationXml(m_Url, PortalConfigurationsTests.PortalXml(Guid, "Demo", m_Url)));
            File.WriteAllText(Root("download/Portals.xml"), "<Configuration/>");
            using (var logo = new Bitmap(2, 2))
                logo.Save(Root("Data/Objects/" + Guid + "/portal_logo.gif"), ImageFormat.Gif);
            // The same PrimeClient.exe is served under both client names; the x86 start below runs
            // PrimeClient32.exe.
            foreach (var client in new[] { "PrimeClient.exe", "PrimeClient32.exe" })
                File.Copy(Path.Combine(Application.StartupPath, "PrimeClient.exe"), Root("Data/Objects/" + Guid + "/Assemblies/" + client));
            m_Server = new PortalServer(Path.Combine(m_Folder, "portal"), m_Url);
            m_Server.Start();
        }

        Process Start(string exe, string arguments)
        {
            // The path is quoted because the folder name has a space. UseShellExecute must be
            // false for the environment variables below to apply.
            var start = new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments) { UseShellExecute = false };
            // MONO_PATH lets the child find the assemblies in the test's output folder.
            start.EnvironmentVariables["MONO_PATH"] = Application.StartupPath;
            return Process.Start(start);
        }

        // the command lines of the processes that run a WelraTor of this test
        IEnumerable<KeyValuePair<int, string>> WelraTors()
        {
            // Each numeric folder in /proc is a process. Its cmdline file separates arguments with
            // NUL bytes, which become spaces here.
            foreach (var folder in Directory.GetDirectories("/proc"))
            {
                int id;
                string commandLine = "";
                try
                {
                    if (int.TryParse(Path.GetFileName(folder), out id))
                        commandLine = File.ReadAllText(Path.Combine(folder, "cmdline")).Replace('\0', ' ');
                }
                catch (IOException)
                {
                    // A process that ends while it is being read is skipped.
                    continue;
                }
                // Non-numeric folders leave the command line empty, so they never match.
                if (commandLine.Contains(m_Folder))
                    yield return new KeyValuePair<int, string>(id, commandLine);
            }
        }

        public void Dispose()
        {
            // ToList takes the whole list before any kill changes /proc.
            foreach (var welraTor in WelraTors().ToList())
            {
                try
                {
                    Process.GetProcessById(welraTor.Key).Kill();
                }
                catch (ArgumentException)
                {
                    // ended already
                }
            }
            if (m_Server != null)
                m_Server.Stop();
            Directory.Delete(m_Folder, true);
        }

        [Fact]
        public void AStartWithAPortalAndIntegratedSecurityLogsInAndStartsTheClient()
        {
            Serve();
            // The process must end by itself after starting the client, within 60 seconds.
            using (var welraTor = Start(App("WelraTor.exe"), Guid + " IntegratedSecurity x86"))
            {
                Assert.True(welraTor.WaitForExit(60000));
            }

            string assemblies = App("Data/Objects/" + Guid + "/Assemblies/");
            // The client writes its own command line to PrimeClient.log. Waiting for the final
            // newline avoids reading the line half written.
            Assert.True(SpinWait.SpinUntil(() => File.Exists(assemblies + "PrimeClient.log") && File.ReadAllText(assemblies + "PrimeClient.log").EndsWith("\n"), 10000));
            // PrimeClient32.exe is chosen for x86, and the app folder and server URL are passed
            // quoted. The other two fields are matched only by their shape.
            Assert.Matches("^PrimeClient32.exe \"" + Guid + "\" \"\" \"[0-9A-F]+\" \"" + Regex.Escape(App()) + "\" \"" + Regex.Escape(m_Url) + "\"\n$",
                File.ReadAllText(assemblies + "PrimeClient.log"));
            Assert.Equal(File.ReadAllBytes(Root("Data/Objects/" + Guid + "/portal_logo.gif")), File.ReadAllBytes(App("Data/Objects/" + Guid + "/portal_logo.gif")));
            Assert.True(File.Exists(assemblies + "PrimeClient.exe"));
            Assert.True(File.Exists(assemblies + "versions.txt"));
            // The history file is named after the lower-cased user name.
            Assert.True(File.Exists(App("Data/History/" + Environment.UserName.ToLower() + ".dat")));
        }

        [Fact]
        public void AStartTakesANewerWelraTorFromTheServerAndComesBackRestarted()
        {
            // A timestamp in the future makes the server copy newer than the installed one.
            var time = new DateTime(2030, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            File.Copy(Path.Combine(Application.StartupPath, "WelraTor.exe"), Root("bin/WelraTor.exe"));
            File.SetLastWriteTimeUtc(Root("bin/WelraTor.exe"), time);
            Serve();
            // Dispose only releases the handle. The test then watches /proc, where the restarted
            // process shows up.
            Start(App("WelraTor.exe"), "").Dispose();

            // A restart shows as a process running the app's WelraTor.exe with the RESTART
            // argument.
            Assert.True(SpinWait.SpinUntil(() => WelraTors().Any(w => w.Value.Contains(App("WelraTor.exe") + " RESTART")), 60000));
            // The swapped-in file keeps the server copy's timestamp.
            Assert.Equal(time, File.GetLastWriteTimeUtc(App("WelraTor.exe")));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)] // a former update moved the old WelraTor.exe aside and stopped
        public void AnUpdateSwapsTheDownloadedWelraTorInAndRestartsIt(bool installed)
        {
            string downloaded = App("bin_dld/WelraTor.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(downloaded));
            // In the false case no WelraTor.exe exists in the app folder, only the copy moved
            // aside.
            File.Copy(Path.Combine(Application.StartupPath, "WelraTor.exe"), App(installed ? "WelraTor.exe" : "WelraTor_old.exe"));
            File.Copy(Path.Combine(Application.StartupPath, "WelraTor.exe"), downloaded);
            var time = new DateTime(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            File.SetLastWriteTimeUtc(downloaded, time);

            // The downloaded copy runs the update for the app folder, and its last two arguments
            // must reach the restarted process.
            using (var update = Start(downloaded, "UPDATE 0 \"" + App() + "\" portal bob"))
            {
                Assert.True(update.WaitForExit(30000));
            }

            // After the swap the installed file is the downloaded one, the download and the
            // moved-aside copy are gone, and the restart carries the same trailing arguments.
            Assert.Equal(time, File.GetLastWriteTimeUtc(App("WelraTor.exe")));
            Assert.False(File.Exists(downloaded));
            Assert.False(File.Exists(App("WelraTor_old.exe")));
            Assert.True(SpinWait.SpinUntil(() => WelraTors().Any(w => w.Value.Contains(App("WelraTor.exe") + " RESTART portal bob")), 10000));
        }
    }
}
