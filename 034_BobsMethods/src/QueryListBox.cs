using System.Collections.Generic;
using System.Windows.Forms;

namespace BobsMethods
{
    /// <summary>
    /// A small modal dialog asking the user to pick one item of a list.
    /// </summary>
    public static class QueryListBox
    {
        /// <summary>
        /// Returns the index of the chosen option, or -1 when cancelled.
        /// </summary>
        /// <param name="selected">The option selected at first; null for none.</param>
        public static int GetInput(IWin32Window owner, List<string> options, string selected, string prompt, string title)
        {
            using (Form form = new Form { Text = title, FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false, StartPosition = FormStartPosition.CenterParent, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(10) })
            {
                FlowLayoutPanel layout = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false };
                layout.Controls.Add(new Label { Text = prompt, AutoSize = true, MaximumSize = new System.Drawing.Size(400, 0) });
                ListBox list = new ListBox { Width = 400 };
                list.Items.AddRange(options.ToArray());
                if (selected != null)
                    list.SelectedIndex = options.IndexOf(selected);
                list.DoubleClick += (s, e) => { if (list.SelectedIndex > -1) form.DialogResult = DialogResult.OK; };
                layout.Controls.Add(list);
                FlowLayoutPanel buttons = new FlowLayoutPanel { AutoSize = true };
                Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
                Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
                buttons.Controls.Add(ok);
                buttons.Controls.Add(cancel);
                layout.Controls.Add(buttons);
                form.Controls.Add(layout);
                form.AcceptButton = ok;
                form.CancelButton = cancel;
                if (form.ShowDialog(owner) != DialogResult.OK)
                    return -1;
                return list.SelectedIndex;
            }
        }
    }
}
