/*
 * Checks that the credentials prompt keeps what the user answers for an address and writes it to
 * the shared credentials file. Dispose deletes that file after each test. Each test queues a
 * dialog answer with Dialogs.Answer before making the prompt call that shows the form.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace Nortavex.Startup.Tests
{
    public class CredentialsTests : IDisposable
    {
        /// <summary>
        /// Shared with PortalServerTests. Deleting it in Dispose keeps one test's stored answers
        /// out of the next test.
        /// </summary>
        readonly string m_File = PortalServerTests.CredentialsFile;

        public void Dispose()
        {
            File.Delete(m_File);
        }

        [Fact]
        public void ACancelledPromptGivesNoCredentials()
        {
            var uri = new Uri("http://localhost:8089/");
            var credentials = new Credentials(m_File);
            Dialogs.Answer<CredentialsForm>(form => form.DialogResult = DialogResult.Cancel);
            Assert.False(credentials.PromptForUserCredentials(uri, "Basic", "Portal"));
            Assert.Null(credentials.GetCredentials().GetCredential(uri, "Basic"));
        }

        [Fact]
        public void NewCredentialsForAnAddressReplaceTheStoredOnes()
        {
            var uri = new Uri("http://localhost:8089/Portal/");
            // Each pass builds a fresh Credentials from the file, so the second pass's prompt
            // replaces what the first pass stored for the same address. The header names two
            // schemes, and the stored answer must serve Digest as well.
            foreach (var password in new[] { "old", "new" })
            {
                var credentials = new Credentials(m_File);
                credentials.Load();
                Dialogs.Answer<CredentialsForm>(form =>
                {
                    form.Controls["UserName"].Text = "alice";
                    form.Controls["Password"].Text = password;
                    form.DialogResult = DialogResult.OK;
                });
                Assert.True(credentials.PromptForUserCredentials(uri, "Basic, Digest", "Portal"));
                Assert.Equal(password, credentials.GetCredentials().GetCredential(uri, "Digest").Password);
            }

            // A fresh instance knows only what is in the file. Both checks therefore show that the
            // prompt itself saved the newer password for both schemes, with no separate save call.
            var stored = new Credentials(m_File);
            stored.Load();
            Assert.Equal("new", stored.GetCredentials().GetCredential(uri, "Basic").Password);
            Assert.Equal("new", stored.GetCredentials().GetCredential(uri, "Digest").Password);
        }
    }
}
