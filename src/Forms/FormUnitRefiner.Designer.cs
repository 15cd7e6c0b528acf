using System.Drawing;
using System.Windows.Forms;

namespace ElveRel.Forms
{
    partial class FormUnitRefiner
    {
        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            dgvFiles = new DataGridView();
            colName = new DataGridViewTextBoxColumn();
            colDate = new DataGridViewTextBoxColumn();
            colOperation = new DataGridViewTextBoxColumn();
            colDownloaded = new DataGridViewCheckBoxColumn();
            lblStatus = new Label();
            btnDownload = new Button();
            btnClose = new Button();
            ((System.ComponentModel.ISupportInitialize)(dgvFiles)).BeginInit();
            SuspendLayout();
            dgvFiles.AllowUserToAddRows = false;
            dgvFiles.AllowUserToDeleteRows = false;
            dgvFiles.AllowUserToResizeRows = false;
            dgvFiles.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            dgvFiles.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            dgvFiles.BackgroundColor = Color.White;
            dgvFiles.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            dgvFiles.Columns.AddRange(new DataGridViewColumn[] { colName, colDate, colOperation, colDownloaded });
            dgvFiles.Location = new Point(16, 15);
            dgvFiles.MultiSelect = false;
            dgvFiles.Name = "dgvFiles";
            dgvFiles.ReadOnly = true;
            dgvFiles.RowHeadersVisible = false;
            dgvFiles.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            dgvFiles.Size = new Size(628, 236);
            dgvFiles.TabIndex = 0;
            colName.FillWeight = 40F;
            colName.HeaderText = "Name";
            colName.Name = "colName";
            colDate.FillWeight = 25F;
            colDate.HeaderText = "Date";
            colDate.Name = "colDate";
            colOperation.FillWeight = 20F;
            colOperation.HeaderText = "Operation";
            colOperation.Name = "colOperation";
            colDownloaded.FillWeight = 15F;
            colDownloaded.HeaderText = "Downloaded";
            colDownloaded.Name = "colDownloaded";
            lblStatus.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            lblStatus.AutoEllipsis = true;
            lblStatus.Location = new Point(16, 268);
            lblStatus.Name = "lblStatus";
            lblStatus.Size = new Size(404, 20);
            lblStatus.TabIndex = 1;
            btnDownload.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            btnDownload.Enabled = false;
            btnDownload.Location = new Point(436, 262);
            btnDownload.Name = "btnDownload";
            btnDownload.Size = new Size(100, 28);
            btnDownload.TabIndex = 2;
            btnDownload.Text = "&Download";
            btnDownload.Click += btnDownload_Click;
            btnClose.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            btnClose.DialogResult = DialogResult.Cancel;
            btnClose.Location = new Point(544, 262);
            btnClose.Name = "btnClose";
            btnClose.Size = new Size(100, 28);
            btnClose.TabIndex = 3;
            btnClose.Text = "&Close";
            AutoScaleDimensions = new SizeF(8F, 16F);
            AutoScaleMode = AutoScaleMode.Font;
            CancelButton = btnClose;
            ClientSize = new Size(660, 305);
            Controls.Add(btnClose);
            Controls.Add(btnDownload);
            Controls.Add(lblStatus);
            Controls.Add(dgvFiles);
            MaximizeBox = false;
            MinimizeBox = false;
            MinimumSize = new Size(480, 250);
            Name = "FormUnitRefiner";
            ShowIcon = false;
            ShowInTaskbar = false;
            SizeGripStyle = SizeGripStyle.Show;
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Unit refiner files";
            Load += FormUnitRefiner_Load;
            ((System.ComponentModel.ISupportInitialize)(dgvFiles)).EndInit();
            ResumeLayout(false);

        }

        #endregion

        private DataGridView dgvFiles;
        private DataGridViewTextBoxColumn colName;
        private DataGridViewTextBoxColumn colDate;
        private DataGridViewTextBoxColumn colOperation;
        private DataGridViewCheckBoxColumn colDownloaded;
        private Label lblStatus;
        private Button btnDownload;
        private Button btnClose;
    }
}
