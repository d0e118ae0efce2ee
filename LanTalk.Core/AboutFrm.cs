/*
 * Shows a fixed product line and the version of the assembly that contains this form, which is not
 * necessarily the entry program; its only button both accepts and cancels.
 */
using System;
using System.Reflection;
using System.Windows.Forms;

namespace LanTalk.Core
{
    /// <summary>
    /// About box: the product's name and version.
    /// </summary>
    public class AboutFrm : Form
    {
        private Label lblProduct;
        private Label lblVersion;
        private Button butOk;

        public AboutFrm()
        {
            InitializeComponent();

            AssemblyName name = Assembly.GetExecutingAssembly().GetName();
            lblProduct.Text = "LanTalk - chat for the local network";
            lblVersion.Text = "Version " + name.Version.ToString();
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.lblProduct = new System.Windows.Forms.Label();
            this.lblVersion = new System.Windows.Forms.Label();
            this.butOk = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // lblProduct
            // 
            this.lblProduct.AutoSize = true;
            this.lblProduct.Location = new System.Drawing.Point(12, 15);
            this.lblProduct.Name = "lblProduct";
            this.lblProduct.TabIndex = 0;
            // 
            // lblVersion
            // 
            this.lblVersion.AutoSize = true;
            this.lblVersion.Location = new System.Drawing.Point(12, 40);
            this.lblVersion.Name = "lblVersion";
            this.lblVersion.TabIndex = 1;
            // 
            // butOk
            // 
            this.butOk.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.butOk.Location = new System.Drawing.Point(192, 70);
            this.butOk.Name = "butOk";
            this.butOk.Size = new System.Drawing.Size(82, 25);
            this.butOk.TabIndex = 2;
            this.butOk.Text = "&Ok";
            this.butOk.UseVisualStyleBackColor = true;
            // 
            // AboutFrm
            // 
            this.AcceptButton = this.butOk;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.butOk;
            this.ClientSize = new System.Drawing.Size(286, 104);
            this.Controls.Add(this.butOk);
            this.Controls.Add(this.lblVersion);
            this.Controls.Add(this.lblProduct);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "AboutFrm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "About LanTalk";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
