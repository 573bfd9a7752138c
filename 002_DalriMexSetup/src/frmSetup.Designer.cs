namespace DalriMexSetup
{
    partial class frmSetup
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmSetup));
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.btnStart = new System.Windows.Forms.Button();
            this.lblPercent = new System.Windows.Forms.Label();
            this.btnBrowse = new System.Windows.Forms.Button();
            this.txtDirectoryPath = new System.Windows.Forms.TextBox();
            this.isFullSetup = new System.Windows.Forms.CheckBox();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.lblError = new System.Windows.Forms.RichTextBox();
            this.isOnlyDalriMex = new System.Windows.Forms.CheckBox();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.SuspendLayout();
            // 
            // progressBar1
            // 
            this.progressBar1.Location = new System.Drawing.Point(15, 109);
            this.progressBar1.Margin = new System.Windows.Forms.Padding(2);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(394, 19);
            this.progressBar1.TabIndex = 0;
            // 
            // btnStart
            // 
            this.btnStart.Location = new System.Drawing.Point(244, 66);
            this.btnStart.Margin = new System.Windows.Forms.Padding(2);
            this.btnStart.Name = "btnStart";
            this.btnStart.Size = new System.Drawing.Size(180, 25);
            this.btnStart.TabIndex = 1;
            this.btnStart.Text = "Download and Install";
            this.btnStart.UseVisualStyleBackColor = true;
            this.btnStart.Click += new System.EventHandler(this.btnStart_Click);
            // 
            // lblPercent
            // 
            this.lblPercent.Location = new System.Drawing.Point(15, 131);
            this.lblPercent.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.lblPercent.Name = "lblPercent";
            this.lblPercent.Size = new System.Drawing.Size(394, 19);
            this.lblPercent.TabIndex = 2;
            this.lblPercent.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // btnBrowse
            // 
            this.btnBrowse.Location = new System.Drawing.Point(244, 38);
            this.btnBrowse.Name = "btnBrowse";
            this.btnBrowse.Size = new System.Drawing.Size(179, 23);
            this.btnBrowse.TabIndex = 6;
            this.btnBrowse.Text = "Browse";
            this.btnBrowse.UseVisualStyleBackColor = true;
            this.btnBrowse.Click += new System.EventHandler(this.btnBrowse_Click);
            // 
            // txtDirectoryPath
            // 
            this.txtDirectoryPath.BackColor = System.Drawing.SystemColors.Control;
            this.txtDirectoryPath.Location = new System.Drawing.Point(123, 12);
            this.txtDirectoryPath.Name = "txtDirectoryPath";
            this.txtDirectoryPath.ReadOnly = true;
            this.txtDirectoryPath.Size = new System.Drawing.Size(300, 20);
            this.txtDirectoryPath.TabIndex = 7;
            // 
            // isFullSetup
            // 
            this.isFullSetup.AutoSize = true;
            this.isFullSetup.Location = new System.Drawing.Point(123, 38);
            this.isFullSetup.Name = "isFullSetup";
            this.isFullSetup.Size = new System.Drawing.Size(73, 17);
            this.isFullSetup.TabIndex = 8;
            this.isFullSetup.Text = "Full Setup";
            this.isFullSetup.UseVisualStyleBackColor = true;
            // 
            // pictureBox1
            // 
            this.pictureBox1.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox1.Image")));
            this.pictureBox1.InitialImage = ((System.Drawing.Image)(resources.GetObject("pictureBox1.InitialImage")));
            this.pictureBox1.Location = new System.Drawing.Point(15, 12);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(95, 92);
            this.pictureBox1.TabIndex = 9;
            this.pictureBox1.TabStop = false;
            // 
            // lblError
            // 
            this.lblError.BackColor = System.Drawing.SystemColors.Control;
            this.lblError.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.lblError.Location = new System.Drawing.Point(15, 134);
            this.lblError.Name = "lblError";
            this.lblError.ReadOnly = true;
            this.lblError.Size = new System.Drawing.Size(394, 103);
            this.lblError.TabIndex = 10;
            this.lblError.Text = "";
            // 
            // isOnlyDalriMex
            // 
            this.isOnlyDalriMex.AutoSize = true;
            this.isOnlyDalriMex.Checked = true;
            this.isOnlyDalriMex.CheckState = System.Windows.Forms.CheckState.Checked;
            this.isOnlyDalriMex.Location = new System.Drawing.Point(123, 61);
            this.isOnlyDalriMex.Name = "isOnlyDalriMex";
            this.isOnlyDalriMex.Size = new System.Drawing.Size(96, 17);
            this.isOnlyDalriMex.TabIndex = 11;
            this.isOnlyDalriMex.Text = "DalriMex Only";
            this.isOnlyDalriMex.UseVisualStyleBackColor = true;
            // 
            // frmSetup
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(435, 254);
            this.Controls.Add(this.isOnlyDalriMex);
            this.Controls.Add(this.lblError);
            this.Controls.Add(this.pictureBox1);
            this.Controls.Add(this.isFullSetup);
            this.Controls.Add(this.txtDirectoryPath);
            this.Controls.Add(this.btnBrowse);
            this.Controls.Add(this.lblPercent);
            this.Controls.Add(this.btnStart);
            this.Controls.Add(this.progressBar1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Margin = new System.Windows.Forms.Padding(2);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "frmSetup";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "DalriMex суурилуулалт , шинэчлэлт";
            this.Load += new System.EventHandler(this.frmSetup_Load);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Button btnStart;
        private System.Windows.Forms.Button btnBrowse;
        private System.Windows.Forms.TextBox txtDirectoryPath;
        private System.Windows.Forms.CheckBox isFullSetup;
        private System.Windows.Forms.PictureBox pictureBox1;
        public System.Windows.Forms.RichTextBox lblError;
        public System.Windows.Forms.ProgressBar progressBar1;
        public System.Windows.Forms.Label lblPercent;
        private System.Windows.Forms.CheckBox isOnlyDalriMex;
    }
}
