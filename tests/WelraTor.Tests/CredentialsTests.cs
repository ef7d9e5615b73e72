using System;
using System.IO;
using System.Net;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace Nortavex.Startup.Tests
{
    public class CredentialsTests : IDisposable
    {
        readonly string m_File = PortalServerTests.CredentialsFile;

        public void Dispose()
        {
            File.Delete(m_File);
        }

        [Fact]
        public void PromptedCredentialsAreSavedEncryptedAndLoadedByANewInstance()
        {
            var uri = new Uri("http://localhost:8089/");
            Dialogs.Answer<CredentialsForm>(form =>
            {
                form.Controls["UserName"].Text = "alice";
                form.Controls["Password"].Text = "s3cret-word";
                form.DialogResult = DialogResult.OK;
            });
            Assert.True(new Credentials(m_File).PromptForUserCredentials(uri, "Basic", "Portal"));
            Assert.DoesNotContain("s3cret-word", Encoding.UTF8.GetString(File.ReadAllBytes(m_File)));

            var loaded = new Credentials(m_File);
            loaded.Load();
            NetworkCredential credential = loaded.GetCredentials().GetCredential(uri, "Basic");
            Assert.Equal("alice", credential.UserName);
            Assert.Equal("s3cret-word", credential.Password);

            Dialogs.Answer<CredentialsForm>(form => form.DialogResult = DialogResult.Cancel);
            Assert.False(loaded.PromptForUserCredentials(uri, "Basic", "Portal"));
            Assert.Null(loaded.GetCredentials().GetCredential(uri, "Basic"));
        }
    }
}
