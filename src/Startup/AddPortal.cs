/*
 * Dialog that asks for a portal server address, has the shared connection download that server's
 * portal list to a file, and merges the list into the given configurations. On success it closes
 * with OK and exposes the GUID that the merge returns. On an empty address or a failed download it
 * shows a message and stays open.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace Nortavex.Startup
{
    /// <summary>
    /// Asks for a portal server's address and merges the portals that it offers into Portals.xml.
    /// </summary>
    public class AddPortal : System.Windows.Forms.Form
    {
        private System.Windows.Forms.TextBox TextBoxAddress;
        private System.Windows.Forms.Label LabelAddress;
        private System.Windows.Forms.Button ButtonOK;
        private System.Windows.Forms.Button ButtonCancel;

        private WebAppServiceConnection m_Connection;
        private PortalConfigurations m_PortalConfigurations;

        public AddPortal(WebAppServiceConnection connection, PortalConfigurations configurations)
        {
            InitializeComponent();
            m_Connection = connection;
            m_PortalConfigurations = configurations;
        }

        /// <summary>
        /// The portal to select once the dialog closed with OK.
        /// </summary>
        public string AddedPortalGuid { get; private set; }

        private void InitializeComponent()
        {
            this.TextBoxAddress = new System.Windows.Forms.TextBox();
            this.LabelAddress = new System.Windows.Forms.Label();
            this.ButtonOK = new System.Windows.Forms.Button();
            this.ButtonCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            //
            //LabelAddress
            //
            this.LabelAddress.Location = new System.Drawing.Point(16, 16);
            this.LabelAddress.Name = "LabelAddress";
            this.LabelAddress.Size = new System.Drawing.Size(392, 20);
            this.LabelAddress.Text = Translations.GetCaption("Address of the portal server");
            //
            //TextBoxAddress
            //
            this.TextBoxAddress.Anchor = (System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right);
            this.TextBoxAddress.Location = new System.Drawing.Point(16, 40);
            this.TextBoxAddress.Name = "TextBoxAddress";
            this.TextBoxAddress.Size = new System.Drawing.Size(392, 20);
            this.TextBoxAddress.TabIndex = 1;
            //
            //ButtonOK
            //
            this.ButtonOK.Anchor = (System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right);
            this.ButtonOK.Location = new System.Drawing.Point(232, 80);
            this.ButtonOK.Name = "ButtonOK";
            this.ButtonOK.Size = new System.Drawing.Size(80, 23);
            this.ButtonOK.TabIndex = 2;
            this.ButtonOK.Text = Translations.GetCaption("OK");
            this.ButtonOK.Click += new System.EventHandler(this.ButtonOK_Click);
            //
            //ButtonCancel
            //
            this.ButtonCancel.Anchor = (System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right);
            this.ButtonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.ButtonCancel.Location = new System.Drawing.Point(328, 80);
            this.ButtonCancel.Name = "ButtonCancel";
            this.ButtonCancel.Size = new System.Drawing.Size(80, 23);
            this.ButtonCancel.TabIndex = 3;
            this.ButtonCancel.Text = Translations.GetCaption("Cancel");
            //
            //AddPortal
            //
            this.AcceptButton = this.ButtonOK;
            this.CancelButton = this.ButtonCancel;
            this.ClientSize = new System.Drawing.Size(424, 116);
            this.Controls.Add(this.LabelAddress);
            this.Controls.Add(this.TextBoxAddress);
            this.Controls.Add(this.ButtonOK);
            this.Controls.Add(this.ButtonCancel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "AddPortal";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = Translations.GetCaption("Add Portals");
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private void ButtonOK_Click(object sender, EventArgs e)
        {
            string address = TextBoxAddress.Text.Trim();
            if (address.Length == 0)
            {
                MessageBox.Show(this, Translations.GetCaption("Please enter the address of the portal server."), Text);
                return;
            }

            string portalFile = null;
            try
            {
                // The wait cursor is reset in the finally block, even when the download throws.
                Cursor = Cursors.WaitCursor;
                portalFile = m_Connection.DownloadUpdatePortalXml(address);
            }
            catch (Exception ex)
            {
                // Failures are only traced; the user sees the same generic message below as for an
                // empty result.
                Utils.StartUpTraceSource.TraceEvent(System.Diagnostics.TraceEventType.Error, 1, "Add portals from {0}: {1}", address, ex);
            }
            finally
            {
                Cursor = Cursors.Default;
            }
            if (string.IsNullOrEmpty(portalFile))
            {
                MessageBox.Show(this, Translations.GetCaption("No portals could be loaded from this address."), Text);
                return;
            }

            AddedPortalGuid = m_PortalConfigurations.UpdateXML(portalFile, false, false);
            // The downloaded file is deleted once merged. If UpdateXML throws, this line and the
            // OK result are both skipped.
            File.Delete(portalFile);
            // Setting DialogResult closes the modal dialog.
            DialogResult = DialogResult.OK;
        }
    }
}
