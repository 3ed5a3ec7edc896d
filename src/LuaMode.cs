/*
 * Hosts a Lua interpreter in a small dialog whose read-only text box shows what scripts print. The
 * constructor builds the engine, and Init then points native module lookup at the executable's
 * folder, creates the interop table, registers this form's exported methods on this instance and
 * runs the built-in default script. The workspace path is published next, and the exported methods
 * of the passed types are registered last, with no target object. Scripts picked from the menu run
 * on the UI thread. The three image methods share one bitmap and its Graphics, so scripts call
 * OpenImage, then DrawOnImage, then CloseImage.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using NLua;
using wow;
using System.IO;
using MpqViewer.Properties;
using System.Reflection;

namespace MpqViewer
{
    public class LuaMode : Form
    {
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.MenuStrip menuStrip1;
        private System.Windows.Forms.ToolStripMenuItem fileToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem openLuaScriptToolStripMenuItem;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
        private System.Windows.Forms.ToolStripMenuItem exitToolStripMenuItem;
        private System.Windows.Forms.TextBox tb01;
        private System.Windows.Forms.OpenFileDialog openFD01;
        private System.Windows.Forms.ToolStripMenuItem selectToolStripMenuItem;
        private System.Windows.Forms.FolderBrowserDialog folderBD01;

        private Lua mLuaEngine;
        /// <summary>
        /// Ends with a separator; shown in the title and readable by scripts as interop.workspace.
        /// </summary>
        private string mWorkspace = @"C:\";
        /// <summary>
        /// Set by OpenImage and used by DrawOnImage; both are disposed by CloseImage.
        /// </summary>
        private Graphics gfx;
        private Bitmap bmp;

        /// <summary>
        /// SetWorkspace writes into the interop table that Init creates, so Init has to run first.
        /// </summary>
        public LuaMode(Type[] ExportedTypes)
        {
            InitializeComponent();
            mLuaEngine = new Lua();
            Init();
            SetWorkspace();
            RegisterMethods(ExportedTypes);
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
            this.openLuaScriptToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.selectToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.exitToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.tb01 = new System.Windows.Forms.TextBox();
            this.openFD01 = new System.Windows.Forms.OpenFileDialog();
            this.folderBD01 = new System.Windows.Forms.FolderBrowserDialog();
            this.menuStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // menuStrip1
            // 
            this.menuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
                this.fileToolStripMenuItem});
            this.menuStrip1.Location = new System.Drawing.Point(0, 0);
            this.menuStrip1.Name = "menuStrip1";
            this.menuStrip1.Size = new System.Drawing.Size(501, 24);
            this.menuStrip1.TabIndex = 0;
            this.menuStrip1.Text = "menuStrip1";
            // 
            // fileToolStripMenuItem
            // 
            this.fileToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
                this.openLuaScriptToolStripMenuItem,
                this.selectToolStripMenuItem,
                this.toolStripSeparator1,
                this.exitToolStripMenuItem});
            this.fileToolStripMenuItem.Name = "fileToolStripMenuItem";
            this.fileToolStripMenuItem.Size = new System.Drawing.Size(35, 20);
            this.fileToolStripMenuItem.Text = "File";
            // 
            // openLuaScriptToolStripMenuItem
            // 
            this.openLuaScriptToolStripMenuItem.Name = "openLuaScriptToolStripMenuItem";
            this.openLuaScriptToolStripMenuItem.Size = new System.Drawing.Size(179, 22);
            this.openLuaScriptToolStripMenuItem.Text = "Open LuaScript...";
            this.openLuaScriptToolStripMenuItem.Click += new System.EventHandler(this.OpenLuaScriptClick);
            // 
            // selectToolStripMenuItem
            // 
            this.selectToolStripMenuItem.Name = "selectToolStripMenuItem";
            this.selectToolStripMenuItem.Size = new System.Drawing.Size(179, 22);
            this.selectToolStripMenuItem.Text = "Open Workspace...";
            this.selectToolStripMenuItem.Click += new System.EventHandler(this.OpenWorkspaceClick);
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new System.Drawing.Size(176, 6);
            // 
            // exitToolStripMenuItem
            // 
            this.exitToolStripMenuItem.Name = "exitToolStripMenuItem";
            this.exitToolStripMenuItem.Size = new System.Drawing.Size(179, 22);
            this.exitToolStripMenuItem.Text = "Exit";
            this.exitToolStripMenuItem.Click += new System.EventHandler(this.ExitClick);
            // 
            // tb01
            // 
            this.tb01.BackColor = System.Drawing.Color.White;
            this.tb01.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tb01.Location = new System.Drawing.Point(0, 24);
            this.tb01.Multiline = true;
            this.tb01.Name = "tb01";
            this.tb01.ReadOnly = true;
            this.tb01.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.tb01.Size = new System.Drawing.Size(501, 261);
            this.tb01.TabIndex = 1;
            // 
            // openFD01
            // 
            this.openFD01.Filter = "*.lua|*.lua";
            // 
            // folderBD01
            // 
            this.folderBD01.SelectedPath = @"C:\";
            // 
            // LuaMode
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(501, 285);
            this.Controls.Add(this.tb01);
            this.Controls.Add(this.menuStrip1);
            this.MainMenuStrip = this.menuStrip1;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "LuaMode";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.Text = "LuaMode";
            this.menuStrip1.ResumeLayout(false);
            this.menuStrip1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private void ExitClick(object sender, EventArgs e)
        {
            // The dialog result ends ShowDialog and enables the main window again, which hiding
            // alone does not do under Mono.
            this.DialogResult = DialogResult.Cancel;
            this.Hide();
        }

        private void OpenLuaScriptClick(object sender, EventArgs e)
        {
            if (openFD01.ShowDialog() == DialogResult.OK)
            {
                ExecuteLuaFile(openFD01.FileName);
            }
        }

        private void OpenWorkspaceClick(object sender, EventArgs e)
        {
            if (folderBD01.ShowDialog() == DialogResult.OK)
            {
                // Appending a separator before GetFullPath gives a trailing one, e.g. "D:\data"
                // becomes "D:\data\", so scripts can join file names directly.
                mWorkspace = Path.GetFullPath(folderBD01.SelectedPath + @"\");
                SetWorkspace();
            }
        }

        /// <summary>
        /// A null target fits static methods such as those of Viewer, since there is no object to
        /// call instance methods on.
        /// </summary>
        private void RegisterMethods(Type[] ExportTypes)
        {
            foreach (Type type in ExportTypes)
            {
                RegisterMethods(type, null);
            }
        }

        /// <summary>
        /// Walks the public methods and registers each one carrying the attribute; a non-global one
        /// goes under its table, e.g. Viewer.OpenFile with Table "mpq" becomes "mpq.OpenFile", and
        /// an empty Table falls back to the type name.
        /// </summary>
        private void RegisterMethods(Type ExportType, object Target)
        {
            string tableName, methodName;
            LuaExportAttribute[] attrs;

            foreach (MethodInfo method in ExportType.GetMethods())
            {
                attrs = (LuaExportAttribute[])method.GetCustomAttributes(typeof(LuaExportAttribute), false);
                if (attrs.Length == 1)
                {
                    methodName = method.Name;

                    if (!attrs[0].Global)
                    {
                        tableName = (String.IsNullOrEmpty(attrs[0].Table)) ? ExportType.Name : attrs[0].Table;

                        // The table is created only when missing, so several types or calls can
                        // add functions to one table without replacing the earlier ones.
                        if (mLuaEngine[tableName] == null)
                            mLuaEngine.NewTable(tableName);

                        methodName = tableName + "." + methodName;

                    }
                    mLuaEngine.RegisterFunction(methodName, Target, method);
                }
            }
        }

        private void SetWorkspace()
        {
            this.Text = "LuaMode - " + mWorkspace;
            mLuaEngine["interop.workspace"] = mWorkspace;
        }

        private void Init()
        {
            // With this pattern, a require of a native module named foo looks for foo.dll next to
            // the executable.
            mLuaEngine["package.cpath"] = Path.GetDirectoryName(Application.ExecutablePath) + Path.DirectorySeparatorChar + "?.dll";
            mLuaEngine.NewTable("interop");
            // Registers print, clear, pulse and the image methods with this form as target, so
            // scripts reach its text box and bitmap.
            RegisterMethods(this.GetType(), this);
            // Runs after the interop functions exist so the default script can already call them.
            mLuaEngine.DoString(Resources.DefaultLua);
        }

        /// <summary>
        /// A script error is shown in the text box rather than thrown, so the dialog stays open and
        /// the Lua state is kept for the next script.
        /// </summary>
        private void ExecuteLuaFile(string file)
        {
            try
            {
                mLuaEngine.DoFile(file);
            }
            catch (Exception e)
            {
                print(e.Message);
            }
        }

        [LuaExport(Table = "interop")]
        public void OpenImage(int X, int Y)
        {
            // The size is in pixels, e.g. OpenImage(256, 128) gives a 256 by 128 canvas.
            bmp = new Bitmap(X, Y);
            gfx = Graphics.FromImage(bmp);
        }

        [LuaExport(Table = "interop")]
        public void DrawOnImage(string file, int X, int Y)
        {
            // Draws at its own size with its top-left corner at X,Y; the loaded image is released
            // right after drawing.
            using (Image image = Image.FromFile(file))
                gfx.DrawImageUnscaled(image, X, Y);
            gfx.Flush();
        }

        [LuaExport(Table = "interop")]
        public void CloseImage(string target)
        {
            // Always written as PNG whatever the target's extension; after disposal a new
            // OpenImage is needed before drawing again.
            bmp.Save(target, System.Drawing.Imaging.ImageFormat.Png);
            bmp.Dispose();
            gfx.Dispose();
        }

        [LuaExport(Table="interop")]
        public void print(string str)
        {
            // No line break is added, so scripts put in their own.
            tb01.AppendText(str);
            pulse();
        }

        [LuaExport(Table = "interop")]
        public void clear()
        {
            tb01.Clear();
            pulse();
        }

        [LuaExport(Table = "interop")]
        public void pulse()
        {
            // Lets the window repaint and handle input while a long script holds the UI thread.
            Application.DoEvents();
        }
    }
}
