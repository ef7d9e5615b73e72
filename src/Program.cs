/*
 * Entry point of the launcher: it makes HTTPS requests accept only certificates without policy
 * errors, parses the command line into StartUpArguments and branches on its mode. Update mode
 * waits for the calling process to exit, moves the new executable into the target folder, restarts
 * it there with RESTART and the remaining arguments, and exits. Any other mode checks that
 * Data\Tracer is writable, shows the LoginForm and runs a message loop that no form owns.
 */
using System;
using System.Windows.Forms;
using Microsoft.VisualBasic;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Threading;

namespace Nortavex.Startup
{
    static class Program
    {
        /// <summary>
        /// The executable that update mode installs and restarts; the _old name holds the replaced
        /// copy during the swap.
        /// </summary>
        public const string StartupApplicationName = "WelraTor.exe";
        public const string StartupApplicationNameOld = "WelraTor_old.exe";

        [STAThread]
        static void Main()
        {
            // Set first so that every later request in the process uses this check.
            System.Net.ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(CertificateValidation);

            StartUpArguments args = new StartUpArguments(Environment.GetCommandLineArgs());
            switch (args.StartUpMode)
            {
                case StartUpArguments.Mode.Update:
                    {
                        try
                        {
                            // Waits for the caller to exit so its executable can be moved aside.
                            // If the caller is already gone, GetProcessById throws and the
                            // exception is ignored.
                            if (args.UpdateCallerProcessId > 0)
                            {
                                Process p = Process.GetProcessById(args.UpdateCallerProcessId);
                                p.WaitForExit();
                            }
                        }
                        catch
                        {
                        }

                        string sourcePath = Application.StartupPath;
                        string destPath = args.UpdateTargetPath;

                        // Without a new executable in this folder, nothing is installed and Main
                        // returns.
                        if (System.IO.File.Exists(Path.Combine(sourcePath, StartupApplicationName)))
                        {
                            // Up to 30 attempts one second apart, in case the target file is still
                            // in use.
                            int tries = 30;

                            while (tries > 0)
                            {
                                try
                                {
                                    // Each attempt drops a leftover old copy, moves the current
                                    // one aside, moves the new one in and deletes the old copy.
                                    // Any failure starts the sequence again on the next attempt.
                                    if (System.IO.File.Exists(Path.Combine(destPath, StartupApplicationNameOld)))
                                        System.IO.File.Delete(Path.Combine(destPath, StartupApplicationNameOld));
                                    // a former try may have moved it aside already
                                    if (System.IO.File.Exists(Path.Combine(destPath, StartupApplicationName)))
                                        System.IO.File.Move(Path.Combine(destPath, StartupApplicationName), Path.Combine(destPath, StartupApplicationNameOld));
                                    System.IO.File.Move(Path.Combine(sourcePath, StartupApplicationName), Path.Combine(destPath, StartupApplicationName));
                                    if (System.IO.File.Exists(Path.Combine(destPath, StartupApplicationNameOld)))
                                        System.IO.File.Delete(Path.Combine(destPath, StartupApplicationNameOld));

                                    // RestartArguments already carries each extra argument quoted,
                                    // with a leading space.
                                    Interaction.Shell(Path.Combine(destPath, StartupApplicationName) + @" ""RESTART""" + args.RestartArguments, AppWinStyle.NormalFocus);
                                    try
                                    {
                                        Thread.Sleep(500); // The process might not be stillFullyLoaded so we use this workaround. 
                                        Process.GetCurrentProcess().Kill();
                                    }
                                    catch
                                    {
                                    }
                                    Environment.Exit(0);
                                }
                                catch
                                {
                                }
                                Thread.Sleep(1000);
                                --tries;
                            }
                            new LoginForm(args);

                            // Reached only when all 30 attempts failed.
                            Interaction.MsgBox(Translations.GetCaption("Could not install new WelraTor.exe"), MsgBoxStyle.SystemModal, Translations.GetCaption("Download failed"));
                            return;
                        }
                        break;
                    }
                default:
                    {
                        string dataPath = Application.StartupPath;
                        // A temporary file with a unique name is written and deleted to prove that
                        // the tracer folder is writable.
                        string tempFile = dataPath + @"\Data\Tracer\Temp\" + Guid.NewGuid().ToString() + ".txt";
                        try
                        {
                            System.IO.Directory.CreateDirectory(dataPath + @"\Data\Tracer\Temp");
                            FileStream fs = System.IO.File.Create(tempFile);
                            fs.WriteByte(65);
                            fs.Close();
                            System.IO.File.Delete(tempFile);

                            // dataPath is only extended after the probe succeeds, so the messages
                            // below show the application folder.
                            dataPath = dataPath + @"\Data\Tracer";
                            Utils.StartUpTraceSource.TraceEvent(TraceEventType.Information, 0, StartupApplicationName + " (" +
                                System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString() + ") is starting up...");
                        }
                        catch (IOException)
                        {
                            // Access failures show the localized message with [{Path}] replaced,
                            // ignoring case, and exit with code 0.
                            Interaction.MsgBox(Strings.Replace(Translations.GetCaption("Write not allowed in directory [{Path}].@LF Please change access rights or contact your administrator."), "[{Path}]", dataPath, Compare: CompareMethod.Text), MsgBoxStyle.SystemModal, Translations.GetCaption("Startup error"));
                            Environment.Exit(0);
                        }
                        catch (System.Security.SecurityException)
                        {
                            Interaction.MsgBox(Strings.Replace(Translations.GetCaption("Write not allowed in directory [{Path}].@LF Please change access rights or contact your administrator."), "[{Path}]", dataPath, Compare: CompareMethod.Text), MsgBoxStyle.SystemModal, Translations.GetCaption("Startup error"));
                            Environment.Exit(0);
                        }
                        catch (UnauthorizedAccessException)
                        {
                            Interaction.MsgBox(Strings.Replace(Translations.GetCaption("Write not allowed in directory [{Path}].@LF Please change access rights or contact your administrator."), "[{Path}]", dataPath, Compare: CompareMethod.Text), MsgBoxStyle.SystemModal, Translations.GetCaption("Startup error"));
                            Environment.Exit(0);
                        }
                        catch (Exception ex)
                        {
                            Interaction.MsgBox(ex.Message, MsgBoxStyle.SystemModal);
                            Environment.Exit(0);
                        }

                        // Application.Run without a form keeps the loop running until something
                        // calls Application.Exit or ends the process.
                        LoginForm mainForm = new LoginForm(args);
                        mainForm.Show();
                        Utils.StartUpTraceSource.TraceEvent(TraceEventType.Information, 0, "Running windows loop...");
                        Application.Run();
                        break;
                    }
            }
        }

