using System.Drawing;
using System.Windows.Forms;

namespace ElveRel.Forms
{
    partial class FormConfirm
    {
        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            lblMessage = new Label();
            btnOk = new Button();
            btnCancel = new Button();
            SuspendLayout();
            lblMessage.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            lblMessage.Location = new Point(16, 15);
            lblMessage.Name = "lblMessage";
            lblMessage.Size = new Size(408, 64);
            lblMessage.TabIndex = 0;
            lblMessage.Text = "The operation is taking longer than expected. Do you want to switch it to the background and go on working?";
            btnOk.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            btnOk.DialogResult = DialogResult.OK;
            btnOk.Location = new Point(216, 90);
            btnOk.Name = "btnOk";
            btnOk.Size = new Size(100, 28);
            btnOk.TabIndex = 1;
            btnOk.Text = "&OK";
            btnCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            btnCancel.DialogResult = DialogResult.Cancel;
            btnCancel.Location = new Point(324, 90);
            btnCancel.Name = "btnCancel";
            btnCancel.Size = new Size(100, 28);
            btnCancel.TabIndex = 2;
            btnCancel.Text = "&Cancel";
            AcceptButton = btnOk;
            AutoScaleDimensions = new SizeF(8F, 16F);
            AutoScaleMode = AutoScaleMode.Font;
            CancelButton = btnCancel;
            ClientSize = new Size(440, 133);
            Controls.Add(btnCancel);
            Controls.Add(btnOk);
            Controls.Add(lblMessage);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "FormConfirm";
            ShowIcon = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Switch to background?";
            ResumeLayout(false);

        }

        #endregion

        private Label lblMessage;
        private Button btnOk;
        private Button btnCancel;
    }
}
