/*
 * Shows a fixed-size dialog with the program's product name and version, taken from Application,
 * which the OK button closes with DialogResult.OK.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace TACMonitor
{
    /// <summary>
    /// Product name and version of the program.
    /// </summary>
    public class AboutBox1 : Form
    {
        private Label labelProductName;
        private Label labelVersion;
        private Button okButton;

        public AboutBox1()
        {
            // The labels exist only after InitializeComponent, so their text is set after it.
            this.InitializeComponent();
            this.Text = string.Format("About {0}", Application.ProductName);
            this.labelProductName.Text = Application.ProductName;
            this.labelVersion.Text = string.Format("Version {0}", Application.ProductVersion);
        }

        private void InitializeComponent()
        {
            this.labelProductName = new Label();
            this.labelVersion = new Label();
            this.okButton = new Button();
            this.SuspendLayout();
            // 
            // labelProductName
            // 
            this.labelProductName.AutoSize = true;
            this.labelProductName.Location = new Point(12, 12);
            this.labelProductName.Name = "labelProductName";
            // 
            // labelVersion
            // 
            this.labelVersion.AutoSize = true;
            this.labelVersion.Location = new Point(12, 40);
            this.labelVersion.Name = "labelVersion";
            // 
            // okButton
            // 
            this.okButton.DialogResult = DialogResult.OK;
            this.okButton.Location = new Point(197, 70);
            this.okButton.Name = "okButton";
            this.okButton.Size = new Size(75, 23);
            this.okButton.Text = "&OK";
            // 
            // AboutBox1
            // 
            this.AcceptButton = this.okButton;
            this.ClientSize = new Size(284, 105);
            this.Controls.Add(this.labelProductName);
            this.Controls.Add(this.labelVersion);
            this.Controls.Add(this.okButton);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "AboutBox1";
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
