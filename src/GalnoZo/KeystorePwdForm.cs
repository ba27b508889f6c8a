/*
 * Modal dialog for choosing a new host account password. OK is accepted only when the first box is
 * non-empty and both boxes hold exactly the same text. Enter in the first box moves focus to the
 * second, and Enter in the second clicks OK. GetKestorePwd returns the accepted password, or an
 * empty string after Cancel or after closing the window.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace GalnoZo
{
    public class KeystorePwdForm : Form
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
            this.keysotrePW1 = new System.Windows.Forms.TextBox();
            this.keysotrePW2 = new System.Windows.Forms.TextBox();
            this.okBtn = new System.Windows.Forms.Button();
            this.cancleBtn = new System.Windows.Forms.Button();
            this.pw_label = new System.Windows.Forms.Label();
            this.pw_confrim = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // keysotrePW1
            // 
            this.keysotrePW1.Location = new System.Drawing.Point(149, 39);
            this.keysotrePW1.Name = "keysotrePW1";
            this.keysotrePW1.PasswordChar = '*';
            this.keysotrePW1.Size = new System.Drawing.Size(219, 23);
            this.keysotrePW1.TabIndex = 0;
            this.keysotrePW1.KeyDown += new System.Windows.Forms.KeyEventHandler(this.keysotrePW1_KeyDown);
            // 
            // keysotrePW2
            // 
            this.keysotrePW2.Location = new System.Drawing.Point(149, 72);
            this.keysotrePW2.Name = "keysotrePW2";
            this.keysotrePW2.PasswordChar = '*';
            this.keysotrePW2.Size = new System.Drawing.Size(219, 23);
            this.keysotrePW2.TabIndex = 1;
            this.keysotrePW2.KeyDown += new System.Windows.Forms.KeyEventHandler(this.keysotrePW2_KeyDown);
            // 
            // okBtn
            // 
            this.okBtn.Location = new System.Drawing.Point(405, 38);
            this.okBtn.Name = "okBtn";
            this.okBtn.Size = new System.Drawing.Size(79, 26);
            this.okBtn.TabIndex = 2;
            this.okBtn.Text = "OK";
            this.okBtn.UseVisualStyleBackColor = true;
            this.okBtn.Click += new System.EventHandler(this.okBtn_Click);
            // 
            // cancleBtn
            // 
            this.cancleBtn.Location = new System.Drawing.Point(405, 69);
            this.cancleBtn.Name = "cancleBtn";
            this.cancleBtn.Size = new System.Drawing.Size(79, 26);
            this.cancleBtn.TabIndex = 3;
            this.cancleBtn.Text = "Cancle";
            this.cancleBtn.UseVisualStyleBackColor = true;
            this.cancleBtn.Click += new System.EventHandler(this.cancleBtn_Click);
            // 
            // pw_label
            // 
            this.pw_label.AutoSize = true;
            this.pw_label.Location = new System.Drawing.Point(32, 42);
            this.pw_label.Name = "pw_label";
            this.pw_label.Size = new System.Drawing.Size(57, 15);
            this.pw_label.TabIndex = 4;
            this.pw_label.Text = "Password";
            // 
            // pw_confrim
            // 
            this.pw_confrim.AutoSize = true;
            this.pw_confrim.Location = new System.Drawing.Point(32, 75);
            this.pw_confrim.Name = "pw_confrim";
            this.pw_confrim.Size = new System.Drawing.Size(103, 15);
            this.pw_confrim.TabIndex = 5;
            this.pw_confrim.Text = "Password confirm";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new System.Drawing.Font("맑은 고딕", 11.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.World);
            this.label1.ForeColor = System.Drawing.SystemColors.MenuHighlight;
            this.label1.Location = new System.Drawing.Point(32, 9);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(413, 20);
            this.label1.TabIndex = 6;
            this.label1.Text = "Enter the password to be used for the node\'s host account.";
            // 
            // KeystorePwdForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(524, 121);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.pw_confrim);
            this.Controls.Add(this.pw_label);
            this.Controls.Add(this.cancleBtn);
            this.Controls.Add(this.okBtn);
            this.Controls.Add(this.keysotrePW2);
            this.Controls.Add(this.keysotrePW1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Name = "KeystorePwdForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Input Create Keystore Password";
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private TextBox keysotrePW1;
        private TextBox keysotrePW2;
        private Button okBtn;
        private Button cancleBtn;
        private Label pw_label;
        private Label pw_confrim;
        private Label label1;

        private string m_inputKeystorePwd = string.Empty;
        public KeystorePwdForm()
        {
            InitializeComponent();
        }

        private void okBtn_Click(object? sender, EventArgs e)
        {
            if (keysotrePW1.Text == string.Empty || keysotrePW1.Text.Length == 0)
            {
                MessageBox.Show(this, "You did not enter a password.");
                return;
            }
            // The comparison is ordinal and case-sensitive, so "abc" is rejected against "Abc" or
            // "abc ".
            if (keysotrePW1.Text != this.keysotrePW2.Text)
            {
                MessageBox.Show(this, "Input passworkd does not match!");
                return;
            }
            // DialogResult is set and the password stored before Close, so a caller reading after
            // ShowDialog sees OK and the text.
            this.DialogResult = DialogResult.OK;
            m_inputKeystorePwd = keysotrePW1.Text;
            this.Close();
        }

        private void cancleBtn_Click(object? sender, EventArgs e)
        {
            // The stored password stays empty; setting DialogResult alone closes the modal dialog.
            this.DialogResult = DialogResult.Cancel;
        }

        public string GetKestorePwd()
        {
            return m_inputKeystorePwd;
        }

        private void keysotrePW2_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Enter)
            {
                e.SuppressKeyPress = true;
                e.Handled = true;
                okBtn.PerformClick();
            }
        }

        private void keysotrePW1_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Enter)
            {
                e.SuppressKeyPress = true;
                e.Handled = true;
                // Enter here only moves on, so the form is submitted from the confirmation box.
                keysotrePW2.Focus();
            }
        }
    }
}