        /// <summary>
        /// Accepts a certificate only when SslPolicyErrors is None, so name mismatches, chain
        /// errors and missing certificates all fail.
        /// </summary>
        public static bool CertificateValidation(object sender, X509Certificate certificate, X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
        }
    }




    /// <summary>
    /// Reads Environment.GetCommandLineArgs, where index 0 is the executable, so positional
    /// arguments begin at 1.
    /// </summary>
    public class StartUpArguments
    {
        public enum Mode
        {
            Update = 0,
            Restart = 1,
            StartClient = 2
        }

        /// <summary>
        /// Flags match ignoring case. x64 is recognized as a flag but sets nothing.
        /// </summary>
        private const string x64Parameter = "x64";
        private const string x86Parameter = "x86";
        private const string NoDownloadOptimizationParameter = "nodownloadoptimization";
        private const string CertificateParameterPrefix = "certificate:";
        private const string BrowserEmulationPrefix = "browseremulation:";

        public Mode StartUpMode { get; private set; }
        public int UpdateCallerProcessId { get; private set; }
        public string UpdateTargetPath { get; private set; }
        public string RestartArguments { get; private set; }

        /// <summary>
        /// Rebuilds the client flags, for example ' nodownloadoptimization "certificate:abc"',
        /// adding each part only when it applies, so the result is empty by default.
        /// </summary>
        public string ClientArguments { get
        {
            return (DownloadOptimization ? "" : (" " + NoDownloadOptimizationParameter)) +
                    (string.IsNullOrEmpty(LoginCertificate) ? "" : (" \"" + LoginCertificate + "\""));
        } }

