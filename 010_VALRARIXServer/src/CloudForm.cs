/*
 * Lists the tests returned by Cloud.GetTestInfo in a grid and downloads the selected ones with
 * Cloud.DownloadTest. When opened with a LikeTest, the form starts on top and preselects rows that
 * match that test. After downloading, it hands the downloaded tests back through ReturnTests and
 * closes. Without a LikeTest, it concludes each downloaded test and reloads the list. UpdateTests
 * fetches and sorts the tests, and SetNewListSource rebinds, colours and reselects the rows.
 * Header clicks store the sort state that ListOrderAlgorithm reads on every later reload.
 */
using BobsMethods;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace VALRARIX.Server
{
    internal partial class CloudForm : Form
    {
        //a non-null value here means the form opens as though you had previously downloaded this test (includes FileName TestKey for this test)
        //as a result, the dialog opens in TopMost mode
        ScheduledTest LikeTest;

        // in combination with LikeTest this determines whether we open in TopMost mode, or if we archive afterwards, or simply return the list of tests that got downloaded (without archiving)
        Wrapper<List<ScheduledTest>> ReturnTests;

        /// <summary>
        /// Index of the column last clicked for sorting. -1 means no column, so ListOrderAlgorithm
        /// falls back to Cloud.CompareByLike.
        /// </summary>
        int ListSortColumnIndex = -1;

        /// <summary>
        /// Starts as SortOrder.None, the enum default, so the first UpdateTests keeps the order
        /// Cloud.GetTestInfo returned.
        /// </summary>
        SortOrder ListSortOrder;

        public CloudForm(ScheduledTest likeTest, Wrapper<List<ScheduledTest>> returnTests)
        {
            LikeTest = likeTest;
            ReturnTests = returnTests ?? throw new ArgumentNullException(nameof(returnTests));
            InitializeComponent();
            // The form is TopMost only while opening with a LikeTest; OnShown clears it again once
            // the form is on screen.
            TopMost = likeTest != null;
            Text = $"VALRARIX Server ({Settings.SiteID})";
            if (LikeTest == null)
            {
                btnDownloadAll.Visible = true;
            }
            else
            {
                // Download All stays hidden in this mode, so Refresh is moved right to end where
                // Download All would end. Log out and Options are blocked while a caller waits on
                // ReturnTests.
                btnRefresh.Left = btnDownloadAll.Right - btnRefresh.Width;
                btnOptions.Enabled = btnLogout.Enabled = false;
            }
        }

        /// <summary>
        /// Rebinds the grid to newSource, then restyles and reselects every row. With
        /// selectLikeValues, which needs a non-null LikeTest, only unarchived rows whose EMRID and
        /// IdentityHash both match LikeTest are selected. Otherwise rows whose items equal a
        /// previously selected item stay selected, and row 0 is picked when none of them survive.
        /// </summary>
        void SetNewListSource(List<ScheduledTest> newSource, bool selectLikeValues=false)
        {
            Shared.LoggingNote(Shared.LoggingLevel.High, $"SetNewListSource starts");
            // Detached so that the rebind, ClearSelection and the per-row Selected changes don't
            // run the handler row by row. The handler is called once directly at the end and
            // reattached in finally, even if a step throws.
            dgvTests.SelectionChanged -= DgvTests_SelectionChanged;
            try
            {
                // Captured before the rebind. The first row is only auto-selected when none of
                // the rows selected before it is in the new list.
                List<object> selectedRows = dgvTests.SelectedRows.Cast<DataGridViewRow>().Select(r => r.DataBoundItem).ToList();
                ScheduledTestBindingSource.DataSource = newSource;
                dgvTests.ClearSelection();
                // Redraws the header arrow from the stored sort state; once the order has cycled
                // back to None, this clears the arrow.
                if (ListSortColumnIndex >= 0)
                    dgvTests.Columns[ListSortColumnIndex].HeaderCell.SortGlyphDirection = ListSortOrder;
                for (int i = 0; i < dgvTests.Rows.Count; i++)
                {
                    DataGridViewRow row = dgvTests.Rows[i];
                    ScheduledTest scheduledTest = (ScheduledTest)row.DataBoundItem;
                    // Archived rows are grey with a dark grey selection; all other rows are white
                    // with a blue selection.
                    if (scheduledTest.IsArchived)
                    {
                        row.DefaultCellStyle.BackColor = Color.FromArgb(0xcc, 0xcc, 0xcc);
                        row.DefaultCellStyle.SelectionBackColor = Color.FromArgb(0x66, 0x66, 0x66);
                    }
                    else
                    {
                        row.DefaultCellStyle.BackColor = Color.FromArgb(0xff, 0xff, 0xff);
                        row.DefaultCellStyle.SelectionBackColor = Color.Blue;

                    }
                    if (selectLikeValues)
                    {
                        // The EMRID null check keeps Equals from being called on null; the
                        // IdentityHash comparison expects both hashes to be non-null.
                        row.Selected = !scheduledTest.IsArchived && scheduledTest.EMRID != null && scheduledTest.EMRID.Equals(LikeTest.EMRID) && scheduledTest.IdentityHash.SequenceEqual(LikeTest.IdentityHash);
                    } 
                    else if(i==0 && !selectedRows.OfType<ScheduledTest>().Any(newSource.Contains))
                    {
                        // Only row 0 can reach this branch. For example, on the first load nothing
                        // was selected before, so the top row is selected and Download becomes
                        // enabled.
                        row.Selected = true;
                    }
                    else
                    {
                        // Matches on the bound items rather than on row objects, because the
                        // rebind rebuilt the rows.
                        for (int j = 0; j < selectedRows.Count; j++)
                            if (row.DataBoundItem.Equals(selectedRows[j]))
                            {
                                row.Selected = true;
                                break;
                            }
                    }                    
                }
                // Runs the handler once with the final selection so both download buttons agree
                // with it; an empty list disables both.
                DgvTests_SelectionChanged(null, EventArgs.Empty);
            }
            finally
            {
                dgvTests.SelectionChanged += DgvTests_SelectionChanged;
            }
            Shared.LoggingNote(Shared.LoggingLevel.High, $"SetNewListSource ends");
        }
        /// <summary>
        /// Fetches the tests, including archived ones when the checkbox is ticked, and reapplies
        /// the current sort before rebinding. A null result leaves the grid unchanged. In LikeTest
        /// mode, rows matching LikeTest are selected instead of the previous selection.
        /// </summary>
        void UpdateTests()
        {
            Shared.LoggingNote(Shared.LoggingLevel.High, $"UpdateTests()");
            var tests = Cloud.GetTestInfo(LikeTest, chkArchivedTests.Checked, true, false);
            if (tests == null) return;
            if (ListSortOrder != SortOrder.None)
                tests.Sort(ListOrderAlgorithm);
            SetNewListSource(tests, LikeTest != null);
            Shared.LoggingNote(Shared.LoggingLevel.High, $"UpdateTests() Ends");
        }

        /// <summary>
        /// Activate brings the form forward, and dropping TopMost afterwards lets other windows
        /// cover it again. The list is loaded only after the form is visible.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            Shared.LoggingNote(Shared.LoggingLevel.High, $"CloudForm.OnShown(EventArgs)");
            base.OnShown(e);
            Activate();
            TopMost = false;
            UpdateTests();
            Shared.LoggingNote(Shared.LoggingLevel.High, $"CloudForm.OnShown(EventArgs) Ends");

        }
        /// <summary>
        /// Downloads each selected test in turn; both flags passed to Cloud.DownloadTest are true
        /// only when there is no LikeTest. Most failures end the pass. An InvalidOperationException
        /// skips just that test, and a network IOException can retry one test after a new path is
        /// chosen. Any return before the loop finishes skips the hand-back and concluding steps
        /// below for tests already downloaded.
        /// </summary>
        private void BtnDownload_Click(object sender, EventArgs e)
        {
            // BtnDownloadAll_Click reuses this handler with itself as sender and logs its own
            // line, so this line is written only for a direct click.
            if (sender == btnDownload) Shared.LoggingNote(Shared.LoggingLevel.Expected, $"btnDownload (download all selected patients button) clicked");
            Settings.ShowSplashAsync("Downloading");
            List<ScheduledTest> testsDownloaded = new List<ScheduledTest>();
            foreach (DataGridViewRow row in dgvTests.SelectedRows)
            {
                var test = (ScheduledTest)row.DataBoundItem;
                try
                {
                    Cloud.DownloadTest(test, LikeTest == null, LikeTest == null);
                    testsDownloaded.Add(test);
                }
                catch (CloudSql.CloudSqlException ex)
                {
                    // A connection failure ends the whole pass with a message. Any other
                    // CloudSqlException is reported and rethrown out of the click handler.
                    if (ex.Message.Contains("Unable to connect"))
                    {
                        Settings.HideSplashAsync();
                        MessageBox.Show("Could not download all desired files");
                        return;
                    }
                    Shared.ReportError(ex);
                    throw;
                }
                catch (System.IO.DirectoryNotFoundException)
                {
                    // Opens the options so the output path can be set, then stops; the user has to
                    // click Download again.
                    Settings.HideSplashAsync();
                    Misc.Note($"Output directory path doesn't exist");
                    Shared.LoggingNote(Shared.LoggingLevel.Unexpected, $"Output directory path doesn't exist (this should never happen) (btnDownload_Click)");
                    using (var form = new OptionForm(this.TopMost))
                    {
                        form.ShowDialog(this);
                    }
                    return;
                }
                catch (InvalidOperationException ex)
                {
                    // The splash is hidden for the message and shown again before moving on to the
                    // next selected test.
                    Shared.FileNote($"{ex}");
                    Settings.HideSplashAsync();
                    MessageBox.Show("A test you are attempting to download is currently being downloaded automatically, and won't be downloaded again here");
                    Settings.ShowSplashAsync("Downloading");
                    continue;
                }
                catch (Exception ex)
                {
                    // Only an IOException whose message mentions a network gets the new-path
                    // prompt. Every other exception falls through to the generic report and return
                    // below.
                    if (ex is System.IO.IOException && ex.Message.Contains("network"))
                    {
                        Settings.HideSplashAsync();
                        if (MessageBox.Show(this, "The chosen save path is not accessible. Would you like to try downloading to a new path?", "Couldn't find path", MessageBoxButtons.OKCancel) == DialogResult.OK)
                        {
                            using (var form = new OptionForm(this.TopMost))
                            {
                                if (form.ShowDialog(this) == DialogResult.OK)
                                {
                                    try
                                    {
                                        // Retries only the current test. On success the loop
                                        // continues with the remaining rows; a second failure of
                                        // any kind shows a message and stops.
                                        Cloud.DownloadTest(test, LikeTest == null, LikeTest == null);
                                        testsDownloaded.Add(test);
                                        continue;
                                    }
                                    catch (Exception)
                                    {
                                        MessageBox.Show(this, "Couldn't find the new output directory");
                                    }
                                }
                                return;
                            }
                        }
                        return;
                    }                   
                    Settings.HideSplashAsync();
                    Misc.Note("Couldn't download files: {0}", ex.Message);
                    Shared.LoggingNote(Shared.LoggingLevel.Unexpected, $"btnDownload_Click: {ex.Message}");
                    Shared.ReportError(ex, false, "", true);
                    return;
                }
            }
            
            Settings.HideSplashAsync();
            // With a LikeTest, the caller receives the downloaded list, possibly empty, through
            // ReturnTests, and nothing is concluded here.
            if (LikeTest != null)
            {
                ReturnTests.Value = testsDownloaded;
                Close();
            }
            else
            {
                //automatically conclude tests when downloaded from cloud server
                Settings.ShowSplashAsync("Archiving tests");

                // LikeTest is null in this branch, so ConcludeTest always receives null; the list
                // is reloaded afterwards.
                foreach (var item in testsDownloaded)
                {
                    item.ConcludeTest(LikeTest);
                }
                Settings.HideSplashAsync();
                MessageBox.Show(this, "Download complete", "Information", MessageBoxButtons.OK, MessageBoxIcon.Information);
                UpdateTests();
            }          
        }
        private void DgvTests_SelectionChanged(object sender, EventArgs e)
        {
            btnDownload.Enabled = dgvTests.SelectedRows.Count > 0;
            btnDownloadAll.Enabled = dgvTests.SelectedRows.Count > 0;
        }
        private void BtnRefresh_Click(object sender, EventArgs e)
        {
            Shared.LoggingNote(Shared.LoggingLevel.Expected, $"btnRefresh (refresh tests button) clicked");
            UpdateTests();
        }
        private void BtnDownloadAll_Click(object sender, EventArgs e)
        {
            Shared.LoggingNote(Shared.LoggingLevel.Expected, $"btnDownloadAll (download all patients button) clicked");
            // Selecting every row first lets the selected-row loop in BtnDownload_Click cover the
            // whole list. SelectAll also raises SelectionChanged, which enables Download.
            dgvTests.SelectAll();
            BtnDownload_Click(btnDownloadAll, e);
        }
        private void BtnLogout_Click(object sender, EventArgs e)
        {
            Shared.LoggingNote(Shared.LoggingLevel.Expected, $"btnLogout (logging out button) clicked");
            // Three states: null means no saved credentials, true means saved for the current
            // Windows user, and false means saved for all Windows users.
            if (Settings.UsingWindowsUserEncryptedCredentials != null)
            {
                var result = Win32.MessageBox(Handle, $"Saved credentials exist for the current user as follows:\n\n{Settings.SiteID} (saved for {(Settings.UsingWindowsUserEncryptedCredentials == true ? "current Windows user" : "all Windows users")})\n\nWould you like to delete these credentials when logged out?", "Delete Credentials?", Win32.MessageBoxType.YesNoCancel | Win32.MessageBoxType.TopMost);
                // The cases follow the Win32 MessageBox results. 0 is a failure, thrown as a
                // Win32Exception built from the last error. 2 (Cancel) keeps the session. 6 (Yes)
                // passes the scope flag to Cloud.Logout. 7 (No) passes null, the same as when
                // nothing was saved.
                switch (result)
                {
                    case 0:
                        throw new Win32Exception();
                    case 2:
                        return;
                    case 6:
                        Cloud.Logout(Settings.UsingWindowsUserEncryptedCredentials);
                        break;
                    case 7:
                        Cloud.Logout(null);
                        break;
                    default:
                        break;
                }
            }
            else Cloud.Logout(null);
            // Login is then forced through the GUI. If it fails the form closes; otherwise the
            // title and list are refreshed for the possibly different site.
            if (!Cloud.Login(Cloud.LoginUIEnum.GUIMandatory)) { Close(); return; }
            Text = $"VALRARIX Server ({Settings.SiteID})";
            UpdateTests();
        }
        private void BtnOptions_Click(object sender, EventArgs e)
        {
            Shared.LoggingNote(Shared.LoggingLevel.High, $"btnOptions (show options form button) clicked");
            using (var form = new OptionForm(this.TopMost))
            {
                form.ShowDialog(this);
            }
        }
        private void ChkArchivedTests_CheckedChanged(object sender, EventArgs e)
        {
            UpdateTests();
        }
        /// <summary>
        /// Comparison used by List.Sort for both reloads and header clicks. It reads the sorted
        /// column's bound property by reflection, so each DataPropertyName must be a public
        /// property of ScheduledTest. Nulls sort last when ascending and first when descending.
        /// </summary>
        int ListOrderAlgorithm(ScheduledTest lhs, ScheduledTest rhs)
        {
            if (ListSortColumnIndex < 0 || ListSortOrder==SortOrder.None)
            {
                return Cloud.CompareByLike(lhs, rhs);
            }

            string propertyName = dgvTests.Columns[ListSortColumnIndex].DataPropertyName;
            var lhsValue = typeof(ScheduledTest).GetProperty(propertyName).GetValue(lhs, null);
            var rhsValue = typeof(ScheduledTest).GetProperty(propertyName).GetValue(rhs, null);
            if (lhsValue == null && rhsValue == null) return 0;
            if (ListSortOrder == SortOrder.Ascending)
            {
                if (lhsValue == null) return 1;
                if (rhsValue == null) return -1;
            }
            else
            {
                if (lhsValue == null) return -1;
                if (rhsValue == null) return 1;
            }

            // Any property whose name contains Date, here DateOfBirth and LocalDateComplete, is
            // unboxed as DateTime, so those values must be DateTime.
            if (propertyName.Contains("Date"))
            {
                if (ListSortOrder == SortOrder.Ascending)
                    return DateTime.Compare((DateTime)lhsValue, (DateTime)rhsValue);
                else
                    return DateTime.Compare((DateTime)rhsValue, (DateTime)lhsValue);
            }
            else if (propertyName.Equals("EMRID"))
            {
                if (lhsValue.Equals(rhsValue))
                    return 0;
                else
                {
                    // IDs that both parse as long compare as numbers. For example, ascending, 9
                    // against 10 gives -1, so 9 comes first, whereas a text comparison would put
                    // 10 first. If either ID fails to parse, the case-insensitive text comparison
                    // below decides.
                    if (long.TryParse((string)lhsValue, out long l_ID) && long.TryParse((string)rhsValue, out long r_ID))
                    {
                        if (l_ID < r_ID)
                        {
                            if (ListSortOrder == SortOrder.Ascending) return -1;
                            if (ListSortOrder == SortOrder.Descending) return 1;
                        }
                        else
                        {
                            if (ListSortOrder == SortOrder.Ascending) return 1;
                            if (ListSortOrder == SortOrder.Descending) return -1;
                        }
                    }
                    if(ListSortOrder == SortOrder.Ascending)
                        return string.Compare(lhsValue.ToString(), rhsValue.ToString(), true);
                    else
                        return string.Compare(rhsValue.ToString(), lhsValue.ToString(), true);
                }
            }
            else
            {
                // The order here matches the Date and EMRID branches: Ascending compares
                // lhs against rhs.
                if (ListSortOrder == SortOrder.Ascending)
                    return string.Compare(lhsValue.ToString(), rhsValue.ToString(), true);
                else
                    return string.Compare(rhsValue.ToString(), lhsValue.ToString(), true);
            }
        }
        /// <summary>
        /// Clicks sort only once a list is bound. Before the first load the source is the
        /// ScheduledTest type, so the pattern test fails and the click is ignored.
        /// </summary>
        private void DgvTests_ColumnHeaderMouseClick(object sender, DataGridViewCellMouseEventArgs e)
        {
            if (ScheduledTestBindingSource.DataSource is List<ScheduledTest> list)
            {
                // Sorts a copy, so the list still bound to the grid isn't reordered before the
                // rebind.
                var newsource = new List<ScheduledTest>((List<ScheduledTest>)ScheduledTestBindingSource.DataSource);
                // Clicking a different column restarts the cycle. Date columns cycle None,
                // Descending, Ascending, None, so the newest come first; other columns cycle None,
                // Ascending, Descending, None.
                if (ListSortColumnIndex != e.ColumnIndex)
                    ListSortOrder = SortOrder.None;
                ListSortColumnIndex = e.ColumnIndex;
                var propertyName = ((DataGridView)sender).Columns[e.ColumnIndex].DataPropertyName;
                if (ListSortOrder == SortOrder.None)
                {
                    if (propertyName.Contains("Date"))
                    {
                        ListSortOrder = SortOrder.Descending;
                    }
                    else
                    {
                        ListSortOrder = SortOrder.Ascending;
                    }
                }
                else if (ListSortOrder == SortOrder.Descending)
                {
                    if (propertyName.Contains("Date"))
                    {
                        ListSortOrder = SortOrder.Ascending;
                    }
                    else
                    {
                        ListSortOrder = SortOrder.None;
                    }

                }
                else if (ListSortOrder == SortOrder.Ascending)
                {
                    if (propertyName.Contains("Date"))
                    {
                        ListSortOrder = SortOrder.None;
                    }
                    else
                    {
                        ListSortOrder = SortOrder.Descending;
                    }
                }
                // When the cycle returns to None, ListOrderAlgorithm falls back to
                // Cloud.CompareByLike. This rebind restores the previous selection, not the
                // LikeTest matches.
                newsource.Sort(ListOrderAlgorithm);
                SetNewListSource(newsource);
            }
        }
    }
}
