namespace Synevel
{
    partial class LedLayout
    {
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.DataGridView ledGridView;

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
            this.ledGridView = new System.Windows.Forms.DataGridView();
            ((System.ComponentModel.ISupportInitialize)(this.ledGridView)).BeginInit();
            this.SuspendLayout();
            // 
            // ledGridView
            // 
            this.ledGridView.AllowUserToAddRows = false;
            this.ledGridView.AllowUserToDeleteRows = false;
            this.ledGridView.AllowUserToResizeColumns = false;
            this.ledGridView.AllowUserToResizeRows = false;
            this.ledGridView.BackgroundColor = System.Drawing.SystemColors.ButtonHighlight;
            this.ledGridView.CellBorderStyle = System.Windows.Forms.DataGridViewCellBorderStyle.None;
            this.ledGridView.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.ledGridView.ColumnHeadersVisible = false;
            this.ledGridView.GridColor = System.Drawing.Color.Black;
            this.ledGridView.Location = new System.Drawing.Point(-1, 0);
            this.ledGridView.MultiSelect = false;
            this.ledGridView.Name = "ledGridView";
            this.ledGridView.ReadOnly = true;
            this.ledGridView.RowHeadersVisible = false;
            this.ledGridView.ScrollBars = System.Windows.Forms.ScrollBars.None;
            this.ledGridView.Size = new System.Drawing.Size(287, 173);
            this.ledGridView.TabIndex = 0;
            this.ledGridView.CellMouseClick += new System.Windows.Forms.DataGridViewCellMouseEventHandler(this.OnCellMouseClick);
            // 
            // LedLayout
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(285, 173);
            this.Controls.Add(this.ledGridView);
            this.Name = "LedLayout";
            this.Text = "LED Board";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.OnFormClosing);
            ((System.ComponentModel.ISupportInitialize)(this.ledGridView)).EndInit();
            this.ResumeLayout(false);
        }

        #endregion
    }
}
