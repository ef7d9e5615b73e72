/*
 * The three properties write straight into the controls, so they can be set before the form is
 * shown. The link's own text is the path that a click opens through the shell.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace Nortavex.Startup
{
    /// <summary>
    /// Shows the text of an HTML page that a server sent in place of a file, with a link to the saved page.
    /// </summary>
    public class ErrorPage : System.Windows.Forms.Form
    {
        private System.Windows.Forms.Label LabelMessage;
        private System.Windows.Forms.TextBox TextBoxPage;
        private System.Windows.Forms.LinkLabel LinkPage;
        private System.Windows.Forms.Button ButtonOK;

        public ErrorPage()
        {
            InitializeComponent();
        }

        public string ErrorMessage
        {
            get { return LabelMessage.Text; }
            set { LabelMessage.Text = value; }
        }

        public string ErrorText
        {
            get { return TextBoxPage.Text; }
            set { TextBoxPage.Text = value; }
        }

        public string LinkFilename
        {
            get { return LinkPage.Text; }
            set { LinkPage.Text = value; }
        }

        private void InitializeComponent()
        {
            this.LabelMessage = new System.Windows.Forms.Label();
            this.TextBoxPage = new System.Windows.Forms.TextBox();
            this.LinkPage = new System.Windows.Forms.LinkLabel();
            this.ButtonOK = new System.Windows.Forms.Button();
            this.SuspendLayout();
            //
            //LabelMessage
            //
            this.LabelMessage.Anchor = (System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right);
            this.LabelMessage.Location = new System.Drawing.Point(16, 16);
            this.LabelMessage.Name = "LabelMessage";
            this.LabelMessage.Size = new System.Drawing.Size(448, 32);
            //
            //TextBoxPage
            //
            this.TextBoxPage.Anchor = (System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right);
            this.TextBoxPage.Location = new System.Drawing.Point(16, 56);
            this.TextBoxPage.Multiline = true;
            this.TextBoxPage.Name = "TextBoxPage";
            this.TextBoxPage.ReadOnly = true;
            this.TextBoxPage.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.TextBoxPage.Size = new System.Drawing.Size(448, 200);
            this.TextBoxPage.TabIndex = 2;
            //
            //LinkPage
            //
            this.LinkPage.Anchor = (System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right);
            this.LinkPage.Location = new System.Drawing.Point(16, 268);
            this.LinkPage.Name = "LinkPage";
            this.LinkPage.Size = new System.Drawing.Size(352, 20);
            this.LinkPage.TabIndex = 3;
            this.LinkPage.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.LinkPage_LinkClicked);
            //
            //ButtonOK
            //
            this.ButtonOK.Anchor = (System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right);
            this.ButtonOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.ButtonOK.Location = new System.Drawing.Point(384, 264);
            this.ButtonOK.Name = "ButtonOK";
            this.ButtonOK.Size = new System.Drawing.Size(80, 23);
            this.ButtonOK.TabIndex = 1;
            this.ButtonOK.Text = Translations.GetCaption("OK");
            //
            //ErrorPage
            //
            this.AcceptButton = this.ButtonOK;
            this.CancelButton = this.ButtonOK;
            this.ClientSize = new System.Drawing.Size(480, 300);
            this.Controls.Add(this.LabelMessage);
            this.Controls.Add(this.TextBoxPage);
            this.Controls.Add(this.LinkPage);
            this.Controls.Add(this.ButtonOK);
            this.Name = "ErrorPage";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = Translations.GetCaption("Error");
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private void LinkPage_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            try
            {
                // Backslashes are turned into the platform's separator before the shell opens the
                // file with its associated program. Any failure, such as a missing file or no
                // associated program, is shown in a message box instead of being thrown.
                Process.Start(LinkFilename.Replace('\\', System.IO.Path.DirectorySeparatorChar));
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, Text);
            }
        }
    }
}
