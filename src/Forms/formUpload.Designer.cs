namespace ElveRel.Forms
{
    partial class FormUpload
    {
        private System.ComponentModel.IContainer components = null;

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.btnCancel = new System.Windows.Forms.Button();
            this.gridLog = new System.Windows.Forms.DataGridView();
            this.colMessage = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.progressOverall = new System.Windows.Forms.ProgressBar();
            this.btnSwitchToBackground = new System.Windows.Forms.Button();
            this.progressDetail = new System.Windows.Forms.ProgressBar();
            ((System.ComponentModel.ISupportInitialize)(this.gridLog)).BeginInit();
            this.SuspendLayout();
            // 
            // btnCancel
            // 
            this.btnCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Abort;
            this.btnCancel.Location = new System.Drawing.Point(444, 256);
            this.btnCancel.Margin = new System.Windows.Forms.Padding(4, 4, 4, 4);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(100, 28);
            this.btnCancel.TabIndex = 4;
            this.btnCancel.Text = "&Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // gridLog
            // 
            this.gridLog.AllowUserToAddRows = false;
            this.gridLog.AllowUserToDeleteRows = false;
            this.gridLog.AllowUserToResizeColumns = false;
            this.gridLog.AllowUserToResizeRows = false;
            this.gridLog.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.gridLog.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.Fill;
            this.gridLog.AutoSizeRowsMode = System.Windows.Forms.DataGridViewAutoSizeRowsMode.AllCells;
            this.gridLog.BackgroundColor = System.Drawing.Color.White;
            this.gridLog.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.gridLog.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.colMessage});
            this.gridLog.Location = new System.Drawing.Point(16, 53);
            this.gridLog.Margin = new System.Windows.Forms.Padding(4, 4, 4, 4);
            this.gridLog.Name = "gridLog";
            this.gridLog.ReadOnly = true;
            this.gridLog.RowHeadersVisible = false;
            this.gridLog.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            this.gridLog.Size = new System.Drawing.Size(528, 192);
            this.gridLog.TabIndex = 1;
            // 
            // colMessage
            // 
            this.colMessage.HeaderText = "Log";
            this.colMessage.Name = "colMessage";
            this.colMessage.ReadOnly = true;
            // 
            // progressOverall
            // 
            this.progressOverall.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.progressOverall.Location = new System.Drawing.Point(16, 15);
            this.progressOverall.Margin = new System.Windows.Forms.Padding(4, 4, 4, 4);
            this.progressOverall.Name = "progressOverall";
            this.progressOverall.Size = new System.Drawing.Size(528, 28);
            this.progressOverall.TabIndex = 0;
            // 
            // btnSwitchToBackground
            // 
            this.btnSwitchToBackground.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnSwitchToBackground.DialogResult = System.Windows.Forms.DialogResult.Retry;
            this.btnSwitchToBackground.Enabled = false;
            this.btnSwitchToBackground.Location = new System.Drawing.Point(256, 256);
            this.btnSwitchToBackground.Margin = new System.Windows.Forms.Padding(4, 4, 4, 4);
            this.btnSwitchToBackground.Name = "btnSwitchToBackground";
            this.btnSwitchToBackground.Size = new System.Drawing.Size(180, 28);
            this.btnSwitchToBackground.TabIndex = 3;
            this.btnSwitchToBackground.Text = "&Switch to Background";
            this.btnSwitchToBackground.UseVisualStyleBackColor = true;
            this.btnSwitchToBackground.Click += new System.EventHandler(this.btnSwitchToBackground_Click);
            // 
            // progressDetail
            // 
            this.progressDetail.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.progressDetail.Location = new System.Drawing.Point(16, 256);
            this.progressDetail.Margin = new System.Windows.Forms.Padding(4, 4, 4, 4);
            this.progressDetail.Name = "progressDetail";
            this.progressDetail.Size = new System.Drawing.Size(232, 28);
            this.progressDetail.TabIndex = 2;
            this.progressDetail.Visible = false;
            // 
            // FormUpload
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(560, 299);
            this.Controls.Add(this.progressDetail);
            this.Controls.Add(this.btnSwitchToBackground);
            this.Controls.Add(this.progressOverall);
            this.Controls.Add(this.gridLog);
            this.Controls.Add(this.btnCancel);
            this.Margin = new System.Windows.Forms.Padding(4, 4, 4, 4);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size(575, 336);
            this.Name = "FormUpload";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Show;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Performing server requests...";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.FormUpload_FormClosing);
            this.Load += new System.EventHandler(this.FormUpload_Load);
            this.Resize += new System.EventHandler(this.FormUpload_Resize);
            ((System.ComponentModel.ISupportInitialize)(this.gridLog)).EndInit();
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.Button btnCancel;
        private System.Windows.Forms.DataGridView gridLog;
        private System.Windows.Forms.DataGridViewTextBoxColumn colMessage;
        private System.Windows.Forms.ProgressBar progressOverall;
        private System.Windows.Forms.Button btnSwitchToBackground;
        private System.Windows.Forms.ProgressBar progressDetail;
    }
}
