/*
 * Shows either a plain message or an exception's full type name, message and stack trace in a
 * read-only multiline box that grows with the window. OK, which Enter also presses, closes the
 * form when it is shown as a dialog.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace WebAuto
{
    /// <summary>
    /// Shows a notice, or the exception that stopped a script, until OK is pressed.
    /// </summary>
    public class frmExceptionHandler : Form
    {
        private IContainer components;
        private TextBox txtMessage;
        private Button btnOK;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new Container();
            this.txtMessage = new TextBox();
            this.btnOK = new Button();
            this.SuspendLayout();
            // 
            // txtMessage
            // 
            this.txtMessage.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.txtMessage.Location = new Point(12, 12);
            this.txtMessage.Multiline = true;
            this.txtMessage.Name = "txtMessage";
            this.txtMessage.ReadOnly = true;
            this.txtMessage.ScrollBars = ScrollBars.Vertical;
            this.txtMessage.Size = new Size(460, 200);
            this.txtMessage.TabIndex = 1;
            // 
            // btnOK
            // 
            this.btnOK.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.btnOK.DialogResult = DialogResult.OK;
            this.btnOK.Location = new Point(397, 222);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new Size(75, 23);
            this.btnOK.TabIndex = 0;
            this.btnOK.Text = "OK";
            // 
            // frmExceptionHandler
            // 
            this.AcceptButton = this.btnOK;
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(484, 257);
            this.Controls.Add(this.txtMessage);
            this.Controls.Add(this.btnOK);
            this.Name = "frmExceptionHandler";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "frmExceptionHandler";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        public frmExceptionHandler(string message)
        {
            InitializeComponent();
            txtMessage.Text = message;
        }

        public frmExceptionHandler(Exception e)
        {
            InitializeComponent();
            // Only this constructor replaces the designer caption, so a plain message keeps the
            // title frmExceptionHandler.
            this.Text = "Exception";
            txtMessage.Text = e.GetType().FullName + ": " + e.Message + Environment.NewLine + e.StackTrace;
        }
    }
}
