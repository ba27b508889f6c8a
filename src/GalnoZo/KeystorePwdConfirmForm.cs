/*
 * Modal dialog that asks for the existing host account password and accepts it only when
 * NodeManager.CheckKeystorePassword approves its UTF-8 bytes. Pressing Enter in the box acts as
 * clicking OK. After OK, GetKestorePwd returns the accepted text; if the dialog closed any other
 * way, it returns an empty string.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

namespace GalnoZo
{
    public class KeystorePwdConfirmForm : Form
    {
        private System.ComponentModel.IContainer components = null;
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.pw_label = new System.Windows.Forms.Label();
            this.pwBox = new System.Windows.Forms.TextBox();
            this.okBtn = new System.Windows.Forms.Button();
            this.label1 = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // pw_label
            // 
            this.pw_label.AutoSize = true;
            this.pw_label.Location = new System.Drawing.Point(32, 40);
            this.pw_label.Name = "pw_label";
            this.pw_label.Size = new System.Drawing.Size(57, 15);
            this.pw_label.TabIndex = 0;
            this.pw_label.Text = "Password";
            // 
            // pwBox
            // 
            this.pwBox.Location = new System.Drawing.Point(109, 37);
            this.pwBox.Name = "pwBox";
            this.pwBox.PasswordChar = '*';
            this.pwBox.Size = new System.Drawing.Size(219, 23);
            this.pwBox.TabIndex = 1;
            this.pwBox.KeyDown += new System.Windows.Forms.KeyEventHandler(this.pwBox_KeyDown);
            // 
            // okBtn
            // 
            this.okBtn.Location = new System.Drawing.Point(364, 36);
            this.okBtn.Name = "okBtn";
            this.okBtn.Size = new System.Drawing.Size(75, 23);
            this.okBtn.TabIndex = 2;
            this.okBtn.Text = "OK";
            this.okBtn.UseVisualStyleBackColor = true;
            this.okBtn.Click += new System.EventHandler(this.okBtn_Click);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 11.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.World);
            this.label1.ForeColor = System.Drawing.SystemColors.MenuHighlight;
            this.label1.Location = new System.Drawing.Point(21, 6);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(429, 18);
            this.label1.TabIndex = 7;
            this.label1.Text = "Please enter the password for the host account to use the node.";
            // 
            // KeystorePwdConfirmForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(455, 77);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.okBtn);
            this.Controls.Add(this.pwBox);
            this.Controls.Add(this.pw_label);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Name = "KeystorePwdConfirmForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Input Keystore Password";
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private Label pw_label;
        private TextBox pwBox;
        private Button okBtn;
        private Label label1;

        private string m_inputKeystorePwd = string.Empty;
        public KeystorePwdConfirmForm()
        {
            InitializeComponent();
        }

        private void okBtn_Click(object sender, EventArgs e)
        {
            if (pwBox.Text == string.Empty || pwBox.Text.Length == 0)
            {
                MessageBox.Show(this, "You did not enter a password.");
                return;
            }

            // A result below 1 (0 or negative) counts as a mismatch and keeps the dialog open; 1
            // or more accepts the password.
            int errcode = midaRia.NodeManager.CheckKeystorePassword(System.Text.Encoding.UTF8.GetBytes(pwBox.Text));
            if (errcode < 1)
            {
                MessageBox.Show(this, "Passwords do not match. Please try again.");
                return;
            }
            // Setting DialogResult ends ShowDialog once this handler returns, so the text stored
            // on the next line is in place before the caller reads it.
            this.DialogResult = DialogResult.OK;
            m_inputKeystorePwd = this.pwBox.Text;

        }

        public string GetKestorePwd()
        {
            return m_inputKeystorePwd;
        }

        private void pwBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Enter)
            {
                // SuppressKeyPress keeps the Enter key from reaching the text box before OK is
                // clicked.
                e.SuppressKeyPress = true;
                e.Handled = true;
                this.okBtn.PerformClick();
            }
        }
    }
}