        public bool Force32Bit { get; private set; }
        public bool ForceUpdateAssemblies { get; private set; }
        public bool DownloadOptimization { get; private set; }
        public string BrowserEmulation { get; private set; }
        public string LoginCertificate { get; private set; }
        public string StartUpPortal { get; private set; }
        public string StartUpUser { get; private set; }

        /// <summary>
        /// Update mode needs at least exe UPDATE pid targetPath. Otherwise, RESTART or FORCE in
        /// position 1 shifts the positional slots by one, and the next two entries that are not
        /// flags become portal and user. Flags are picked up in any position.
        /// </summary>
        public StartUpArguments(string[] args)
        {
            RestartArguments = string.Empty;
            StartUpMode = Mode.StartClient;
            Force32Bit = false;

            // The number of leading entries left out of RestartArguments; starting at 1 skips the
            // executable.
            int nMandatoryArguments = 1;
            if (args.Length >= 4 && args[1] == "UPDATE")
            {
                StartUpMode = Mode.Update;
                try
                {
                    // A pid that is not an integer leaves UpdateCallerProcessId at 0, which Main
                    // treats as nothing to wait for.
                    UpdateCallerProcessId = Convert.ToInt32(args[2]);
                }
                catch
                {
                }
                UpdateTargetPath = args[3];
                nMandatoryArguments = 4;
            }
            else
            {
                // RESTART and FORCE are both read from args[1], so at most one of them applies.
                if (args.Length > 1 && args[1] == "RESTART")
                {
                    StartUpMode = Mode.Restart;
                    ++nMandatoryArguments;
                }
                if (args.Length > 1 && args[1] == "FORCE")
                {
                    ForceUpdateAssemblies = true;
                    ++nMandatoryArguments;
                }
                // For exe RESTART Portal1 user1 x86, nMandatoryArguments is 2, so StartUpPortal is
                // Portal1 and StartUpUser is user1. A flag in either slot leaves that value null.
                if (nMandatoryArguments < args.Length && !IsKnownParameter(args[nMandatoryArguments]))
                {
                    StartUpPortal = args[nMandatoryArguments];
                }
                if (nMandatoryArguments + 1 < args.Length && !IsKnownParameter(args[nMandatoryArguments + 1]))
                {
                    StartUpUser = args[nMandatoryArguments + 1];
                }

                DownloadOptimization = true;

                // The last certificate: or browseremulation: entry wins. A browseremulation: entry
                // with nothing after the colon is ignored.
                foreach (string arg in args)
                {
                    if (string.Compare(x86Parameter, arg, true) == 0)
                    {
                        Force32Bit = true;
                    }
                    else if (arg.StartsWith(CertificateParameterPrefix, StringComparison.InvariantCultureIgnoreCase))
                    {
                        LoginCertificate = arg;
                    }
                    else if (arg.StartsWith(BrowserEmulationPrefix, StringComparison.InvariantCultureIgnoreCase))
                    {
                        if (arg.Length > BrowserEmulationPrefix.Length)
                        {
                            BrowserEmulation = arg.Substring(BrowserEmulationPrefix.Length);
                        }
                    }
                    else if (string.Compare(NoDownloadOptimizationParameter, arg, true) == 0)
                    {
                        DownloadOptimization = false;
                    }
                }
            }

            // For example, exe RESTART Portal1 x86 gives ' "Portal1" "x86"'. Update mode passes on
            // only the entries after the fourth.
            for (int i = nMandatoryArguments; i < args.Length; ++i)
            {
                RestartArguments += @" """ + args[i] + @"""";
            }
        }

        /// <summary>
        /// A null entry is never a known parameter.
        /// </summary>
        private bool IsKnownParameter(string s)
        {
            if (string.Compare(s, x64Parameter, true) == 0)
                return true;

            if (string.Compare(s, x86Parameter, true) == 0)
                return true;

            if (string.Compare(s, NoDownloadOptimizationParameter, true) == 0)
                return true;

            if (s != null && s.StartsWith(CertificateParameterPrefix, StringComparison.InvariantCultureIgnoreCase))
                return true;

            if (s != null && s.StartsWith(BrowserEmulationPrefix, StringComparison.InvariantCultureIgnoreCase))
                return true;

            return false;
        }
    }
}
