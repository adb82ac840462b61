namespace RalveLor
{
    partial class frmMain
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
            this.labelPort = new System.Windows.Forms.Label();
            this.ComboPort = new System.Windows.Forms.ComboBox();
            this.labelHelp = new System.Windows.Forms.Label();
            this.Bar1 = new System.Windows.Forms.ProgressBar();
            this.SuspendLayout();
            // 
            // labelPort
            // 
            this.labelPort.AutoSize = true;
            this.labelPort.Location = new System.Drawing.Point(12, 15);
            this.labelPort.Name = "labelPort";
            this.labelPort.Size = new System.Drawing.Size(29, 13);
            this.labelPort.TabIndex = 0;
            this.labelPort.Text = "Port:";
            // 
            // ComboPort
            // 
            this.ComboPort.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.ComboPort.FormattingEnabled = true;
            this.ComboPort.Location = new System.Drawing.Point(110, 12);
            this.ComboPort.Name = "ComboPort";
            this.ComboPort.Size = new System.Drawing.Size(262, 21);
            this.ComboPort.TabIndex = 1;
            this.ComboPort.SelectionChangeCommitted += new System.EventHandler(this.ComboPort_SelectionChangeCommitted);
            // 
            // labelHelp
            // 
            this.labelHelp.Location = new System.Drawing.Point(12, 48);
            this.labelHelp.Name = "labelHelp";
            this.labelHelp.Size = new System.Drawing.Size(360, 40);
            this.labelHelp.TabIndex = 2;
            this.labelHelp.Text = "Help";
            // 
            // Bar1
            // 
            this.Bar1.Location = new System.Drawing.Point(12, 55);
            this.Bar1.Name = "Bar1";
            this.Bar1.Size = new System.Drawing.Size(360, 23);
            this.Bar1.TabIndex = 3;
            this.Bar1.Visible = false;
            // 
            // frmMain
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(384, 100);
            this.Controls.Add(this.Bar1);
            this.Controls.Add(this.labelHelp);
            this.Controls.Add(this.ComboPort);
            this.Controls.Add(this.labelPort);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.Name = "frmMain";
            this.Text = "Title";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.frmMain_FormClosing);
            this.Load += new System.EventHandler(this.frmMain_Load);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Label labelPort;
        internal System.Windows.Forms.ComboBox ComboPort;
        public System.Windows.Forms.Label labelHelp;
        public System.Windows.Forms.ProgressBar Bar1;
    }
}
