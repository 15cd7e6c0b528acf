namespace ElveRel.Forms
{
    partial class FormBusy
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

        private void InitializeComponent()
        {
            this.lblMessage = new System.Windows.Forms.Label();
            this.progressBusy = new System.Windows.Forms.ProgressBar();
            this.SuspendLayout();
            // lblMessage
            this.lblMessage.AutoSize = true;
            this.lblMessage.Location = new System.Drawing.Point(16, 14);
            this.lblMessage.Name = "lblMessage";
            this.lblMessage.TabIndex = 0;
            this.lblMessage.Text = "Please wait...";
            // progressBusy
            this.progressBusy.Location = new System.Drawing.Point(19, 40);
            this.progressBusy.MarqueeAnimationSpeed = 30;
            this.progressBusy.Name = "progressBusy";
            this.progressBusy.Size = new System.Drawing.Size(260, 20);
            this.progressBusy.Style = System.Windows.Forms.ProgressBarStyle.Marquee;
            this.progressBusy.TabIndex = 1;
            // FormBusy
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(298, 76);
            this.ControlBox = false;
            this.Controls.Add(this.progressBusy);
            this.Controls.Add(this.lblMessage);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FormBusy";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "";
            this.UseWaitCursor = true;
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Label lblMessage;
        private System.Windows.Forms.ProgressBar progressBusy;
    }
}
