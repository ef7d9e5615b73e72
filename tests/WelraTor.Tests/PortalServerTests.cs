/*
 * Exercises the connection and download code against the portal server running over a temporary
 * root. Each test lays out files with Put and starts the server with Serve, which can also require
 * a user and password. Connections come from Connection, which reads stored credentials from the
 * shared file, so answers saved by one connection reach the next. Modal forms such as the
 * credentials prompt or error boxes are answered through Dialogs.Answer. A second class checks
 * that a portal which is slow but answers keeps its address.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Web.Services.Protocols;
using System.Windows.Forms;
using Nortavex.Startup.WebAppService;
using Nortavex.Stubs;
using Xunit;

namespace Nortavex.Startup.Tests
{
    /// <summary>
    /// WelraTor's network jobs against the portal server stand-in, on a free loopback port and a root that each test lays out.
    /// </summary>
    public class PortalServerTests : IDisposable
    {
        /// <summary>
        /// This constant hides System.Guid inside the class, so new GUIDs are made through the full
        /// name.
        /// </summary>
        const string Guid = "3f2b8c1e-6a4d-4e8b-9c2a-1d5e7f9a0b11";
        readonly string m_Root = Path.Combine(Path.GetTempPath(), "portal-" + System.Guid.NewGuid());
        readonly string m_Url;
        /// <summary>
        /// Shared with CredentialsTests and with the connection class below; Connection loads it on
        /// every call.
        /// </summary>
        internal static readonly string CredentialsFile = Path.Combine(Application.StartupPath, "Data", "Credentials", "tests.dat");
        /// <summary>
        /// Set by Serve, which every test here calls before Dispose stops the server.
        /// </summary>
        PortalServer m_Server;

        public PortalServerTests()
        {
            m_Url = FreeLoopbackUrl();
        }

        internal static string FreeLoopbackUrl()
        {
            // Port 0 lets the system pick a free loopback port. The listener is stopped at once,
            // and only the port number is kept for the server to bind.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string url = "http://localhost:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            return url;
        }

        public void Dispose()
        {
            m_Server.Stop();
            Directory.Delete(m_Root, true);
            // CredentialsFile is already rooted, so combining it with the program folder yields
            // the file itself.
            foreach (var file in new[] { "Portals.xml", "Translations.xml", "Remote_Portals_1.xml", "page.xml", CredentialsFile })
                File.Delete(Path.Combine(Application.StartupPath, file));
            if (Directory.Exists(Path.Combine(Application.StartupPath, "Data", "Objects")))
                Directory.Delete(Path.Combine(Application.StartupPath, "Data", "Objects"), true);
        }

        void Serve(string user = null, string password = null)
        {
            // Given a user and password, the server asks for credentials, and the client then
            // raises the CredentialsForm prompt.
            m_Server = new PortalServer(m_Root, m_Url, user, password);
            m_Server.Start();
        }

        string Put(string path, string content)
        {
            // Paths are relative to the server root, and any missing folders are created.
            var file = Path.Combine(m_Root, path);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, content);
            return file;
        }

        internal static string Local(string path)
        {
            return Path.Combine(Application.StartupPath, path);
        }

        WebAppServiceConnection Connection()
        {
            // Each call builds a new Credentials loaded from the file, so nothing carries over
            // between connections except what was saved.
            var connection = new WebAppServiceConnection { Credentials = new Credentials(CredentialsFile) };
            connection.Credentials.Load();
            return connection;
        }

        [Fact]
        public void AddingPortalsMergesThePortalsOfTheServerEntered()
        {
            // Passing the server URL as the configuration's first value makes it the startup URL
            // that is checked at the end.
            Put("download/Update_Portals.xml", PortalConfigurationsTests.ConfigurationXml(m_Url, PortalConfigurationsTests.PortalXml(Guid, "Demo", m_Url)));
            Serve();
            var configurations = new PortalConfigurations();
            var dialog = new AddPortal(Connection(), configurations);
            // The answer fills in the address and presses OK inside the dialog loop that
            // ShowDialog starts below.
            Dialogs.Answer<AddPortal>(form =>
            {
                form.Controls["TextBoxAddress"].Text = m_Url;
                ((Button)form.Controls["ButtonOK"]).PerformClick();
            });

            Assert.Equal(DialogResult.OK, dialog.ShowDialog());
            Assert.Equal(Guid, dialog.AddedPortalGuid);
            Assert.Equal("Demo", configurations.PortalGuidLookup[Guid].Name);
            Assert.Equal(m_Url, configurations.StartupURL);
            // The merge leaves no downloaded remote list behind in the program folder.
            Assert.False(File.Exists(Local("Remote_Portals_1.xml")));
        }

        [Fact]
        public void SelectingAPortalTestsItAndFetchesItsLogo()
        {
            Put("Data/Objects/" + Guid + "/portal_logo.gif", "GIF89a");
            Serve();
            var connection = Connection();
            var portal = new PortalInfo(Guid, "Demo", m_Url);
            connection.Test(portal);
            // The file lands under the program folder at the same relative path it has on the
            // server.
            connection.DownloadFile(portal, "/Data/Objects/" + Guid + "/portal_logo.gif");
            Assert.Equal("GIF89a", File.ReadAllText(Local("Data/Objects/" + Guid + "/portal_logo.gif")));

            // a portal that the server does not hold is reported, not thrown
            bool reported = false;
            Dialogs.Answer<Form>(form => { reported = true; form.Close(); });
            // The unknown portal produces a message box, which the answer closes; Test then
            // returns instead of throwing.
            connection.Test(new PortalInfo(System.Guid.NewGuid().ToString(), "Gone", m_Url));
            Assert.True(reported);
        }

        [Fact]
        public void TestingAPortalTriesItsAddressAgainAfterCredentialsAndFailsWhenNoAddressAnswers()
        {
            Put("Data/Objects/" + Guid + "/portal_logo.gif", "GIF89a");
            Serve("alice", "s3cret");
            var portal = new PortalInfo(Guid, "Demo", m_Url);
            // The alternative address is one the test expects no answer from. After the
            // credentials prompt, the first address must be tried again and kept as current rather
            // than failing over.
            portal.AddAlternativeURL("http://localhost:1/");
            Dialogs.Answer<CredentialsForm>(form =>
            {
                form.Controls["UserName"].Text = "alice";
                form.Controls["Password"].Text = "s3cret";
                form.DialogResult = DialogResult.OK;
            });
            Connection().Test(portal);
            Assert.Equal(m_Url, portal.CurrentURL);

            // With only the address that does not answer, Test gives up with
            // BW2ConnectFailedException.
            Assert.Throws<BW2ConnectFailedException>(() => Connection().Test(new PortalInfo(Guid, "Demo", "http://localhost:1/")));
        }

        [Fact]
        public void DownloadFileAnswersNotFoundNotModifiedTheExeFallbackAndErrorPages()
        {
            Put("download/Translations.xml", "<translations/>");
            Put("bin/Client.e_x_e_", "client");
            Put("download/page.html", "<html><body><p>Proxy says no</p></body></html>");
            Serve();
            var connection = Connection();

            // A missing file surfaces as a WebException.
            Assert.Throws<WebException>(() => connection.DownloadFile(m_Url + "download/missing.xml", Local("missing.xml")));
            Assert.True(connection.DownloadFile(m_Url + "download/Translations.xml", Local("Translations.xml")));
            // Downloading an unchanged file a second time returns false.
            Assert.False(connection.DownloadFile(m_Url + "download/Translations.xml", Local("Translations.xml")));
            // The server holds only Client.e_x_e_, yet a request for Client.exe must return that
            // file's content.
            Assert.True(connection.DownloadFile(m_Url + "bin/Client.exe", Local("Data/Objects/Client.exe")));
            Assert.Equal("client", File.ReadAllText(Local("Data/Objects/Client.exe")));

            string pageText = null;
            // An HTML body in place of the expected file is shown in an ErrorPage, whose text is
            // captured before it closes, and the download still throws.
            Dialogs.Answer<ErrorPage>(page => { pageText = page.ErrorText; page.Close(); });
            Assert.Throws<WebException>(() => connection.DownloadFile(m_Url + "download/page.html", Local("page.xml")));
            Assert.Contains("Proxy says no", pageText);
        }

        [Fact]
        public void CredentialsAskedForOnceAnswerTheNextConnection()
        {
            Put("download/Update_Portals.xml", "<Configuration/>");
            Serve("alice", "s3cret");
            Dialogs.Answer<CredentialsForm>(form =>
            {
                form.Controls["UserName"].Text = "alice";
                form.Controls["Password"].Text = "s3cret";
                form.DialogResult = DialogResult.OK;
            });
            // The first connection prompts, and the answer is stored in the credentials file.
            Assert.NotNull(Connection().DownloadUpdatePortalXml(m_Url));

            bool asked = false;
            // Any prompt would be cancelled and recorded, so the second connection must succeed
            // from the stored credentials without prompting.
            Dialogs.Answer<CredentialsForm>(form => { asked = true; form.DialogResult = DialogResult.Cancel; });
            Assert.NotNull(Connection().DownloadUpdatePortalXml(m_Url));
            Assert.False(asked);
        }

        [Fact]
        public void LoggingInFetchesTheClientFilesAndKeepsThemInStep()
        {
            // Twelve client files, with the last one (index 11) in a Lib subfolder, so subfolders
            // must be mirrored too.
            for (int i = 0; i < 12; i++)
                Put("Data/Objects/" + Guid + "/Assemblies/" + (i == 11 ? "Lib/" : "") + "File" + i + ".dll", "version 1 of " + i);
            Serve();
            var portal = new PortalInfo(Guid, "Demo", m_Url);
            var ws = new BW2WebAppService();
            string assemblies = Local("Data/Objects/" + Guid + "/Assemblies/");

            // The first run fetches every file, including the one under Lib.
            new ClientDownloader().UpdateAssemblies(ws, "", portal, true);
            Assert.Equal("version 1 of 11", File.ReadAllText(assemblies + "Lib/File11.dll"));
            var versions = new List<string>();
            // versions.txt holds pairs of length-prefixed strings, a server path and then a
            // version, one pair per file, so twelve pairs are read.
            using (var r = new BinaryReader(File.OpenRead(assemblies + "versions.txt")))
                while (r.BaseStream.Position < r.BaseStream.Length)
                    versions.Add(r.ReadString() + " " + r.ReadString());
            Assert.Equal(12, versions.Count);
            Assert.Contains(versions, v => v.StartsWith("/Data/Objects/" + Guid + "/Assemblies/File0.dll "));

            // unchanged files are not fetched again, changed ones are, and files gone from the server go
            File.WriteAllText(assemblies + "File0.dll", "kept");
            // A local edit alone does not trigger a fetch, as File0 shows, while the server's
            // change to File1 and the removal of File2 do.
            Put("Data/Objects/" + Guid + "/Assemblies/File1.dll", "version 2 of 1");
            File.Delete(Path.Combine(m_Root, "Data/Objects/" + Guid + "/Assemblies/File2.dll"));
            new ClientDownloader().UpdateAssemblies(ws, "", portal, false);
            Assert.Equal("kept", File.ReadAllText(assemblies + "File0.dll"));
            Assert.Equal("version 2 of 1", File.ReadAllText(assemblies + "File1.dll"));
            Assert.False(File.Exists(assemblies + "File2.dll"));

            // An unknown portal makes the service throw a SoapException.
            Assert.Throws<SoapException>(() => new ClientDownloader().UpdateAssemblies(ws, "", new PortalInfo(System.Guid.NewGuid().ToString(), "Gone", m_Url), true));
        }

        [Fact]
        public void TheStartupStaysWhenTheServerHasNoNewerWelraTor()
        {
            Put("download/Portals.xml", "<Configuration/>");
            Put("download/Translations.xml", "<translations/>");
            Serve();
            // The startup program itself is addressed as a portal with the empty GUID.
            var startup = new PortalInfo(System.Guid.Empty.ToString(), "StartUp", m_Url);
            var ws = new BW2WebAppService();

            // With no WelraTor.exe on the server, the check returns true and still fetches
            // Translations.xml.
            Assert.True(new ClientDownloader().CheckForUpdateStartup(startup, Connection(), ws, false, false, ""));
            Assert.True(File.Exists(Local("Translations.xml")));

            string exe = Put("bin/WelraTor.exe", "older");
            // The server copy gets a timestamp far in the past, so it is not newer, and no bin_dld
            // download folder is created.
            File.SetLastWriteTimeUtc(exe, new DateTime(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc));
            Assert.True(new ClientDownloader().CheckForUpdateStartup(startup, Connection(), ws, false, false, ""));
            Assert.False(Directory.Exists(Local("bin_dld")));
        }
    }

    public class WebAppServiceConnectionTests
    {
        [Fact]
        public void APortalThatAnswersAfterAMomentIsNotFailedOver()
        {
            string url = PortalServerTests.FreeLoopbackUrl();
            var listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            // The request is accepted on a worker thread and answered after 100 ms.
            System.Threading.ThreadPool.QueueUserWorkItem(_ =>
            {
                var context = listener.GetContext();
                System.Threading.Thread.Sleep(100);
                context.Response.Close();
            });
            var portal = new PortalInfo(System.Guid.NewGuid().ToString(), "Slow", url);
            portal.AddAlternativeURL("http://localhost:1/");

            // Test must keep the first URL rather than switch to the alternative address.
            new WebAppServiceConnection { Credentials = new Credentials(PortalServerTests.CredentialsFile) }.Test(portal);
            listener.Close();
            Assert.Equal(url, portal.CurrentURL);
        }
    }
}
