/*
 * Shows a jagged array of strings in a read-only grid with a close button; the constructor builds
 * one column per entry of the first row and one grid row per inner array.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace PririTor
{
    /// <summary>
    /// Description of PreviewSpreadDialog.
    /// </summary>
    public class PreviewSpreadDialog : System.Windows.Forms.Form
    {
        /// <summary>
        /// Designer variable used to keep track of non-visual components.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.DataGridView dataGridView1;
        private System.Windows.Forms.Button bthClose;
        private System.Windows.Forms.SplitContainer splitContainer1;

        /// <summary>
        /// Disposes resources used by the form.
        /// </summary>
        /// <param name="disposing">true if managed resources should be
        /// disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer support methods
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(PririTor.PreviewSpreadDialog));
            this.dataGridView1 = new System.Windows.Forms.DataGridView();
            this.bthClose = new System.Windows.Forms.Button();
            this.splitContainer1 = new System.Windows.Forms.SplitContainer();
            ((System.ComponentModel.ISupportInitialize)(this.dataGridView1)).BeginInit();
            this.splitContainer1.Panel2.SuspendLayout();
            this.splitContainer1.SuspendLayout();
            this.SuspendLayout();
            // 
            // dataGridView1
            // 
            this.dataGridView1.AllowUserToAddRows = false;
            this.dataGridView1.AllowUserToDeleteRows = false;
            this.dataGridView1.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            resources.ApplyResources(this.dataGridView1, "dataGridView1");
            this.dataGridView1.Name = "dataGridView1";
            this.dataGridView1.ReadOnly = true;
            // 
            // bthClose
            // 
            resources.ApplyResources(this.bthClose, "bthClose");
            this.bthClose.Name = "bthClose";
            this.bthClose.UseVisualStyleBackColor = true;
            this.bthClose.Click += new System.EventHandler(this.bthClose_Click);
            // 
            // splitContainer1
            // 
            resources.ApplyResources(this.splitContainer1, "splitContainer1");
            this.splitContainer1.FixedPanel = System.Windows.Forms.FixedPanel.Panel2;
            this.splitContainer1.Name = "splitContainer1";
            // 
            // splitContainer1.Panel2
            // 
            this.splitContainer1.Panel2.Controls.Add(this.bthClose);
            // 
            // PreviewSpreadDialog
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.dataGridView1);
            this.Controls.Add(this.splitContainer1);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "PreviewSpreadDialog";
            ((System.ComponentModel.ISupportInitialize)(this.dataGridView1)).EndInit();
            this.splitContainer1.Panel2.ResumeLayout(false);
            this.splitContainer1.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #endregion
        public PreviewSpreadDialog(string[][] grid)
        {
            //
            // The InitializeComponent() call is required for Windows Forms designer support.
            //
            InitializeComponent();

            // The column count comes from grid[0], so an empty grid throws
            // IndexOutOfRangeException; columns are named "0", "1" and so on, with blank headers.
            for (int i = 0; i < grid[0].Length; i++)
            {
                dataGridView1.Columns.Add("" + i, "");
            }
            for (int i = 0; i < grid.Length; i++)
            {
                // Each string[] becomes the params object[] of Rows.Add, so each string fills one
                // cell of the new row.
                dataGridView1.Rows.Add(grid[i]);
            }
        }

        /// <summary>
        /// Closes the form.
        /// </summary>
        private void bthClose_Click(object sender, System.EventArgs e)
        {
            this.Close();
        }
    }
}
