namespace VELRORA.DEVICE_FRAMEWORK
{
    partial class CTreeViewFrameworkDevices
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            // Unsubscribes from the device manager, which may outlive this control.
            if (disposing && (m_DeviceManager != null))
            {
                UnsubscribeDeviceManager(this, null);
            }
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.m_TreeViewDevices = new System.Windows.Forms.TreeView();
            this.SuspendLayout();
            // 
            // m_TreeViewDevices
            // 
            this.m_TreeViewDevices.Dock = System.Windows.Forms.DockStyle.Fill;
            this.m_TreeViewDevices.FullRowSelect = true;
            this.m_TreeViewDevices.HideSelection = false;
            this.m_TreeViewDevices.Location = new System.Drawing.Point(0, 0);
            this.m_TreeViewDevices.Name = "m_TreeViewDevices";
            this.m_TreeViewDevices.Size = new System.Drawing.Size(729, 489);
            this.m_TreeViewDevices.TabIndex = 0;
            this.m_TreeViewDevices.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.m_TreeViewDevices_AfterSelect);
            // 
            // CTreeViewFrameworkDevices
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.m_TreeViewDevices);
            this.Name = "CTreeViewFrameworkDevices";
            this.Size = new System.Drawing.Size(729, 489);
            this.ResumeLayout(false);
        }

        private System.Windows.Forms.TreeView m_TreeViewDevices;
    }
}
