/*
 * A fixed Yes/No dialog: its text comes from resources, both buttons set DialogResult, and OnShown
 * activates it.
 */
using System;
using System.Windows.Forms;

namespace VALRARIX.Server
{
    public partial class NoScheduledTestMatchForm : Form
    {
        public NoScheduledTestMatchForm()
        {
            InitializeComponent();
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            Activate();
        }
    }
}
