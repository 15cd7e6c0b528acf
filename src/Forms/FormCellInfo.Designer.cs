using ElveRel.Code.UI_Layer.Controls;
using System.Windows.Forms;

namespace ElveRel.Forms {
    partial class FormCellInfo {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent() {
            this.pnlBottom = new System.Windows.Forms.Panel();
            this.btnClose = new System.Windows.Forms.Button();
            this.dgvCellInfo = new ElveRel.Code.UI_Layer.Controls.CustomDataGridView();
            this.pnlBottom.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.dgvCellInfo)).BeginInit();
            this.SuspendLayout();
            // 
            // pnlBottom
            // 
            this.pnlBottom.Controls.Add(this.btnClose);
            this.pnlBottom.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.pnlBottom.Location = new System.Drawing.Point(0, 191);
            this.pnlBottom.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.pnlBottom.Name = "pnlBottom";
            this.pnlBottom.Size = new System.Drawing.Size(1052, 44);
            this.pnlBottom.TabIndex = 1;
            // 
            // btnClose
            // 
            this.btnClose.Anchor = System.Windows.Forms.AnchorStyles.None;
            this.btnClose.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnClose.Location = new System.Drawing.Point(477, 7);
            this.btnClose.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.btnClose.Name = "btnClose";
            this.btnClose.Size = new System.Drawing.Size(100, 28);
            this.btnClose.TabIndex = 0;
            this.btnClose.Text = "Close";
            this.btnClose.UseVisualStyleBackColor = true;
            // 
            // dgvCellInfo
            // 
            this.dgvCellInfo.AllowUserToAddRows = false;
            this.dgvCellInfo.AllowUserToDeleteRows = false;
            this.dgvCellInfo.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dgvCellInfo.Dock = System.Windows.Forms.DockStyle.Fill;
            this.dgvCellInfo.Location = new System.Drawing.Point(0, 0);
            this.dgvCellInfo.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.dgvCellInfo.Name = "dgvCellInfo";
            this.dgvCellInfo.ReadOnly = true;
            this.dgvCellInfo.RowTemplate.Height = 24;
            this.dgvCellInfo.Size = new System.Drawing.Size(1052, 191);
            this.dgvCellInfo.TabIndex = 0;
            this.dgvCellInfo.CellImageOnMouseClick  += new CustomDataGridView.CellImageOnMouseClickHandler(this.dgvCellInfo_CellImageOnMouseClick);
            this.dgvCellInfo.CellContentClick += new DataGridViewCellEventHandler(this.dgvCellInfo_CellContentClick);
            this.dgvCellInfo.RowPrePaint += new DataGridViewRowPrePaintEventHandler(this.dgvCellInfo_RowPrePaint);
            // 
            // FormCellInfo
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1052, 235);
            this.Controls.Add(this.dgvCellInfo);
            this.Controls.Add(this.pnlBottom);
            this.Margin = new System.Windows.Forms.Padding(4, 4, 4, 4);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size(573, 270);
            this.Name = "FormCellInfo";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Show;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Cell(s) Info";
            this.FormClosing += new FormClosingEventHandler(this.FormCellInfo_FormClosing);
            this.Load += new System.EventHandler(this.FormCellInfo_Load);
            this.pnlBottom.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.dgvCellInfo)).EndInit();
            this.ResumeLayout(false);
        }

        #endregion

        private System.Windows.Forms.Panel pnlBottom;
        private System.Windows.Forms.Button btnClose;
        private CustomDataGridView dgvCellInfo;
    }
}
