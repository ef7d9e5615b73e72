/*
 * Tests pin down how StartUpArguments reads a command line whose first element is the executable
 * name. An optional leading mode word (UPDATE, RESTART, FORCE) comes first, then portal and user
 * by position. Option words are recognised anywhere and never count as portal or user. Text passed
 * on to a restarted process or to the client is expected as one string, each piece led by a space.
 */
using Xunit;

namespace Nortavex.Startup.Tests
{
    public class StartUpArgumentsTests
    {
        /// <summary>
        /// A GUID-shaped portal value, used as a positional argument and expected back in quotes in
        /// RestartArguments.
        /// </summary>
        const string Portal = "3f2b8c1e-6a4d-4e8b-9c2a-1d5e7f9a0b11";

        [Fact]
        public void UpdateTakesTheCallerAndTargetAndHandsTheRestOn()
        {
            // For UPDATE the two values after the mode are taken as caller process id and target
            // path. The portal and user after them are forwarded instead of being read.
            var args = new StartUpArguments(new[] { "WelraTor.exe", "UPDATE", "4711", "/opt/welrator", Portal, "bob" });
            Assert.Equal(StartUpArguments.Mode.Update, args.StartUpMode);
            Assert.Equal(4711, args.UpdateCallerProcessId);
            Assert.Equal("/opt/welrator", args.UpdateTargetPath);
            // Each forwarded value is expected as a space plus the value in double quotes: portal
            // and bob give ` "<portal>" "bob"`.
            Assert.Equal(" \"" + Portal + "\" \"bob\"", args.RestartArguments);
            Assert.Null(args.StartUpPortal);
        }

        [Fact]
        public void RestartAndForceComeBeforePortalAndUser()
        {
            var restart = new StartUpArguments(new[] { "WelraTor.exe", "RESTART", Portal, "bob" });
            Assert.Equal(StartUpArguments.Mode.Restart, restart.StartUpMode);
            Assert.Equal(Portal, restart.StartUpPortal);
            Assert.Equal("bob", restart.StartUpUser);
            Assert.Equal(" \"" + Portal + "\" \"bob\"", restart.RestartArguments);

            // FORCE has no mode of its own. It yields StartClient with ForceUpdateAssemblies set,
            // and with only a portal given the user stays null.
            var force = new StartUpArguments(new[] { "WelraTor.exe", "FORCE", Portal });
            Assert.Equal(StartUpArguments.Mode.StartClient, force.StartUpMode);
            Assert.True(force.ForceUpdateAssemblies);
            Assert.Equal(Portal, force.StartUpPortal);
            Assert.Null(force.StartUpUser);
        }

        [Fact]
        public void OptionsAreNeitherPortalNorUserAndReachTheClient()
        {
            var plain = new StartUpArguments(new[] { "WelraTor.exe" });
            Assert.True(plain.DownloadOptimization);
            // Without options the client arguments are an empty string, not null.
            Assert.Equal("", plain.ClientArguments);

            var args = new StartUpArguments(new[] { "WelraTor.exe", "X86", "nodownloadoptimization", "certificate:CN=alice", "browseremulation:11000" });
            Assert.Equal(StartUpArguments.Mode.StartClient, args.StartUpMode);
            Assert.Null(args.StartUpPortal);
            Assert.Null(args.StartUpUser);
            Assert.True(args.Force32Bit);
            Assert.False(args.DownloadOptimization);
            Assert.Equal("certificate:CN=alice", args.LoginCertificate);
            Assert.Equal("11000", args.BrowserEmulation);
            // Only some options reach the client. X86 and browseremulation are left out,
            // nodownloadoptimization goes bare, and the certificate option is quoted.
            Assert.Equal(" nodownloadoptimization \"certificate:CN=alice\"", args.ClientArguments);
        }
    }
}
