/*
 * Exercises the viewer end to end against two archives, built for each test with the smpq
 * command-line tool in a fresh temporary folder. The constructor builds base.mpq and patch.mpq,
 * which hold a shared name with different text, and opens them through Viewer. Dispose closes them
 * and deletes the folder, so each test starts from the same open pair. Tests call Viewer's static
 * methods directly and reach the View window and the LuaMode dialog through their controls.
 * Private handlers are invoked through reflection.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using MpqViewer;
using Xunit;

public class Tests : IDisposable
{
    /// <summary>
    /// A random name under the temp folder; the first CreateDirectory in MakeArchive creates it.
    /// </summary>
    private string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

    public Tests()
    {
        // base.mpq is older than patch.mpq; both hold Data\readme.txt.
        string basePath = MakeArchive("base.mpq", "Data/readme.txt", "hello base", "Data/Sub/x.TXT", "sub file", "a.bin", "abc");
        string patchPath = MakeArchive("patch.mpq", "Data/readme.txt", "hello patch");
        // Base is dated a day before patch, and the tests expect patch.mpq's text for the shared
        // name.
        File.SetLastWriteTime(basePath, DateTime.Now.AddDays(-1));
        Viewer.OpenArchive(new string[] { patchPath, basePath });
    }

    public void Dispose()
    {
        // This also runs after a test has already closed the archive itself, as the listing test
        // does.
        Viewer.CloseArchive();
        Directory.Delete(dir, true);
    }

    private string MakeArchive(string archive, params string[] namesAndTexts)
    {
        string src = Path.Combine(dir, archive + ".src");
        // The arguments alternate name and text. Each text is written to a file at that name under
        // archive + ".src".
        for (int i = 0; i < namesAndTexts.Length; i += 2)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(src, namesAndTexts[i])));
            File.WriteAllText(Path.Combine(src, namesAndTexts[i]), namesAndTexts[i + 1]);
        }
        string names = string.Join(" ", namesAndTexts.Where((s, i) => i % 2 == 0));
        // smpq runs inside the source folder, so the names stay relative and become the archived
        // paths. The archive is written one level up, at dir/archive.
        Process smpq = Process.Start(new ProcessStartInfo("smpq", "-c -q ../" + archive + " " + names) { WorkingDirectory = src, UseShellExecute = false });
        smpq.WaitForExit();
        // A non-zero exit fails the test before any archive is opened.
        Assert.Equal(0, smpq.ExitCode);
        return Path.Combine(dir, archive);
    }

    private static string Sep(string name)
    {
        // Brings a backslash name to the form that FileInfo.Name uses.
        return name.Replace('\\', Path.DirectorySeparatorChar);
    }

    [Fact]
    public void ListsEveryNameOnceWithTheNewestArchivesSizes()
    {
        // Names starting with "(" are dropped because the archives may hold such extra entries.
        // Ordinal order puts "Sub" before "readme" because 'S' sorts before 'r', and puts "a.bin"
        // last because 'a' follows 'D'.
        var files = Viewer.FilterFileList("").Where(f => !f.Name.StartsWith("(")).OrderBy(f => f.Name, StringComparer.Ordinal).ToArray();
        Assert.Equal(new[] { Sep(@"Data\Sub\x.TXT"), Sep(@"Data\readme.txt"), "a.bin" }, files.Select(f => f.Name));
        // 11 is the length of "hello patch"; "hello base" would give 10, so the size comes from
        // the newer archive.
        Assert.Equal(11u, files[1].UncompressedSize);
        Assert.True(files[1].CompressedSize > 0);
        Viewer.CloseArchive();
        Assert.False(Viewer.IsOpen);
    }

    [Fact]
    public void FiltersByWildcardAndByRegex()
    {
        // x.TXT matches "*.txt" because case is ignored.
        Assert.Equal(new[] { "readme.txt", "x.TXT" }, Viewer.FilterFileList("*.txt").Select(f => Path.GetFileName(f.Name)).OrderBy(n => n));
        Assert.Equal(new[] { "a.bin" }, Viewer.FilterFileList("?.bin").Select(f => f.Name));
        // The pattern must match the whole name, so "*.tx" keeps nothing.
        Assert.Empty(Viewer.FilterFileList("*.tx"));
        // The '.' after "sub" matches either platform's separator, and case is ignored for "Sub".
        Assert.Equal(new[] { "x.TXT" }, Viewer.RegexFilterFileList(@"sub.x\.").Select(f => Path.GetFileName(f.Name)));
    }

    [Fact]
    public void ReadsTheNewestArchivesBytesWhateverCaseOrSeparator()
    {
        // Lower case and '/' still find Data\readme.txt, and the patch text wins.
        Assert.Equal("hello patch", new StreamReader(Viewer.OpenFile("data/README.txt")).ReadToEnd());
        Assert.Equal("abc", new StreamReader(Viewer.OpenFile("a.bin")).ReadToEnd());
        Assert.Null(Viewer.OpenFile(@"Data\missing.txt"));
    }

    [Fact]
    public void TheWindowListsWhatTheFilterBoxKeeps()
    {
        using (MpqViewer.View view = new MpqViewer.View())
        {
            ToolStripTextBox box = view.MainMenuStrip.Items.OfType<ToolStripTextBox>().Single();
            box.Text = "*.txt";
            // Calls the private key handler with Enter, as if it were typed into the filter box.
            typeof(MpqViewer.View).GetMethod("FilterKeyPress", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(view, new object[] { box, new KeyPressEventArgs('\r') });
            Assert.Equal(2, view.Controls.OfType<ListView>().Single().VirtualListSize);
            Assert.Equal("Files: 2", view.Controls.OfType<StatusStrip>().Single().Items[0].Text);
        }
    }

    [Fact]
    public void SortsSizesAsNumbersAndThenInReverse()
    {
        // As text the order would be "10", "100", "9", so the expected orders show that the sizes
        // compare as numbers.
        var items = new[] { "10", "9", "100" }.Select(s => new ListViewItem(new[] { "f", s, s })).ToList();
        items.Sort(new MpqViewer.View.ListViewItemComparer(1, SortOrder.Descending));
        Assert.Equal(new[] { "9", "10", "100" }, items.Select(i => i.SubItems[1].Text));
        items.Sort(new MpqViewer.View.ListViewItemComparer(1, SortOrder.Ascending));
        Assert.Equal(new[] { "100", "10", "9" }, items.Select(i => i.SubItems[1].Text));
    }

    [Fact]
    public void ExportsTheArchivedBytesOrFalseForAMissingName()
    {
        string dst = Path.Combine(dir, "out", "Sub", "x.txt");
        Assert.True(Viewer.ExportFile(@"Data\Sub\x.TXT", dst, true));
        Assert.Equal("sub file", File.ReadAllText(dst));
        // A missing name returns false and leaves no folder behind.
        Assert.False(Viewer.ExportFile("none.txt", Path.Combine(dir, "none", "none.txt")));
        Assert.False(Directory.Exists(Path.Combine(dir, "none")));
        // A bare file name goes to the current folder.
        string cwd = Environment.CurrentDirectory;
        // The current folder is switched to dir and restored in finally, so later tests see the
        // usual folder.
        Environment.CurrentDirectory = dir;
        try { Assert.True(Viewer.ExportFile("a.bin", "bare.bin")); }
        finally { Environment.CurrentDirectory = cwd; }
        Assert.Equal("abc", File.ReadAllText(Path.Combine(dir, "bare.bin")));
    }

    [Fact]
    public void ViewsAFileInAWindowOfItsOwn()
    {
        Viewer.ViewFile(@"Data\readme.txt");
        // The window is not modal, so it is found among the open forms by its title and then
        // closed.
        Form form = Application.OpenForms.Cast<Form>().Single(f => f.Text == @"Data\readme.txt");
        Assert.Equal("hello patch", form.Controls.OfType<TextBox>().Single().Text);
        form.Close();
    }

    private string RunLua(string script)
    {
        // Exposes Viewer's static calls to scripts. ExecuteLuaFile runs the file, and the dialog's
        // single text box holds what the script printed.
        LuaMode lua = new LuaMode(new Type[] { typeof(Viewer) });
        string file = Path.Combine(dir, "script.lua");
        File.WriteAllText(file, script);
        typeof(LuaMode).GetMethod("ExecuteLuaFile", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(lua, new object[] { file });
        return lua.Controls.OfType<TextBox>().Single().Text;
    }

    [Fact]
    public void LuaScriptsListReadAndExportThroughMpq()
    {
        string dst = Path.Combine(dir, "lua", "a.bin");
        // Long-bracket strings keep the backslashes in Windows paths literal.
        string output = RunLua("local files = mpq.FilterFileList('*.txt')\n"
            + "print(files.Length, mpq.RegexFilterFileList('bin$')[0].Name, mpq.OpenFile('a.bin').Length)\n"
            + "print(mpq.ExportFile('a.bin', [[" + dst + "]], true))\n");
        // print separates values with tabs and ends each line with \r\n in the box. The expected
        // values are 2 .txt files, the name a.bin and the 3 bytes of "abc".
        Assert.Equal("2\ta.bin\t3\r\ntrue\r\n", output);
        Assert.Equal("abc", File.ReadAllText(dst));
    }

    [Fact]
    public void LuaScriptsComposeAnImage()
    {
        string red = Path.Combine(dir, "red.png"), target = Path.Combine(dir, "out.png");
        using (Bitmap square = new Bitmap(2, 2))
        {
            using (Graphics g = Graphics.FromImage(square))
                g.Clear(Color.Red);
            square.Save(red);
        }
        // Places two 2x2 red squares at (0,0) and (5,3) on an 8x6 image.
        RunLua("interop.OpenImage(8, 6)\ninterop.DrawOnImage([[" + red + "]], 0, 0)\n"
            + "interop.DrawOnImage([[" + red + "]], 5, 3)\ninterop.CloseImage([[" + target + "]])\n");
        using (Bitmap result = new Bitmap(target))
        {
            Assert.Equal(new Size(8, 6), result.Size);
            // Pixel (1,1) lies in the first square and (6,4) in the second, which covers x 5–6 and
            // y 3–4. Pixel (3,3) is in neither, and its zero alpha shows the image starts
            // transparent.
            Assert.Equal(Color.Red.ToArgb(), result.GetPixel(1, 1).ToArgb());
            Assert.Equal(Color.Red.ToArgb(), result.GetPixel(6, 4).ToArgb());
            Assert.Equal(0, result.GetPixel(3, 3).A);
        }
    }

    [Fact]
    public void ExitEndsTheLuaModeDialogAndLeavesTheMainWindowUsable()
    {
        using (MpqViewer.View view = new MpqViewer.View())
        {
            view.Show();
            LuaMode lua = new LuaMode(new Type[] { typeof(Viewer) });
            // The tick arrives inside ShowDialog's modal loop, so Exit is clicked while the dialog
            // runs, and ShowDialog returns afterwards.
            Timer timer = new Timer { Interval = 200 };
            // File > Exit, clicked inside the running dialog.
            timer.Tick += (s, e) => { timer.Stop(); typeof(LuaMode).GetMethod("ExitClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(lua, new object[] { null, EventArgs.Empty }); };
            timer.Start();
            lua.ShowDialog();
            // Once ShowDialog returns, the main window is enabled again and the dialog is still
            // not disposed.
            Assert.True(view.Enabled);
            Assert.False(lua.IsDisposed);
        }
    }

    [Fact]
    public void ALuaErrorIsShownInTheWindow()
    {
        // The message from error('boom') appears in the output text instead of escaping as an
        // exception.
        Assert.Contains("boom", RunLua("error('boom')"));
    }
}
