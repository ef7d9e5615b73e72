using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Nortavex.Startup.Tests
{
    public class SelfUpdateTests : IDisposable
    {
        readonly string m_Folder = Path.Combine(Path.GetTempPath(), "welrator-" + Guid.NewGuid());

        // the command lines of the processes that run a WelraTor of this test
        IEnumerable<KeyValuePair<int, string>> WelraTors()
        {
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
                    continue;
                }
                if (commandLine.Contains(m_Folder))
                    yield return new KeyValuePair<int, string>(id, commandLine);
            }
        }

        public void Dispose()
        {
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
            Directory.Delete(m_Folder, true);
        }

        [Fact]
        public void AnUpdateSwapsTheDownloadedWelraTorInAndRestartsIt()
        {
            string target = Path.Combine(m_Folder, "app");
            string downloaded = Path.Combine(target, "bin_dld", "WelraTor.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(downloaded));
            File.Copy(Path.Combine(Application.StartupPath, "WelraTor.exe"), Path.Combine(target, "WelraTor.exe"));
            File.Copy(Path.Combine(Application.StartupPath, "WelraTor.exe"), downloaded);
            var time = new DateTime(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            File.SetLastWriteTimeUtc(downloaded, time);

            var start = new ProcessStartInfo("mono", "\"" + downloaded + "\" UPDATE 0 \"" + target + "\" portal bob") { UseShellExecute = false };
            start.EnvironmentVariables["MONO_PATH"] = Application.StartupPath;
            using (var update = Process.Start(start))
            {
                Assert.True(update.WaitForExit(30000));
            }

            Assert.Equal(time, File.GetLastWriteTimeUtc(Path.Combine(target, "WelraTor.exe")));
            Assert.False(File.Exists(downloaded));
            Assert.False(File.Exists(Path.Combine(target, "WelraTor_old.exe")));
            Assert.True(SpinWait.SpinUntil(() => WelraTors().Any(w => w.Value.Contains(Path.Combine(target, "WelraTor.exe") + " RESTART portal bob")), 10000));
        }
    }
}
