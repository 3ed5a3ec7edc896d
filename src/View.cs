/*
 * Shows the files of the opened archives in a virtual list view and lets the user filter, sort,
 * view and export them. Opening files hands them to Viewer, and LoadList then rebuilds the private
 * list of rows from the current filter, plain or regex. The list view holds no items itself; it
 * asks for each row by index from that list, so sorting reorders the list in place and repaints.
 * Export and double-click read selected indices back into the same list. The Lua dialog is created
 * once and reused, so its Lua state survives between openings.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.IO;

namespace MpqViewer
{
    public class View : Form
    {
        /// <summary>
        /// Created on first use and kept, so scripts and workspace persist across openings.
        /// </summary>
        private LuaMode lua;
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.MenuStrip menuStrip1;
        private System.Windows.Forms.ToolStripMenuItem fileToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem openToolStripMenuItem;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
        private System.Windows.Forms.ToolStripMenuItem exitToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem exportToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem saveFileToolStripMenuItem;
        private System.Windows.Forms.ListView lv01;
        private System.Windows.Forms.OpenFileDialog openFD01;
        private System.Windows.Forms.ColumnHeader ch01;
        private System.Windows.Forms.ToolStripTextBox toolStripTextBox1;
        private System.Windows.Forms.ToolStripMenuItem filterToolStripMenuItem;
        private System.Windows.Forms.FolderBrowserDialog folderBD01;
        private System.Windows.Forms.ToolStripMenuItem optionsToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem keepStructOption;
        private System.Windows.Forms.ToolStripMenuItem swithToLuaModeToolStripMenuItem;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator2;
        private System.Windows.Forms.ToolStripMenuItem useRegexOption;
        private System.Windows.Forms.ToolStripMenuItem useRawOption;
        private System.Windows.Forms.ColumnHeader ch02;
        private System.Windows.Forms.ColumnHeader ch03;
        private System.Windows.Forms.StatusStrip statusStrip1;
        private System.Windows.Forms.ToolStripStatusLabel statusNumFiles;
        private System.Windows.Forms.ToolStripStatusLabel statusNumSelFiles;

        /// <summary>
        /// Applied filter text; it changes only when Enter is pressed in the filter box.
        /// </summary>
        private string filter = "";
        /// <summary>
        /// Backing rows for the virtual list view: row i on screen is list[i], so this list and
        /// VirtualListSize have to match.
        /// </summary>
        private List<ListViewItem> list = new List<ListViewItem>();
        /// <summary>
        /// Order used by the next column click; it flips after every click.
        /// </summary>
        private SortOrder m_Order = SortOrder.Descending;

        public View()
        {
            InitializeComponent();
        }

        private void OpenFileClick(object sender, EventArgs e)
        {
            if (openFD01.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                this.Text = "MpqViewer - " + String.Join(", ", openFD01.FileNames);

                Viewer.OpenArchive(openFD01.FileNames);
                
                LoadList();
            }
        }

        private void ExitClick(object sender, EventArgs e)
        {
            Application.Exit();
        }

        /// <summary>
        /// With no archive open the list ends up empty and the status shows "Files: 0".
        /// </summary>
        private void LoadList()
        {
            lv01.BeginUpdate();

            list.Clear();
            if (Viewer.IsOpen)
            {
                wow.archive.MpqArchive.FileInfo[] files;

                if (useRegexOption.Checked)
                    files = Viewer.RegexFilterFileList(filter);
                else
                    files = Viewer.FilterFileList(filter);

                foreach (wow.archive.MpqArchive.FileInfo i in files)
                {
                    // Sub-item order matches the columns File, Compressed Size, Uncompressed Size;
                    // sizes are stored as text and the comparer parses them back.
                    this.list.Add(new ListViewItem(new string[] { i.Name, i.CompressedSize.ToString(), i.UncompressedSize.ToString() }));
                }
            }

            // Set after the list is rebuilt so the view never requests an index past its end.
            lv01.VirtualListSize = list.Count;

            lv01.EndUpdate();

            statusNumFiles.Text = "Files: " + list.Count;
        }

        private void FilterKeyPress(object sender, KeyPressEventArgs e)
        {
            // Enter arrives as '\r'; filtering runs only then, not on each keystroke.
            if (e.KeyChar == '\r')
            {
                this.filter = toolStripTextBox1.Text;
                LoadList();
            }
        }

        private void SaveFileClick(object sender, EventArgs e)
        {
            if (lv01.SelectedIndices.Count >= 1)
            {
                if (folderBD01.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    string path, name;
                    // The trailing separator keeps the prefix test from accepting a sibling
                    // folder, e.g. "C:\out2\x" does not start with "C:\out\".
                    string baseDir = Path.GetFullPath(folderBD01.SelectedPath + Path.DirectorySeparatorChar);

                    foreach (int i in lv01.SelectedIndices)
                    {
                        name = this.list[i].Text;
                        path = folderBD01.SelectedPath + Path.DirectorySeparatorChar;
                        // Without the structure option only the last name segment is kept: for
                        // "a\b\c.txt" the padded "\a\b\c.txt" has its last separator at 4, and
                        // Substring(4) of the unpadded name gives "c.txt"; a name with no
                        // separator yields 0 and stays whole.
                        path += (keepStructOption.Checked)
                            ? name
                            : name.Substring((Path.DirectorySeparatorChar + name).LastIndexOf(Path.DirectorySeparatorChar));
                        // Resolves any ".." parts, so an entry that would land outside the chosen
                        // folder, or on the folder itself, fails the test below and is skipped.
                        path = Path.GetFullPath(path);
                        if (path.Length <= baseDir.Length || !path.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
                            continue;
                        Viewer.ExportFile(name, path, useRawOption.Checked);
                    }
                }
            }
        }

        /// <summary>
        /// Called by the virtual list view for each row it needs to draw.
        /// </summary>
        private void RetrieveVirtualItem(object sender, RetrieveVirtualItemEventArgs e)
        {
            e.Item = list[e.ItemIndex];
        }

        private void SelectedIndexChanged(object sender, EventArgs e)
        {
            statusNumSelFiles.Text = "Selected Files: " + lv01.SelectedIndices.Count;
        }

        private void SwitchToLuaModeToolClick(object sender, EventArgs e)
        {
            if (lua == null)
                lua = new LuaMode(new Type[] { typeof(Viewer) });

            // Modal; it returns once LuaMode sets its DialogResult on Exit.
            lua.ShowDialog();
        }

        private void DoubleClickItem(object sender, EventArgs e)
        {
            // Acts only when exactly one row is selected.
            if (lv01.SelectedIndices.Count == 1)
                Viewer.ViewFile(list[lv01.SelectedIndices[0]].Text);
        }

        private void ColumnClick(object sender, ColumnClickEventArgs e)
        {
            // Sorts the backing list itself; Refresh then redraws the rows from their new
            // positions.
            list.Sort(new ListViewItemComparer(e.Column, this.m_Order));

            lv01.Refresh();

            // The first click uses Descending, which the comparer turns into smallest-first, e.g.
            // sizes 10, 2, 300 become 2, 10, 300, and the next click gives 300, 10, 2.
            this.m_Order = (m_Order == SortOrder.Descending) ? SortOrder.Ascending : SortOrder.Descending;
        }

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
            this.menuStrip1 = new System.Windows.Forms.MenuStrip();
            this.fileToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.openToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.exitToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.exportToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.saveFileToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.optionsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.swithToLuaModeToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
            this.keepStructOption = new System.Windows.Forms.ToolStripMenuItem();
            this.useRegexOption = new System.Windows.Forms.ToolStripMenuItem();
            this.useRawOption = new System.Windows.Forms.ToolStripMenuItem();
            this.filterToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripTextBox1 = new System.Windows.Forms.ToolStripTextBox();
            this.lv01 = new System.Windows.Forms.ListView();
            this.ch01 = new System.Windows.Forms.ColumnHeader();
            this.ch02 = new System.Windows.Forms.ColumnHeader();
            this.ch03 = new System.Windows.Forms.ColumnHeader();
            this.openFD01 = new System.Windows.Forms.OpenFileDialog();
            this.folderBD01 = new System.Windows.Forms.FolderBrowserDialog();
            this.statusStrip1 = new System.Windows.Forms.StatusStrip();
            this.statusNumFiles = new System.Windows.Forms.ToolStripStatusLabel();
            this.statusNumSelFiles = new System.Windows.Forms.ToolStripStatusLabel();
            this.menuStrip1.SuspendLayout();
            this.statusStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // menuStrip1
            // 
            this.menuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
                this.fileToolStripMenuItem,
                this.exportToolStripMenuItem,
                this.optionsToolStripMenuItem,
                this.filterToolStripMenuItem,
                this.toolStripTextBox1});
            this.menuStrip1.Location = new System.Drawing.Point(0, 0);
            this.menuStrip1.Name = "menuStrip1";
            this.menuStrip1.Size = new System.Drawing.Size(702, 27);
            this.menuStrip1.TabIndex = 0;
            this.menuStrip1.Text = "menuStrip1";
            // 
            // fileToolStripMenuItem
            // 
            this.fileToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
                this.openToolStripMenuItem,
                this.toolStripSeparator1,
                this.exitToolStripMenuItem});
            this.fileToolStripMenuItem.Name = "fileToolStripMenuItem";
            this.fileToolStripMenuItem.Size = new System.Drawing.Size(37, 23);
            this.fileToolStripMenuItem.Text = "File";
            // 
            // openToolStripMenuItem
            // 
            this.openToolStripMenuItem.Name = "openToolStripMenuItem";
            this.openToolStripMenuItem.Size = new System.Drawing.Size(133, 22);
            this.openToolStripMenuItem.Text = "Open File...";
            this.openToolStripMenuItem.Click += new System.EventHandler(this.OpenFileClick);
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new System.Drawing.Size(130, 6);
            // 
            // exitToolStripMenuItem
            // 
            this.exitToolStripMenuItem.Name = "exitToolStripMenuItem";
            this.exitToolStripMenuItem.Size = new System.Drawing.Size(133, 22);
            this.exitToolStripMenuItem.Text = "Exit";
            this.exitToolStripMenuItem.Click += new System.EventHandler(this.ExitClick);
            // 
            // exportToolStripMenuItem
            // 
            this.exportToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
                this.saveFileToolStripMenuItem});
            this.exportToolStripMenuItem.Name = "exportToolStripMenuItem";
            this.exportToolStripMenuItem.Size = new System.Drawing.Size(52, 23);
            this.exportToolStripMenuItem.Text = "Export";
            // 
            // saveFileToolStripMenuItem
            // 
            this.saveFileToolStripMenuItem.Name = "saveFileToolStripMenuItem";
            this.saveFileToolStripMenuItem.Size = new System.Drawing.Size(128, 22);
            this.saveFileToolStripMenuItem.Text = "Save File...";
            this.saveFileToolStripMenuItem.Click += new System.EventHandler(this.SaveFileClick);
            // 
            // optionsToolStripMenuItem
            // 
            this.optionsToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
                this.swithToLuaModeToolStripMenuItem,
                this.toolStripSeparator2,
                this.keepStructOption,
                this.useRegexOption,
                this.useRawOption});
            this.optionsToolStripMenuItem.Name = "optionsToolStripMenuItem";
            this.optionsToolStripMenuItem.Size = new System.Drawing.Size(61, 23);
            this.optionsToolStripMenuItem.Text = "Options";
            // 
            // swithToLuaModeToolStripMenuItem
            // 
            this.swithToLuaModeToolStripMenuItem.Name = "swithToLuaModeToolStripMenuItem";
            this.swithToLuaModeToolStripMenuItem.Size = new System.Drawing.Size(194, 22);
            this.swithToLuaModeToolStripMenuItem.Text = "Switch to LuaMode";
            this.swithToLuaModeToolStripMenuItem.Click += new System.EventHandler(this.SwitchToLuaModeToolClick);
            // 
            // toolStripSeparator2
            // 
            this.toolStripSeparator2.Name = "toolStripSeparator2";
            this.toolStripSeparator2.Size = new System.Drawing.Size(191, 6);
            // 
            // keepStructOption
            // 
            this.keepStructOption.CheckOnClick = true;
            this.keepStructOption.Name = "keepStructOption";
            this.keepStructOption.Size = new System.Drawing.Size(194, 22);
            this.keepStructOption.Text = "Keep Archive Structure";
            // 
            // useRegexOption
            // 
            this.useRegexOption.CheckOnClick = true;
            this.useRegexOption.Name = "useRegexOption";
            this.useRegexOption.Size = new System.Drawing.Size(194, 22);
            this.useRegexOption.Text = "Use RegexFilter";
            // 
            // useRawOption
            // 
            this.useRawOption.CheckOnClick = true;
            this.useRawOption.Name = "useRawOption";
            this.useRawOption.Size = new System.Drawing.Size(194, 22);
            this.useRawOption.Text = "Use RawExport";
            // 
            // filterToolStripMenuItem
            // 
            this.filterToolStripMenuItem.Name = "filterToolStripMenuItem";
            this.filterToolStripMenuItem.Size = new System.Drawing.Size(48, 23);
            this.filterToolStripMenuItem.Text = "Filter:";
            // 
            // toolStripTextBox1
            // 
            this.toolStripTextBox1.Name = "toolStripTextBox1";
            this.toolStripTextBox1.Size = new System.Drawing.Size(200, 23);
            this.toolStripTextBox1.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.FilterKeyPress);
            // 
            // lv01
            // 
            this.lv01.AllowDrop = true;
            this.lv01.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                | System.Windows.Forms.AnchorStyles.Left)
                | System.Windows.Forms.AnchorStyles.Right)));
            this.lv01.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
                this.ch01,
                this.ch02,
                this.ch03});
            this.lv01.FullRowSelect = true;
            this.lv01.GridLines = true;
            this.lv01.Location = new System.Drawing.Point(0, 25);
            this.lv01.Name = "lv01";
            this.lv01.Size = new System.Drawing.Size(702, 431);
            this.lv01.TabIndex = 1;
            this.lv01.UseCompatibleStateImageBehavior = false;
            this.lv01.View = System.Windows.Forms.View.Details;
            this.lv01.VirtualMode = true;
            this.lv01.SelectedIndexChanged += new System.EventHandler(this.SelectedIndexChanged);
            this.lv01.DoubleClick += new System.EventHandler(this.DoubleClickItem);
            this.lv01.ColumnClick += new System.Windows.Forms.ColumnClickEventHandler(this.ColumnClick);
            this.lv01.RetrieveVirtualItem += new System.Windows.Forms.RetrieveVirtualItemEventHandler(this.RetrieveVirtualItem);
            // 
            // ch01
            // 
            this.ch01.Tag = "System.String";
            this.ch01.Text = "File";
            this.ch01.Width = 400;
            // 
            // ch02
            // 
            this.ch02.Tag = "System.Int32";
            this.ch02.Text = "Compressed Size";
            this.ch02.Width = 99;
            // 
            // ch03
            // 
            this.ch03.Tag = "System.Int32";
            this.ch03.Text = "Uncompressed Size";
            this.ch03.Width = 111;
            // 
            // openFD01
            // 
            this.openFD01.DefaultExt = "mpq";
            this.openFD01.Filter = "*.mpq|*.mpq";
            this.openFD01.Multiselect = true;
            // 
            // folderBD01
            // 
            this.folderBD01.RootFolder = System.Environment.SpecialFolder.MyComputer;
            // 
            // statusStrip1
            // 
            this.statusStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
                this.statusNumFiles,
                this.statusNumSelFiles});
            this.statusStrip1.Location = new System.Drawing.Point(0, 459);
            this.statusStrip1.Name = "statusStrip1";
            this.statusStrip1.Size = new System.Drawing.Size(702, 22);
            this.statusStrip1.TabIndex = 2;
            this.statusStrip1.Text = "statusStrip1";
            // 
            // statusNumFiles
            // 
            this.statusNumFiles.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.statusNumFiles.Name = "statusNumFiles";
            this.statusNumFiles.Size = new System.Drawing.Size(42, 17);
            this.statusNumFiles.Text = "Files: 0";
            // 
            // statusNumSelFiles
            // 
            this.statusNumSelFiles.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.statusNumSelFiles.Name = "statusNumSelFiles";
            this.statusNumSelFiles.Size = new System.Drawing.Size(89, 17);
            this.statusNumSelFiles.Text = "Selected Files: 0";
            // 
            // View
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(702, 481);
            this.Controls.Add(this.statusStrip1);
            this.Controls.Add(this.lv01);
            this.Controls.Add(this.menuStrip1);
            this.MainMenuStrip = this.menuStrip1;
            this.Name = "View";
            this.Text = "MpqViewer";
            this.WindowState = System.Windows.Forms.FormWindowState.Maximized;
            this.menuStrip1.ResumeLayout(false);
            this.menuStrip1.PerformLayout();
            this.statusStrip1.ResumeLayout(false);
            this.statusStrip1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        /// <summary>
        /// Compares rows on one column's text, numerically when both values parse as numbers, else
        /// as strings.
        /// </summary>
        public class ListViewItemComparer : IComparer<ListViewItem>
        {
            private int m_ColumnIndex;
            private SortOrder m_SortOrder;

            public ListViewItemComparer(int column_index, SortOrder sort_order)
            {
                m_ColumnIndex = column_index;
                m_SortOrder = sort_order;
            }

            public int Compare(ListViewItem x, ListViewItem y)
            {
                string A = x.SubItems[m_ColumnIndex].Text;
                string B = y.SubItems[m_ColumnIndex].Text;

                double numA, numB;

                // Numbers are compared as values, so "9" comes before "10", while as strings "10"
                // would come first; if only one side parses, both fall back to string comparison.
                if (double.TryParse(A, out numA) && double.TryParse(B, out numB))
                {
                    Comparer<double> comparer = Comparer<double>.Default;

                    // Descending returns the plain comparison, so smaller values come first;
                    // Ascending swaps the operands.
                    if (m_SortOrder == SortOrder.Descending)
                        return comparer.Compare(numA, numB);
                    else
                        return comparer.Compare(numB, numA);
                }
                else
                {
                    // String CompareTo follows the current culture's rules, not ordinal order.
                    if (m_SortOrder == SortOrder.Descending)
                        return A.CompareTo(B);
                    else
                        return B.CompareTo(A);
                }
            }

        }
    }
}
