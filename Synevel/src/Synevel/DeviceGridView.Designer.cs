using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Synevel
{
    public partial class DeviceGridView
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

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.panel = new System.Windows.Forms.Panel();
            this.dgvInfo = new System.Windows.Forms.DataGridView();
            this.headerMenuStrip = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.panel.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.dgvInfo)).BeginInit();
            this.SuspendLayout();
            // 
            // panel
            // 
            this.panel.Controls.Add(this.dgvInfo);
            this.panel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panel.Location = new System.Drawing.Point(0, 0);
            this.panel.Name = "panel";
            this.panel.Size = new System.Drawing.Size(520, 515);
            this.panel.TabIndex = 0;
            // 
            // dgvInfo
            // 
            this.dgvInfo.AllowUserToAddRows = false;
            this.dgvInfo.AllowUserToDeleteRows = false;
            this.dgvInfo.BackgroundColor = System.Drawing.SystemColors.ButtonHighlight;
            this.dgvInfo.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dgvInfo.Dock = System.Windows.Forms.DockStyle.Fill;
            this.dgvInfo.Location = new System.Drawing.Point(0, 0);
            this.dgvInfo.Name = "dgvInfo";
            this.dgvInfo.ReadOnly = true;
            this.dgvInfo.RowHeadersVisible = false;
            this.dgvInfo.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            this.dgvInfo.Size = new System.Drawing.Size(520, 515);
            this.dgvInfo.TabIndex = 3;
            this.dgvInfo.ColumnHeaderMouseClick += new System.Windows.Forms.DataGridViewCellMouseEventHandler(this.OnHeaderClick);
            this.dgvInfo.ColumnWidthChanged += new System.Windows.Forms.DataGridViewColumnEventHandler(this.OnColumnWidthChanged);
            // 
            // headerMenuStrip
            // 
            this.headerMenuStrip.AutoClose = false;
            this.headerMenuStrip.Name = "contextMenuStrip1";
            this.headerMenuStrip.ShowCheckMargin = true;
            this.headerMenuStrip.ShowImageMargin = false;
            this.headerMenuStrip.Size = new System.Drawing.Size(61, 4);
            this.headerMenuStrip.Closing += new System.Windows.Forms.ToolStripDropDownClosingEventHandler(this.OnClosing);
            // 
            // DeviceGridView
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.panel);
            this.Name = "ControllerDataGridView";
            this.Size = new System.Drawing.Size(520, 515);
            this.Load += new System.EventHandler(this.OnLoad);
            this.panel.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.dgvInfo)).EndInit();
            this.ResumeLayout(false);

        }

        #endregion

        List<Dictionary<string, string>> devicePropertyList = new List<Dictionary<string, string>>();
        List<string> deviceProperties = new List<string>();
        List<int> columnWidths = new List<int>();
        public LedLayout ledForm = new LedLayout();
        private Panel panel;
        private DataGridView dgvInfo;
        private System.Windows.Forms.ContextMenuStrip headerMenuStrip;
        private bool bBuildingDatagrid = false;
        private bool loaded = false;

        private Stopwatch updateTimer = new Stopwatch();

        public DeviceGridView()
        {
              InitializeComponent();
        }

        public void InitializeDataGridView()
        {
            List<string> visibleProperties = new List<string>();

            System.Data.DataTable datagridDataSource = new System.Data.DataTable();

            if (!loaded)
                return;

            bBuildingDatagrid = true;

            // Get the selected columns from the registry
            if (!string.IsNullOrEmpty(Utils.RegistryGetValue(Registry.LocalMachine, "D3", "Synevel", "SelectedColumns")))
            {
                foreach (string selectedColumn in Utils.RegistryGetValue(Registry.LocalMachine, "D3", "Synevel", "SelectedColumns").Split(';'))
                {
                    if (!string.IsNullOrEmpty(selectedColumn))
                        visibleProperties.Add(selectedColumn);
                }
            }

            // If no columns were previously selected, then display all of them
            if (visibleProperties.Count == 0)
            {
                foreach (string deviceProperty in deviceProperties)
                {
                    visibleProperties.Add(deviceProperty);
                }
            }

            // Get the selected Rows before the update
            int[] selectedRows = this.SelectedRows;
            // Clear out all of the existing columns
            this.dgvInfo.Columns.Clear();

            foreach (string visibleProperty in visibleProperties)
            {
                // Add a column to the DataGridView that maps it to the passed in data source
                System.Windows.Forms.DataGridViewTextBoxColumn dgvtbc = new System.Windows.Forms.DataGridViewTextBoxColumn();
                dgvtbc.DataPropertyName = visibleProperty;
                dgvtbc.HeaderText = visibleProperty;
                this.dgvInfo.Columns.Add(dgvtbc);

                datagridDataSource.Columns.Add(visibleProperty, typeof(string));
            }

            // Iterate through all of the entries in the device ID list
            foreach (Dictionary<string, string> deviceInfo in this.devicePropertyList)
            {
                // Create a new row for the DataSource
                System.Data.DataRow dataRow = datagridDataSource.NewRow();

                // Only add the fields that are supposed to be visible
                foreach (string visibleProperty in visibleProperties)
                {
                    // Don't display anything that doesn't exist in that device's properties
                    if (deviceInfo.ContainsKey(visibleProperty))
                        dataRow[visibleProperty] = deviceInfo[visibleProperty];
                }

                // Add the new entry to the table
                datagridDataSource.Rows.Add(dataRow);
            }

            dgvInfo.SuspendLayout();

            // Update the DataSource property. This will update the DataGridView
            this.dgvInfo.DataSource = datagridDataSource;

            this.dgvInfo.ClearSelection();            
            // Reselect rows after re-initialization
            foreach (int index in selectedRows)
            {
              if (index < dgvInfo.Rows.Count)
                dgvInfo.Rows[index].Selected = true;
            }

            //Set column widths
            if (this.columnWidths.Count != dgvInfo.Columns.Count)
            {
                this.columnWidths.Clear();
                // First time only
                
                for (int i = 0; i < dgvInfo.Columns.Count; i++)
                {
                    System.Windows.Forms.DataGridViewColumn column = dgvInfo.Columns[i];
                    
                    this.columnWidths.Add(column.Width);
                }
                
            }
            else
            {
                
                for (int i = 0; i < dgvInfo.Columns.Count; i++)
                {
                    dgvInfo.Columns[i].Width = this.columnWidths[i];
                }
                
            }   //End Set column widths

            dgvInfo.ResumeLayout();

            bBuildingDatagrid = false;
        }

        private void InitializeMenuStrip()
        {
            // Create a list of the fields
            List<string> visibleProperties = new List<string>();

            this.headerMenuStrip.Items.Clear();

            // Get the selected columns from the registry
            if (!string.IsNullOrEmpty(Utils.RegistryGetValue(Registry.LocalMachine, "D3", "Synevel", "SelectedColumns")))
            {
                foreach (string selectedColumn in Utils.RegistryGetValue(Registry.LocalMachine, "D3", "Synevel", "SelectedColumns").Split(';'))
                {
                    visibleProperties.Add(selectedColumn);
                }
            }

            foreach (string visibleProperty in visibleProperties)
            {
                System.Windows.Forms.ToolStripMenuItem item = new System.Windows.Forms.ToolStripMenuItem(visibleProperty);
                item.CheckOnClick = true;
                item.CheckState = System.Windows.Forms.CheckState.Checked;
                this.headerMenuStrip.Items.Add(item);
            }

            // Add the new properties to the context menu
            foreach (string deviceProperty in this.deviceProperties)
            {
                System.Windows.Forms.ToolStripMenuItem item = new System.Windows.Forms.ToolStripMenuItem(deviceProperty);
                item.CheckOnClick = true;

                // Add it if it isn't already visible
                if (!visibleProperties.Contains(deviceProperty))
                    this.headerMenuStrip.Items.Add(item);
            }

            // Add the Close label at the end and attach the listener for it
            System.Windows.Forms.ToolStripMenuItem menuItem = new System.Windows.Forms.ToolStripMenuItem("Close");
            menuItem.Click += new EventHandler(this.OnMenuItemClick);
            menuItem.BackColor = System.Drawing.Color.AliceBlue;
            this.headerMenuStrip.Items.Add(menuItem);
        }

        private void OnClosing(object sender, ToolStripDropDownClosingEventArgs e)
        {
            if (e.CloseReason == ToolStripDropDownCloseReason.ItemClicked)
                e.Cancel = true;
        }

        private void OnColumnWidthChanged(object sender, DataGridViewColumnEventArgs e)
        {
            int totalColWidth = 0;

            if (bBuildingDatagrid)
                return;

            if (this.columnWidths.Count != dgvInfo.Columns.Count)
            {
                this.columnWidths.Clear();
                // First time only
                
                for (int i = 0; i < dgvInfo.Columns.Count; i++)
                {
                    System.Windows.Forms.DataGridViewColumn column = dgvInfo.Columns[i];
                    
                    this.columnWidths.Add(column.Width);
                }
                
            }
            else
            {
                
                for (int i = 0; i < dgvInfo.Columns.Count; i++)
                {
                    System.Windows.Forms.DataGridViewColumn column = dgvInfo.Columns[i];

                    this.columnWidths[i] = column.Width;

                    totalColWidth += column.Width;

                    if (i == (dgvInfo.Columns.Count - 1))
                      this.columnWidths[i] += (this.dgvInfo.Width - totalColWidth - dgvInfo.Columns.Count);
                }
                
            }   //End Set column widths

            InitializeDataGridView();
        }

        public void OnDeviceListUpdate(List<Dictionary<string, string>> deviceStatusInfo)
        {
            if (updateTimer.ElapsedMilliseconds < 1000 &&
                deviceStatusInfo.Count == devicePropertyList.Count)
            {
                return;
            }

            // Before we can update the GUI, we have to check if we're on the correct thread.
            // If InvokeRequired returns true, then there's a good chance that the worker thread
            // is still going to get the DataGridView to continue updating. A race condition will
            // likely occur somewhere if the GUI isn't updated on the correct thread.
            if (this.dgvInfo.InvokeRequired)
            {
                DeviceListUpdateHandler dlu = new DeviceListUpdateHandler(OnDeviceListUpdate);
                this.dgvInfo.Invoke(dlu, new object[] { deviceStatusInfo });
            }
            else
            {
                bool bNewProperties = false;
                this.devicePropertyList = deviceStatusInfo;

                // Make a list of all viable properties
                foreach (Dictionary<string, string> deviceInfo in this.devicePropertyList)
                {
                    foreach (string property in deviceInfo.Keys)
                    {
                        // If this is a new device property, then add it to the list
                        if (!this.deviceProperties.Contains(property))
                        {
                            this.deviceProperties.Add(property);
                            bNewProperties = true;
                        }
                    }
                }

                if (bNewProperties)
                    InitializeMenuStrip();

                InitializeDataGridView();
                updateTimer.Reset();
                updateTimer.Start();
            }
        }

          private void OnHeaderClick(object sender, DataGridViewCellMouseEventArgs e)
          {
              // Show the context menu for the header
            if (e.Button == MouseButtons.Right)
            {
              headerMenuStrip.Show(this.dgvInfo, this.dgvInfo.GetCellDisplayRectangle(e.ColumnIndex, -1, false).Location + (System.Drawing.Size)e.Location);
            }
          }

          private void OnLoad(object sender, EventArgs e)
          {
              this.updateTimer = new Stopwatch();
              this.updateTimer.Start();

              this.dgvInfo.AutoGenerateColumns = false;

              // Use the FILL mode before firing off the first InitializeDataGridView() call so that
              // the DataGridView will expand to the size of its container if possible. After
              // we run it once to resize everything, all of the column widths will be saved and will be
              // reapplied on the next run of InitializeDataGridView() with NONE as the AutoSizeColumnsMode
              this.dgvInfo.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;

              this.headerMenuStrip.AutoClose = true;

              InitializeMenuStrip();
              this.loaded = true;
              InitializeDataGridView();

              // After the DataGridView has been initialized, we can store the sizes of columns
              this.columnWidths.Clear();
              for (int i = 0; i < dgvInfo.Columns.Count; i++)
              {
                  System.Windows.Forms.DataGridViewColumn column = dgvInfo.Columns[i];
                  this.columnWidths.Add(column.Width);
              }

              this.dgvInfo.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
          }

          private void OnMenuItemClick(object sender, EventArgs e)
          {
            System.Windows.Forms.ToolStripMenuItem menuItem = (System.Windows.Forms.ToolStripMenuItem)sender;

            // Get the string of visible columns.
            System.Text.StringBuilder visibleColumns = new System.Text.StringBuilder();

            if (String.Compare(menuItem.Text, "Close", true) == 0)
            {
                System.Windows.Forms.ToolStrip owner = menuItem.Owner;

                foreach (System.Windows.Forms.ToolStripMenuItem item in owner.Items)
                {
                    if (item.CheckState == System.Windows.Forms.CheckState.Checked)
                    {
                        visibleColumns.Append(item.Text);
                        visibleColumns.Append(";");
                    }
                }

                // Save the selected columns to the registry and re-initialize the DGV
                Utils.RegistrySetValue(Registry.LocalMachine, "D3", "Synevel", "SelectedColumns", visibleColumns.ToString().Trim(';'));
                InitializeDataGridView();
                this.headerMenuStrip.Close(ToolStripDropDownCloseReason.CloseCalled);
            }
        }

        public int[] SelectedRows
        {
          get
          {
            List<int> rows = new List<int>();
            foreach (DataGridViewRow dgvr in dgvInfo.SelectedRows) {
              rows.Add(dgvr.Index);
            }

            return rows.ToArray();
          }
        }

    }
}
