// A stand-in for Explorer, which loads the context-menu extension on Windows and isn't here: it takes
// file paths on its command line, shows them, and on a right-click shows the extension's menu.
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using EvroNo;

namespace ExplorerHost
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            var paths = args.Select(Path.GetFullPath).ToList();
            ContextMenuStrip menu = new PritaZaExtension().QueryContextMenu(paths);
            if (menu == null)
            {
                Console.WriteLine("The extension offers no menu for: " + string.Join(", ", paths));
                return;
            }

            Application.EnableVisualStyles();
            var files = new ListBox();
            files.Dock = DockStyle.Fill;
            files.Items.AddRange(paths.ToArray());
            // Like Explorer, it builds a menu of its own from the extension's items and hands each
            // click back to the item.
            files.ContextMenuStrip = new ContextMenuStrip();
            foreach (ToolStripItem item in menu.Items)
            {
                files.ContextMenuStrip.Items.Add(item.Text, item.Image, (sender, e) => item.PerformClick());
            }
            var window = new Form();
            window.Text = "Explorer stand-in: right-click the selection";
            window.ClientSize = new System.Drawing.Size(520, 160);
            window.Controls.Add(files);
            Application.Run(window);
        }
    }
}
