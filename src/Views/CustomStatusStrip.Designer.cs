namespace AutoSync.Views
{
    partial class CustomStatusStrip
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

        private void InitializeComponent()
        {
            this.applicationLabel = new System.Windows.Forms.ToolStripStatusLabel();
            this.branchLabel = new System.Windows.Forms.ToolStripStatusLabel();
            this.terminalLabel = new System.Windows.Forms.ToolStripStatusLabel();
            this.SuspendLayout();
            // 
            // applicationLabel
            // 
            this.applicationLabel.BackColor = System.Drawing.Color.SteelBlue;
            this.applicationLabel.Name = "applicationLabel";
            // 
            // branchLabel
            // 
            this.branchLabel.BackColor = System.Drawing.Color.SeaGreen;
            this.branchLabel.Name = "branchLabel";
            // 
            // terminalLabel
            // 
            this.terminalLabel.BackColor = System.Drawing.Color.DimGray;
            this.terminalLabel.Name = "terminalLabel";
            // 
            // CustomStatusStrip
            // 
            this.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.applicationLabel,
            this.branchLabel,
            this.terminalLabel});
            this.ResumeLayout(false);
        }

        private System.Windows.Forms.ToolStripStatusLabel applicationLabel;
        private System.Windows.Forms.ToolStripStatusLabel branchLabel;
        private System.Windows.Forms.ToolStripStatusLabel terminalLabel;
    }
}
