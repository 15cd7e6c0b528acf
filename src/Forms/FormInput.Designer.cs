using System.Drawing;
using System.Windows.Forms;

namespace ElveRel.Forms
{
    partial class FormInput
    {
        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            lblRoots = new Label();
            lvRoots = new ListView();
            colCode = new ColumnHeader();
            colName = new ColumnHeader();
            colDescription = new ColumnHeader();
            chkIncludeValues = new CheckBox();
            btnOk = new Button();
            btnCancel = new Button();
            SuspendLayout();
            lblRoots.AutoSize = true;
            lblRoots.Location = new Point(16, 12);
            lblRoots.Name = "lblRoots";
            lblRoots.TabIndex = 0;
            lblRoots.Text = "Loading...";
            lvRoots.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            lvRoots.Columns.AddRange(new ColumnHeader[] { colCode, colName, colDescription });
            lvRoots.Enabled = false;
            lvRoots.FullRowSelect = true;
            lvRoots.GridLines = true;
            lvRoots.HideSelection = false;
            lvRoots.Location = new Point(16, 36);
            lvRoots.MultiSelect = false;
            lvRoots.Name = "lvRoots";
            lvRoots.Size = new Size(528, 216);
            lvRoots.TabIndex = 1;
            lvRoots.UseCompatibleStateImageBehavior = false;
            lvRoots.View = View.Details;
            lvRoots.DoubleClick += lvRoots_DoubleClick;
            colCode.Text = "Code";
            colCode.Width = 100;
            colName.Text = "Name";
            colName.Width = 140;
            colDescription.Text = "Description";
            colDescription.Width = 200;
            chkIncludeValues.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            chkIncludeValues.AutoSize = true;
            chkIncludeValues.Location = new Point(16, 268);
            chkIncludeValues.Name = "chkIncludeValues";
            chkIncludeValues.TabIndex = 2;
            chkIncludeValues.Text = "&Include values";
            btnOk.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            btnOk.Enabled = false;
            btnOk.Location = new Point(336, 264);
            btnOk.Name = "btnOk";
            btnOk.Size = new Size(100, 28);
            btnOk.TabIndex = 3;
            btnOk.Text = "&OK";
            btnOk.Click += btnOk_Click;
            btnCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            btnCancel.DialogResult = DialogResult.Cancel;
            btnCancel.Location = new Point(444, 264);
            btnCancel.Name = "btnCancel";
            btnCancel.Size = new Size(100, 28);
            btnCancel.TabIndex = 4;
            btnCancel.Text = "&Cancel";
            AcceptButton = btnOk;
            AutoScaleDimensions = new SizeF(8F, 16F);
            AutoScaleMode = AutoScaleMode.Font;
            CancelButton = btnCancel;
            ClientSize = new Size(560, 305);
            Controls.Add(btnCancel);
            Controls.Add(btnOk);
            Controls.Add(chkIncludeValues);
            Controls.Add(lvRoots);
            Controls.Add(lblRoots);
            MaximizeBox = false;
            MinimizeBox = false;
            MinimumSize = new Size(400, 250);
            Name = "FormInput";
            ShowIcon = false;
            ShowInTaskbar = false;
            SizeGripStyle = SizeGripStyle.Show;
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Hierarchy root";
            Load += FormInput_Load;
            ResumeLayout(false);
            PerformLayout();

        }

        #endregion

        private Label lblRoots;
        private ListView lvRoots;
        private ColumnHeader colCode;
        private ColumnHeader colName;
        private ColumnHeader colDescription;
        private CheckBox chkIncludeValues;
        private Button btnOk;
        private Button btnCancel;
    }
}
