using System;
using System.IO;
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
        public void ACancelledPromptGivesNoCredentials()
        {
            var uri = new Uri("http://localhost:8089/");
            var credentials = new Credentials(m_File);
            Dialogs.Answer<CredentialsForm>(form => form.DialogResult = DialogResult.Cancel);
            Assert.False(credentials.PromptForUserCredentials(uri, "Basic", "Portal"));
            Assert.Null(credentials.GetCredentials().GetCredential(uri, "Basic"));
        }
    }
}
