/*
 * Keeps the startup executable and a portal's client files current with the server.
 * CheckForUpdateStartup tests the portal and fetches translations. If fetching the startup
 * executable then succeeds, it saves the file in bin_dld, starts it from there with an UPDATE
 * argument, and ends this process. UpdateAssemblies compares a local versions.txt with the
 * server's file list and downloads the differing files, either serially or in parallel batches. It
 * then deletes files the server no longer lists and rewrites versions.txt. Progress reaches
 * listeners through ProgressChanged with translated captions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Collections.Specialized;
using System.IO;
using System.Reflection;
using Microsoft.VisualBasic;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using System.ComponentModel;
using System.IO.Compression;

using Nortavex.Startup.WebAppService;

namespace Nortavex.Startup
{
    class ClientDownloader
    {
        /// <summary>
        /// Raised with a percentage and an already translated caption. Handlers run on the raising
        /// thread, which in the parallel path of UpdateAssemblies is the thread waiting on the
        /// download tasks.
        /// </summary>
        public event System.EventHandler<ProgressChangedEventArgs> ProgressChanged;

        const string StartupApplicationName = "WelraTor.exe";

        /// <summary>
        /// The delegate is copied before the null test, so a handler removed on another thread
        /// between the test and the call cannot leave a null to invoke. Text is translated only
        /// when someone is listening.
        /// </summary>
        void OnProgressChanged(int percent, string text)
        {
            var p = ProgressChanged;
            if(p != null)
            {
                text = Translations.GetCaption(text);
                p(this, new ProgressChangedEventArgs(percent, text));
            }
        }

        /// <summary>
        /// Returns false only when the user picks Abort, or No on the certificate prompt. Every
        /// other exit returns true: a null portal, a cancelled connection, Ignore, Yes, and a
        /// finished check. When the startup executable is fetched, the method does not return; it
        /// starts the copy and ends the process. restarting stops right after translations are
        /// fetched. forceUpdate leaves the local timestamp null.
        /// </summary>
        internal bool CheckForUpdateStartup(PortalInfo startUpPortal, WebAppServiceConnection connection, WebAppService.BW2WebAppService ws, bool restarting, bool forceUpdate, string additionalArguments)
        {
            if (startUpPortal == null)
            {
                Utils.StartUpTraceSource.TraceEvent(TraceEventType.Warning, 1, "Local startup version not updating...");
                return true;
            }
            OnProgressChanged(0, "Checking connection with the selected portal....");

            //check portal availability
            retry:
            try
            {
                // Every exception from the test lands in one of the handlers below. Retry jumps
                // back to the label and repeats the test, so the loop lasts as long as the user
                // keeps choosing Retry.
                connection.Test(startUpPortal, "download/Portals.xml");
            }
            catch (BW2ConnectFailedCancelException)
            {
                // A cancelled connection lets startup continue without any update. This handler
                // must precede the BW2ConnectFailedException handler, which would otherwise catch
                // it.
                return true;
            }
            catch (BW2ConnectFailedException)
            {
                var choice = Interaction.MsgBox(Translations.GetCaption("Server not reachable. @LF Do you want to retry to connect?"), MsgBoxStyle.AbortRetryIgnore | MsgBoxStyle.Critical | MsgBoxStyle.SystemModal, Translations.GetCaption("Connection failed"));
                if (choice == MsgBoxResult.Abort)
                    return false;
                else if (choice == MsgBoxResult.Ignore)
                    return true;
                goto retry;
            }
            catch (System.Net.WebException ex)
            {
                // Timeouts and other web errors offer Abort, Retry or Ignore. A certificate
                // failure offers Yes or No, with No as the default, and Yes continues as if the
                // test had passed. Only Retry reaches the goto.
                if (ex.Status == System.Net.WebExceptionStatus.Timeout)
                {
                    var choice = Interaction.MsgBox(Translations.GetCaption("Server timed out.@LF Do you want to retry?"), MsgBoxStyle.AbortRetryIgnore | MsgBoxStyle.Critical | MsgBoxStyle.SystemModal, Translations.GetCaption("Connection timed out"));
                    if (choice == MsgBoxResult.Abort)
                        return false;
                    else if (choice == MsgBoxResult.Ignore)
                        return true;
                }
                else if (ex.Status == System.Net.WebExceptionStatus.TrustFailure)
                {
                    var choice = Interaction.MsgBox(Translations.GetCaption("Trust Failure. The certificate can't be validated.@LF Do you want connect anyway?"), MsgBoxStyle.YesNo | MsgBoxStyle.Critical | MsgBoxStyle.DefaultButton2 | MsgBoxStyle.SystemModal, Translations.GetCaption("Trust Failure"));
                    if (choice == MsgBoxResult.No)
                        return false;
                    else if (choice == MsgBoxResult.Yes)
                        return true;
                }
                else
                {
                    var choice = Interaction.MsgBox("Server returned an error.\r\n" + ex.Message + "\r\nDo you want to retry?", MsgBoxStyle.AbortRetryIgnore | MsgBoxStyle.Critical | MsgBoxStyle.SystemModal, Translations.GetCaption("Connection error"));
                    if (choice == MsgBoxResult.Abort)
                        return false;
                    else if (choice == MsgBoxResult.Ignore)
                        return true;
                }
                goto retry;
            }
            catch (Exception ex)
            {
                var choice = Interaction.MsgBox("Server returned an error.\r\n" + ex.Message + "\r\nDo you want to retry?", MsgBoxStyle.AbortRetryIgnore | MsgBoxStyle.Critical | MsgBoxStyle.SystemModal, Translations.GetCaption("Connection error"));
                if (choice == MsgBoxResult.Abort)
                    return false;
                else if (choice == MsgBoxResult.Ignore)
                    return true;
                goto retry;
            }

            OnProgressChanged(0, "Checking for the startup updates...");
            // Staging folder under the startup folder. The finally block removes it whenever the
            // method returns or throws.
            string updateSourceFolder = Path.Combine(Application.StartupPath, "bin_dld");
            try
            {
                //only one startup file, just check if we have to download it:
                //we can't check size, because the actual file and downloaded file are compressed differently

                object localLastWriteTimeUtc = null;

                //has no argument about last write time, so it wil always downoad
                try
                {
                    // A failure here is swallowed, so a missing or unreachable translations file
                    // never blocks the update check.
                    connection.DownloadFile(startUpPortal.CurrentURL + "/download/Translations.xml", Application.StartupPath + "/Translations.xml", "", null, 0, true);
                }
                catch (Exception) { /*nothing*/ }

                if (restarting)
                {
                    //Allows the update bootstrapper to update itself...
                    return true;
                }

                if (forceUpdate == false)
                {
                    //lets check file write time:
                    try
                    {
                        // The running assembly's last write time serves as the local version
                        // stamp. If it cannot be read, the stamp stays null.
                        localLastWriteTimeUtc = File.GetLastWriteTimeUtc(Assembly.GetExecutingAssembly().Location);
                    }
                    catch
                    {
                        localLastWriteTimeUtc = null;
                    }
                }

                bool downloaded = false;
                ws.Url = startUpPortal.CurrentURL + "/io.asmx";
                try
                {
                    // Convert.ToDateTime(null) gives DateTime.MinValue, which is what gets sent
                    // when forceUpdate is set or the time could not be read. dt goes by ref, and
                    // whatever value comes back becomes the staged file's write time.
                    var dt = Convert.ToDateTime(localLastWriteTimeUtc);
                    byte[] data = ws.DownloadFile("bin/WelraTor.exe", ref dt);

                    if (Directory.Exists(updateSourceFolder) == false)
                    {
                        Directory.CreateDirectory(updateSourceFolder);
                    }

                    File.WriteAllBytes(Path.Combine(updateSourceFolder, StartupApplicationName), data);

                    File.SetLastWriteTimeUtc(Path.Combine(updateSourceFolder, StartupApplicationName), dt);

                    // Web and IO errors leave downloaded false, so startup carries on with the
                    // current executable.
                    downloaded = true;
                }
                catch (System.Net.WebException)
                {
                }
                catch (IOException)
                {
                }
                if (downloaded)
                {
                    // The staged copy receives "UPDATE", this process's id, the quoted startup
                    // folder, and then additionalArguments. After that, this process sleeps one
                    // second and kills itself. Environment.Exit runs only if Kill returns or
                    // throws.
                    OnProgressChanged(0, "Restarting Login form...");

                    //Note: Attempting to Update here would most likely fail, because we are running inside the folder that is suppossed to be updated
                    //so, we rerun the same executable from update folder, and force it to crash
                    //this way our current executable releases the lock on the folder of update target, so that it can be replaced

                    //As an optimization, told the new executable to do an update without checking again

                    Interaction.Shell(
                        Path.Combine(updateSourceFolder, StartupApplicationName) +
                        " \"" + "UPDATE" + "\" " +
                        Convert.ToString(Process.GetCurrentProcess().Id) + " " +
                        "\"" + Application.StartupPath + "\"" + " " + additionalArguments, AppWinStyle.MinimizedFocus);

                    try
                    {
                        //this will fail, probably, but we dont need exit code here
                        System.Threading.Thread.Sleep(1000);
                        Process.GetCurrentProcess().Kill();
                    }
                    catch { }
                    //For some reason shut down is not the same as environment exit code 0
                    //CLR_E_PROCESS_KILLED: Unhandled Exception: System.ExecutionEngineException: Unhandled exception

                    Environment.Exit(0);
                }
            }
            finally
            {
                //cleanup


                if (Directory.Exists(updateSourceFolder))
                    Directory.Delete(updateSourceFolder, true);
            }

            OnProgressChanged(0, "Checking completed.");
            return true;
        }

        private const int ProgressRefreshPeriod = 500;
        /// <summary>
        /// With a 500 ms period this is (1000 / 500) * 60 * 2 = 240 wait cycles, which is two
        /// minutes without any file finishing. The division is integer division, so a period above
        /// 1000 would make it zero.
        /// </summary>
        private const int MaxRefreshCyclesWithoutProgress = (1000 / ProgressRefreshPeriod) * 60 * 2; //2 minutes;

        /// <summary>
        /// Counts files finished by the parallel workers. It is raised with Interlocked.Increment
        /// and read by the waiting thread for progress and stall detection.
        /// </summary>
        int m_DownloadedAssembliesCounter;

        /// <summary>
        /// The path argument is replaced by the startup folder, so the caller's value has no
        /// effect. The result is a case-insensitive map from a file key to its version string. A
        /// file key is the path relative to the startup folder with a leading '/'. Entries come
        /// first from versions.txt, dropping any whose file is gone. Then any file found in the
        /// folder but not in the list is added as "unknown".
        /// </summary>
        Hashtable ReadLocalVersions(string path, PortalInfo portal)
        {
            //get startup path
            path = Application.StartupPath;
            var partialAssembliesPath = "/Data/Objects/" + portal.PortalGuid + "/Assemblies";

            var localVersions = CollectionsUtil.CreateCaseInsensitiveHashtable();

            //read assembly versions     
            FileStream fs = null;
            BinaryReader r = null;
            try
            {
                fs = File.Open(path + partialAssembliesPath + "/versions.txt", FileMode.Open, FileAccess.Read);
                r = new BinaryReader(fs);
                // versions.txt is read as pairs of length-prefixed strings (key, version) until
                // EndOfStreamException ends the loop. Any other error also ends reading, and the
                // pairs read so far are kept.
                while (true)
                {
                    var key = r.ReadString();
                    localVersions[key] = r.ReadString();
                    // The key is removed in lower case, which the case-insensitive table matches
                    // to the same entry.
                    if (!File.Exists(Application.StartupPath + key))
                        localVersions.Remove(key.ToLower());
                }
            }
            catch (System.IO.EndOfStreamException)
            {

            }
            catch (System.Exception)
            {
                //No versions found
            }
            finally
            {
                if (r != null)
                {
                    r.Close();
                }
                if (fs != null)
                {
                    fs.Close();
                }
            }

            //build a list of all file in a client parent folder
            try
            {
                foreach (var file in System.IO.Directory.GetFiles(path + partialAssembliesPath))
                {
                    // Example: C:\App/Data/Objects/g/Assemblies\a.dll, minus the startup path and
                    // with backslashes turned into slashes, gives
                    // /Data/Objects/g/Assemblies/a.dll.
                    var key = Strings.Replace(file.Substring(path.Length), @"\", "/", 1, -1, CompareMethod.Binary);
                    // FileInfo takes the file name from the relative key, so versions.txt itself
                    // is never added. If the folder is missing, the error is swallowed and the
                    // table stays as read.
                    if (!localVersions.ContainsKey(key) && new System.IO.FileInfo(key).Name.ToLower() != "versions.txt")
                        //version tag for file is lost (due to deleted file list - clear cache)
                        localVersions.Add(key, "unknown");
                }
            }
            catch
            {
            }
            return localVersions;
        }

        /// <summary>
        /// Downloads every file the server lists for the portal whose version differs from the
        /// local one. Each entry is removed from localVersions once handled, so whatever is left
        /// afterwards is a local file the server no longer lists, and it is deleted. With
        /// optimizedDownloader, files are requested compressed, in batches of 10, each batch on its
        /// own long-running task. Otherwise all files are handled in order on this thread.
        /// </summary>
        internal void UpdateAssemblies(WebAppService.BW2WebAppService ws, string path, PortalInfo portal, bool optimizedDownloader)
        {
            ws.Url = portal.CurrentURL + "/io.asmx";
            OnProgressChanged(0, "Collecting local assembly information...");
            var localVersions = ReadLocalVersions(path, portal);

            OnProgressChanged(0, "Requesting assemblies from the server...");

            var pguid = portal.PortalGuid.ToLower();

            var dfis = ws.DownloadFileDataPrepare(false, pguid);

            // Example: 25 files with optimizedDownloader give batches starting at 0, 10 and 20,
            // which is three tasks handling 10, 10 and 5 files. Ten files or fewer take the serial
            // path even when optimized.
            int numberOfObjectsPerRequest = optimizedDownloader ? 10 : dfis.Length;

            m_DownloadedAssembliesCounter = 0;

            if (numberOfObjectsPerRequest >= dfis.Length)
            {
                for (var i = 0; i <= dfis.Length - 1; i++)
                {
                    string filename = dfis[i].Filename;
                    string version = Convert.ToString(localVersions[filename]);
                    Path.GetFileName(filename);

                    DownloadFileInfo(ws, pguid, dfis[i], version, optimizedDownloader);

                    localVersions.Remove(filename);

                    // Progress is computed from i after file i is handled. For 4 files it reports
                    // 0, 25, 50 and 75.
                    OnProgressChanged((int)(Convert.ToDouble(i) / dfis.Length * 100.0), string.Format("Assembly {0}/{1}", i, dfis.Length));
                }
            }
            else
            {
                List<Task> pending = new List<Task>();
                for (int i = 0; i <= dfis.Length - 1; i += numberOfObjectsPerRequest)
                {
                    // start is copied so each lambda captures its own batch offset instead of the
                    // loop variable shared by every iteration.
                    var start = i;
                    Task t = new Task(
                        () => DownloadFileInfos(ws, pguid, dfis, localVersions, start, numberOfObjectsPerRequest, optimizedDownloader), TaskCreationOptions.LongRunning);
                    pending.Add(t);
                    t.Start();
                }
                //wait for all to complete

                //We need to wait with some periodic refresh of progress just in case the download actually fails

                var cyclesLeft = MaxRefreshCyclesWithoutProgress;
                var lastCount = m_DownloadedAssembliesCounter;
                // WaitAll returns true once every task is done, which ends the loop. Otherwise,
                // every 500 ms progress is reported and cyclesLeft drops by one. The count resets
                // to 240 whenever the counter has moved since the last check.
                while (!Task.WaitAll(pending.ToArray(), ProgressRefreshPeriod) && --cyclesLeft > 0)
                {
                    OnProgressChanged((int)(Convert.ToDouble(m_DownloadedAssembliesCounter) / dfis.Length * 100.0), string.Format("Assembly {0}/{1}", m_DownloadedAssembliesCounter, dfis.Length));
                    if (lastCount < m_DownloadedAssembliesCounter)
                    {
                        cyclesLeft = MaxRefreshCyclesWithoutProgress;
                        lastCount = m_DownloadedAssembliesCounter;
                    }
                }

                // cyclesLeft reaches zero only when the loop stops on the stall count. A wait that
                // completes short-circuits before the decrement.
                if (cyclesLeft == 0)
                {
                    throw new TimeoutException("Failed to download assemblies within a predefined time inverval");
                }
            }          

            //delete any assemblies that are no longer needed
            foreach (DictionaryEntry de in localVersions)
            {
                // Keys begin with '/', so appending a key to the startup folder forms its full
                // path.
                File.Delete(Application.StartupPath + Convert.ToString(de.Key));
            }

            ///store updated versions
            var verFile = Path.Combine(Application.StartupPath, "Data/Objects/" + pguid + "/Assemblies/versions.txt");
            Utils.AssertPathExists(verFile, true);            


            // Rewrites the same string pairs that ReadLocalVersions reads, taken from the server's
            // list. A file whose download returned no data is written with its local version,
            // because DownloadFileInfo leaves that value in dfi.Version.
            using (var w = new BinaryWriter(File.Open(verFile, FileMode.Create, FileAccess.Write)))
            {
                for (var i = 0; i <= dfis.GetUpperBound(0); i++)
                {
                    w.Write(dfis[i].Filename);
                    w.Write(dfis[i].Version);
                }

                w.Flush();
            }
        }

        //ws must be prepared to work
        //this method checks if it needs update,,. if yes, will update, otherwise will just return
        private void DownloadFileInfo(WebAppService.BW2WebAppService ws, string pguid, WebAppService.DownloadFileInfo dfi, string localVersion, bool compress)
        {
            // A null local version becomes "", so a server version of "" counts as already
            // current.
            if (localVersion == null)
            {
                localVersion = "";
            }
            if (dfi.Version == localVersion)
                return; //already up to date

            var serverVersion = dfi.Version;
            // The request carries the local version in dfi.Version. The server version is restored
            // only when data comes back.
            dfi.Version = localVersion;
            if (compress)
                dfi.CompressionMode = 1;
            var data = ws.DownloadFileData(pguid, dfi);



            if (data != null)
            {
                var filename = dfi.Filename;
                // A rooted name such as /Data/x.dll loses its first character. Otherwise
                // Path.Combine would return the rooted name alone instead of placing it under the
                // startup folder.
                if (Path.IsPathRooted(filename))
                    filename = filename.Substring(1);
                filename = Path.Combine(Application.StartupPath, filename);
                Utils.AssertPathExists(filename, true);
                // 31 and 139 are the gzip header bytes 0x1F 0x8B. Data without them is written as
                // is, even when compression was requested.
                if (compress && data.Length > 2 && data[0] == 31 && data[1] == 139)
                {
                    //If optimzation was applied, file is gzipped
                    using (var ms = new FileStream(filename, FileMode.Create))
                    using (var gz = new GZipStream(new MemoryStream(data), CompressionMode.Decompress))
                    {
                        gz.CopyTo(ms);
                    }
                }
                else
                {
                    //If no optimization was applied, file is raw binary
                    File.WriteAllBytes(filename, data);
                }                
                dfi.Version = serverVersion;
            }
        }

        /// <summary>
        /// Runs on a worker task for dfis[start] up to, but not including, start + count, capped at
        /// the array length. Removals from the shared localVersions are locked. The counter is
        /// raised even when a file needed no download.
        /// </summary>
        void DownloadFileInfos(WebAppService.BW2WebAppService ws, string pguid, WebAppService.DownloadFileInfo[] dfis, Hashtable localVersions, int start, int count, bool compressed)
        {
            for (var i = start; i < Math.Min(dfis.Length, start + count); i++)
            {
                string filename = dfis[i].Filename;
                string version = Convert.ToString(localVersions[filename]);
                Path.GetFileName(filename);

                DownloadFileInfo(ws, pguid, dfis[i], version, compressed);

                lock (localVersions)
                {
                    localVersions.Remove(filename);
                }
                System.Threading.Interlocked.Increment(ref m_DownloadedAssembliesCounter);
            }
        }
    }
}
