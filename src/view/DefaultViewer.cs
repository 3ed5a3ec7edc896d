using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace MpqViewer.view
{
    public class DefaultViewer : BaseViewer
    {
        /// <summary>
        /// Shows the content as text in a window of its own, titled with the name; the window is
        /// not modal, so the main window stays usable.
        /// </summary>
        public override void ViewFile(Stream srcStream, string name)
        {
            Form form = new Form();
            TextBox tb = new TextBox();
            tb.BackColor = Color.White;
            tb.Dock = DockStyle.Fill;
            tb.Multiline = true;
            tb.ReadOnly = true;
            tb.ScrollBars = ScrollBars.Both;
            using (StreamReader reader = new StreamReader(srcStream))
                tb.Text = reader.ReadToEnd();
            form.ClientSize = new Size(501, 285);
            form.Controls.Add(tb);
            form.Text = name;
            form.Show();
        }
    }
}
