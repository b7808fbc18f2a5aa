/*
 * Shows a grid of scheduled tests fetched from the cloud and lets the user download the selected
 * ones. Work starts in OnShown, which calls UpdateTests; UpdateTests fetches the list, sorts it
 * with ListOrderAlgorithm and binds it through SetNewListSource, which also colors archived rows
 * and restores or picks the selection. Header clicks change the sort column and order kept in two
 * fields, and every later refresh reuses them. The constructor's likeTest chooses the mode. When
 * it is given, matching rows are preselected and the downloaded tests are handed back through the
 * wrapper before the form closes. When it is null, the downloaded tests are concluded and the list
 * reloads.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using BobsMethods;

namespace VALRARIX.Server
{
    internal class TestListForm : Form
    {
        /// <summary>
        /// Reference test that drives the whole form. It is passed to the cloud query and used to
        /// preselect matching rows. Null means the form concludes and reloads after download
        /// instead of returning the tests and closing.
        /// </summary>
        private ScheduledTest LikeTest;

        /// <summary>
        /// Out-parameter shared with the caller. Its Value is set to the successfully downloaded
        /// tests only in like-test mode, just before Close.
        /// </summary>
        private Wrapper<List<ScheduledTest>> ReturnTests;

        private IContainer components = null;

        private Button btnDownload;

        private DataGridView dgvTests;

        private BindingSource ScheduledTestBindingSource;

        private Button btnRefresh;

        private CheckBox chkArchivedTests;

        private PictureBox imgWatermark;

        private Label lblHeading;

        private Label lblAction;

        private DataGridViewTextBoxColumn eMRIDDataGridViewTextBoxColumn;

        private DataGridViewTextBoxColumn lastNameDataGridViewTextBoxColumn;

        private DataGridViewTextBoxColumn firstNameDataGridViewTextBoxColumn;

        private DataGridViewTextBoxColumn dateOfBirthDataGridViewTextBoxColumn;

        private DataGridViewTextBoxColumn typeDataGridViewTextBoxColumn;

        private DataGridViewTextBoxColumn dateCompleteDataGridViewTextBoxColumn;

        private Button btnCancel;

        /// <summary>
        /// Index of the grid column the user last sorted by; -1 means no header has been clicked,
        /// so sorting falls back to Cloud.CompareByLike.
        /// </summary>
        private int ListSortColumnIndex = -1;

        /// <summary>
        /// Direction for ListSortColumnIndex. None also sends ListOrderAlgorithm to the
        /// CompareByLike fallback even when a column index is set.
        /// </summary>
        private SortOrder ListSortOrder;

        public TestListForm(ScheduledTest likeTest, Wrapper<List<ScheduledTest>> returnTests)
        {
            // Only returnTests is required; likeTest may be null, because every use of LikeTest
            // that dereferences it is guarded by a null check or by selectLikeValues.
            ReturnTests = returnTests ?? throw new ArgumentNullException("returnTests");
            LikeTest = likeTest;
            InitializeComponent();
        }

        private void SetNewListSource(List<ScheduledTest> newSource, bool selectLikeValues = false)
        {
            Shared.LoggingNote(3, "SetNewListSource starts");
            // Detached while rows are rebound and reselected so the intermediate selection changes
            // don't fire the handler repeatedly. The handler is called once by hand at the end and
            // reattached in finally even if binding throws.
            dgvTests.SelectionChanged -= DgvTests_SelectionChanged;
            try
            {
                // Taken before the new source is bound, so it holds the user's selection; rows are
                // matched back by DataBoundItem equality, not by index.
                List<object> selectedItems = dgvTests.SelectedRows.Cast<DataGridViewRow>().Select(r => r.DataBoundItem).ToList();
                ScheduledTestBindingSource.DataSource = newSource;
                dgvTests.ClearSelection();
                if (ListSortColumnIndex >= 0)
                {
                    // Setting the glyph to the stored order also clears it on that column when the
                    // order has cycled back to None.
                    dgvTests.Columns[ListSortColumnIndex].HeaderCell.SortGlyphDirection = ListSortOrder;
                }
                for (int i = 0; i < dgvTests.Rows.Count; i++)
                {
                    DataGridViewRow dataGridViewRow = dgvTests.Rows[i];
                    ScheduledTest scheduledTest = (ScheduledTest)dataGridViewRow.DataBoundItem;
                    if (scheduledTest.IsArchived)
                    {
                        // Archived rows get a grey background and a darker grey selection so they
                        // stand out when the archived checkbox includes them.
                        dataGridViewRow.DefaultCellStyle.BackColor = Color.FromArgb(204, 204, 204);
                        dataGridViewRow.DefaultCellStyle.SelectionBackColor = Color.FromArgb(102, 102, 102);
                    }
                    else
                    {
                        dataGridViewRow.DefaultCellStyle.BackColor = Color.FromArgb(255, 255, 255);
                        dataGridViewRow.DefaultCellStyle.SelectionBackColor = Color.Blue;
                    }
                    if (selectLikeValues)
                    {
                        // Like mode ignores the previous selection. A row is selected only if it
                        // is not archived, has a non-null EMRID equal to the like test's, and has
                        // an IdentityHash that matches byte for byte. This can leave zero or
                        // several rows selected.
                        dataGridViewRow.Selected = !scheduledTest.IsArchived && scheduledTest.EMRID != null && scheduledTest.EMRID.Equals(LikeTest.EMRID) && scheduledTest.IdentityHash.SequenceEqual(LikeTest.IdentityHash);
                    }
                    else if (i == 0 && selectedItems.Count == 0)
                    {
                        dataGridViewRow.Selected = true;
                    }
                    else
                    {
                        for (int j = 0; j < selectedItems.Count; j++)
                        {
                            if (dataGridViewRow.DataBoundItem.Equals(selectedItems[j]))
                            {
                                dataGridViewRow.Selected = true;
                                break;
                            }
                        }
                    }
                }
                // Brings the Download button's enabled state in line with the final selection,
                // because the event was detached during the loop.
                DgvTests_SelectionChanged(null, EventArgs.Empty);
            }
            finally
            {
                dgvTests.SelectionChanged += DgvTests_SelectionChanged;
            }
            Shared.LoggingNote(3, "SetNewListSource ends");
        }

        private void UpdateTests()
        {
            Shared.LoggingNote(3, "UpdateTests()");
            // A null result leaves the grid and its current contents untouched.
            List<ScheduledTest> testInfo = Cloud.GetTestInfo(LikeTest, chkArchivedTests.Checked, true, false);
            if (testInfo != null)
            {
                testInfo.Sort(ListOrderAlgorithm);
                // Like-value selection is used whenever a like test exists, so a refresh in that
                // mode reselects matching rows rather than the user's last picks.
                SetNewListSource(testInfo, LikeTest != null);
                Shared.LoggingNote(3, "UpdateTests() Ends");
            }
        }

        protected override void OnShown(EventArgs e)
        {
            Shared.LoggingNote(3, "CloudForm.OnShown(EventArgs)");
            base.OnShown(e);
            // The form is created TopMost. Activating it first brings it to the front, then
            // TopMost is dropped so later dialogs and other windows can cover it. The test list
            // loads only once the form is visible.
            Activate();
            base.TopMost = false;
            UpdateTests();
            Shared.LoggingNote(3, "CloudForm.OnShown(EventArgs) Ends");
        }

        private void BtnDownload_Click(object sender, EventArgs e)
        {
            if (sender == btnDownload)
            {
                Shared.LoggingNote(2, "btnDownload (download all selected patients button) clicked");
            }
            if (LikeTest != null && !string.IsNullOrEmpty(LikeTest.EMRID))
            {
                ScheduledTest scheduledTest = null;
                if (dgvTests.SelectedRows.Count > 0)
                {
                    scheduledTest = (ScheduledTest)dgvTests.SelectedRows[0].DataBoundItem;
                }
                // Only the first selected row is checked against the like test's EMRID. The
                // warning is skipped when either EMRID is empty.
                if (scheduledTest != null && !string.IsNullOrEmpty(scheduledTest.EMRID) && !string.Equals(scheduledTest.EMRID, LikeTest.EMRID))
                {
                    using (MessageForm messageForm = new MessageForm("WARNING", "The selected test(s) and open Best Practice patient's demographics are different. This could result in the import of test data into the wrong patient's file. Are you sure you wish to proceed?", MessageBoxButtons.YesNo, null, null))
                    {
                        messageForm.Shown += delegate
                        {
                            Settings.HideSplashAsync();
                        };
                        if (messageForm.ShowDialog() != DialogResult.Yes)
                        {
                            return;
                        }
                    }
                }
            }
            Settings.ShowSplashAsync("Downloading", null);
            List<ScheduledTest> list = new List<ScheduledTest>();
            // Each selected test is downloaded in turn. Only tests that download without error are
            // added to list, which is later either returned or concluded.
            foreach (DataGridViewRow row in dgvTests.SelectedRows)
            {
                ScheduledTest scheduledTest = (ScheduledTest)row.DataBoundItem;
                try
                {
                    Cloud.DownloadTest(scheduledTest, LikeTest == null, LikeTest == null);
                    list.Add(scheduledTest);
                }
                catch (CloudSql.CloudSqlException ex)
                {
                    // A connection failure aborts the whole loop. Tests already downloaded are
                    // neither returned nor concluded.
                    if (ex.Message.Contains("Unable to connect"))
                    {
                        Settings.HideSplashAsync();
                        MessageBox.Show("Could not download all desired files");
                        return;
                    }
                    Shared.ReportError(ex, false, "", false);
                    // Any other cloud SQL error is reported and rethrown to the caller of this
                    // handler.
                    throw;
                }
                catch (DirectoryNotFoundException)
                {
                    Settings.HideSplashAsync();
                    BobsMethods.Misc.Note("Output directory path doesn't exist");
                    Shared.LoggingNote(1, "Output directory path doesn't exist (this should never happen) (btnDownload_Click)");
                    // Lets the user fix the output path, then stops without retrying. The user has
                    // to click Download again.
                    using (OptionForm optionForm = new OptionForm(base.TopMost))
                    {
                        optionForm.ShowDialog(this);
                    }
                    return;
                }
                catch (InvalidOperationException ex2)
                {
                    // This case does not stop the loop. The splash is restored and the next
                    // selected test is tried, while this test stays out of list.
                    Shared.FileNote(ex2.ToString());
                    Settings.HideSplashAsync();
                    MessageBox.Show("A test you are attempting to download is currently being downloaded automatically, and won't be downloaded again here");
                    Settings.ShowSplashAsync("Downloading", null);
                }
                catch (Exception ex3)
                {
                    // Only IOExceptions whose message mentions "network" get the choose-a-new-path
                    // prompt. Every other exception falls through to the generic report-and-return
                    // path below.
                    if (ex3 is IOException && ex3.Message.Contains("network"))
                    {
                        Settings.HideSplashAsync();
                        if (MessageBox.Show(this, "The chosen save path is not accessible. Would you like to try downloading to a new path?", "Couldn't find path", MessageBoxButtons.OKCancel) != DialogResult.OK)
                        {
                            return;
                        }
                        using (OptionForm optionForm2 = new OptionForm(base.TopMost))
                        {
                            if (optionForm2.ShowDialog(this) != DialogResult.OK)
                            {
                                return;
                            }
                            try
                            {
                                // The same test is retried once with the newly chosen path. On
                                // success, continue moves to the next row; any failure here ends
                                // the whole download.
                                Cloud.DownloadTest(scheduledTest, LikeTest == null, LikeTest == null);
                                list.Add(scheduledTest);
                                continue;
                            }
                            catch (Exception)
                            {
                                MessageBox.Show(this, "Couldn't find the new output directory");
                                return;
                            }
                        }
                    }
                    Settings.HideSplashAsync();
                    BobsMethods.Misc.Note("Couldn't download files: {0}", ex3.Message);
                    Shared.LoggingNote(1, "btnDownload_Click: {0}", ex3.Message);
                    Shared.ReportError(ex3, false, "", true);
                    return;
                }
            }
            Settings.HideSplashAsync();
            // In like mode, the downloaded tests go back to the caller and the form closes without
            // concluding them.
            if (LikeTest != null)
            {
                ReturnTests.Value = list;
                Close();
                return;
            }
            Settings.ShowSplashAsync("Archiving tests", null);
            foreach (ScheduledTest item in list)
            {
                // LikeTest is always null here, since the non-null case returned above.
                item.ConcludeTest(LikeTest);
            }
            Settings.HideSplashAsync();
            MessageBox.Show(this, "Download complete", "Information", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            UpdateTests();
        }

        private void DgvTests_SelectionChanged(object sender, EventArgs e)
        {
            // Downloading needs at least one selected row.
            btnDownload.Enabled = dgvTests.SelectedRows.Count > 0;
        }

        private void BtnRefresh_Click(object sender, EventArgs e)
        {
            Shared.LoggingNote(2, "btnRefresh (refresh tests button) clicked");
            UpdateTests();
        }

        private void ChkArchivedTests_CheckedChanged(object sender, EventArgs e)
        {
            UpdateTests();
        }

        /// <summary>
        /// Comparison used by List.Sort. It reads the sorted column's bound property by reflection
        /// using the column's DataPropertyName. Nulls go last when ascending and first when
        /// descending; two nulls are equal.
        /// </summary>
        private int ListOrderAlgorithm(ScheduledTest lhs, ScheduledTest rhs)
        {
            if (ListSortColumnIndex < 0 || ListSortOrder == SortOrder.None)
            {
                return Cloud.CompareByLike(lhs, rhs);
            }
            string dataPropertyName = dgvTests.Columns[ListSortColumnIndex].DataPropertyName;
            object lhsValue = typeof(ScheduledTest).GetProperty(dataPropertyName).GetValue(lhs, null);
            object rhsValue = typeof(ScheduledTest).GetProperty(dataPropertyName).GetValue(rhs, null);
            if (lhsValue == null && rhsValue == null)
            {
                return 0;
            }
            if (ListSortOrder == SortOrder.Ascending)
            {
                if (lhsValue == null)
                {
                    return 1;
                }
                if (rhsValue == null)
                {
                    return -1;
                }
            }
            else
            {
                if (lhsValue == null)
                {
                    return -1;
                }
                if (rhsValue == null)
                {
                    return 1;
                }
            }
            // Properties whose names contain "Date" (DateOfBirth, LocalDateComplete) are unboxed
            // as DateTime and compared chronologically, with the operands swapped for descending
            // order.
            if (dataPropertyName.Contains("Date"))
            {
                if (ListSortOrder == SortOrder.Ascending)
                {
                    return DateTime.Compare((DateTime)lhsValue, (DateTime)rhsValue);
                }
                return DateTime.Compare((DateTime)rhsValue, (DateTime)lhsValue);
            }
            if (dataPropertyName.Equals("EMRID"))
            {
                if (lhsValue.Equals(rhsValue))
                {
                    return 0;
                }
                // When both IDs parse as long, they compare by number. For example, "9" sorts
                // before "10" when ascending, where a text comparison would put "10" first.
                // Non-numeric IDs fall back to a case-insensitive string comparison.
                if (long.TryParse((string)lhsValue, out var lhsNumber) && long.TryParse((string)rhsValue, out var rhsNumber))
                {
                    if (lhsNumber < rhsNumber)
                    {
                        if (ListSortOrder == SortOrder.Ascending)
                        {
                            return -1;
                        }
                        if (ListSortOrder == SortOrder.Descending)
                        {
                            return 1;
                        }
                    }
                    else
                    {
                        if (ListSortOrder == SortOrder.Ascending)
                        {
                            return 1;
                        }
                        if (ListSortOrder == SortOrder.Descending)
                        {
                            return -1;
                        }
                    }
                }
                if (ListSortOrder == SortOrder.Ascending)
                {
                    return string.Compare(lhsValue.ToString(), rhsValue.ToString(), ignoreCase: true);
                }
                return string.Compare(rhsValue.ToString(), lhsValue.ToString(), ignoreCase: true);
            }
            // All other columns compare by their ToString text, ignoring case.
            if (ListSortOrder == SortOrder.Ascending)
            {
                return string.Compare(lhsValue.ToString(), rhsValue.ToString(), ignoreCase: true);
            }
            return string.Compare(rhsValue.ToString(), lhsValue.ToString(), ignoreCase: true);
        }

        private void DgvTests_ColumnHeaderMouseClick(object sender, DataGridViewCellMouseEventArgs e)
        {
            // Before the first load the binding source holds only the type, so header clicks do
            // nothing until a list is bound.
            if (ScheduledTestBindingSource.DataSource is List<ScheduledTest>)
            {
                // Sorts a copy and rebinds the copy, so the list currently bound is not reordered
                // while the grid is showing it.
                var list = new List<ScheduledTest>((List<ScheduledTest>)ScheduledTestBindingSource.DataSource);
                if (ListSortColumnIndex != e.ColumnIndex)
                {
                    // Clicking a different column resets the order, so the first click on any
                    // column starts its cycle from None.
                    ListSortOrder = SortOrder.None;
                }
                ListSortColumnIndex = e.ColumnIndex;
                string dataPropertyName = ((DataGridView)sender).Columns[e.ColumnIndex].DataPropertyName;
                if (ListSortOrder == SortOrder.None)
                {
                    // Date columns cycle None → Descending → Ascending → None, newest first. Other
                    // columns cycle None → Ascending → Descending → None.
                    if (dataPropertyName.Contains("Date"))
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
                    if (dataPropertyName.Contains("Date"))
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
                    if (dataPropertyName.Contains("Date"))
                    {
                        ListSortOrder = SortOrder.None;
                    }
                    else
                    {
                        ListSortOrder = SortOrder.Descending;
                    }
                }
                list.Sort(ListOrderAlgorithm);
                // Rebinds without like-value selection, so the rows the user had selected stay
                // selected after resorting.
                SetNewListSource(list);
            }
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout. The columns use Programmatic sort mode, so the grid never sorts itself
        /// and header clicks go only to DgvTests_ColumnHeaderMouseClick. The form starts TopMost,
        /// which OnShown later clears.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle1 = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle2 = new System.Windows.Forms.DataGridViewCellStyle();
            this.btnDownload = new System.Windows.Forms.Button();
            this.dgvTests = new System.Windows.Forms.DataGridView();
            this.eMRIDDataGridViewTextBoxColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.lastNameDataGridViewTextBoxColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.firstNameDataGridViewTextBoxColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.dateOfBirthDataGridViewTextBoxColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.typeDataGridViewTextBoxColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.dateCompleteDataGridViewTextBoxColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.ScheduledTestBindingSource = new System.Windows.Forms.BindingSource(this.components);
            this.btnRefresh = new System.Windows.Forms.Button();
            this.chkArchivedTests = new System.Windows.Forms.CheckBox();
            this.imgWatermark = new System.Windows.Forms.PictureBox();
            this.lblHeading = new System.Windows.Forms.Label();
            this.lblAction = new System.Windows.Forms.Label();
            this.btnCancel = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.dgvTests)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.ScheduledTestBindingSource)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.imgWatermark)).BeginInit();
            this.SuspendLayout();
            // 
            // btnDownload
            // 
            this.btnDownload.Location = new System.Drawing.Point(456, 464);
            this.btnDownload.Margin = new System.Windows.Forms.Padding(4, 4, 4, 4);
            this.btnDownload.Name = "btnDownload";
            this.btnDownload.Size = new System.Drawing.Size(128, 39);
            this.btnDownload.TabIndex = 2;
            this.btnDownload.Text = "Download";
            this.btnDownload.UseVisualStyleBackColor = true;
            this.btnDownload.Click += new System.EventHandler(this.BtnDownload_Click);
            // 
            // dgvTests
            // 
            this.dgvTests.AllowUserToAddRows = false;
            this.dgvTests.AllowUserToDeleteRows = false;
            this.dgvTests.AllowUserToOrderColumns = true;
            this.dgvTests.AllowUserToResizeRows = false;
            dataGridViewCellStyle1.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(224)))), ((int)(((byte)(224)))), ((int)(((byte)(224)))));
            this.dgvTests.AlternatingRowsDefaultCellStyle = dataGridViewCellStyle1;
            this.dgvTests.AutoGenerateColumns = false;
            this.dgvTests.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.Fill;
            this.dgvTests.BackgroundColor = System.Drawing.Color.White;
            dataGridViewCellStyle2.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft;
            dataGridViewCellStyle2.BackColor = System.Drawing.SystemColors.Control;
            dataGridViewCellStyle2.Font = new System.Drawing.Font("Arial", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            dataGridViewCellStyle2.ForeColor = System.Drawing.Color.Gray;
            dataGridViewCellStyle2.SelectionBackColor = System.Drawing.SystemColors.Highlight;
            dataGridViewCellStyle2.SelectionForeColor = System.Drawing.SystemColors.HighlightText;
            dataGridViewCellStyle2.WrapMode = System.Windows.Forms.DataGridViewTriState.True;
            this.dgvTests.ColumnHeadersDefaultCellStyle = dataGridViewCellStyle2;
            this.dgvTests.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dgvTests.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.eMRIDDataGridViewTextBoxColumn,
            this.lastNameDataGridViewTextBoxColumn,
            this.firstNameDataGridViewTextBoxColumn,
            this.dateOfBirthDataGridViewTextBoxColumn,
            this.typeDataGridViewTextBoxColumn,
            this.dateCompleteDataGridViewTextBoxColumn});
            this.dgvTests.DataSource = this.ScheduledTestBindingSource;
            this.dgvTests.EditMode = System.Windows.Forms.DataGridViewEditMode.EditProgrammatically;
            this.dgvTests.GridColor = System.Drawing.Color.FromArgb(((int)(((byte)(224)))), ((int)(((byte)(224)))), ((int)(((byte)(224)))));
            this.dgvTests.Location = new System.Drawing.Point(41, 139);
            this.dgvTests.Name = "dgvTests";
            this.dgvTests.ReadOnly = true;
            this.dgvTests.RowHeadersVisible = false;
            this.dgvTests.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.dgvTests.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            this.dgvTests.Size = new System.Drawing.Size(543, 263);
            this.dgvTests.TabIndex = 3;
            this.dgvTests.ColumnHeaderMouseClick += new System.Windows.Forms.DataGridViewCellMouseEventHandler(this.DgvTests_ColumnHeaderMouseClick);
            this.dgvTests.SelectionChanged += new System.EventHandler(this.DgvTests_SelectionChanged);
            // 
            // eMRIDDataGridViewTextBoxColumn
            // 
            this.eMRIDDataGridViewTextBoxColumn.DataPropertyName = "EMRID";
            this.eMRIDDataGridViewTextBoxColumn.FillWeight = 61.85832F;
            this.eMRIDDataGridViewTextBoxColumn.HeaderText = "ID";
            this.eMRIDDataGridViewTextBoxColumn.Name = "eMRIDDataGridViewTextBoxColumn";
            this.eMRIDDataGridViewTextBoxColumn.ReadOnly = true;
            this.eMRIDDataGridViewTextBoxColumn.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.Programmatic;
            // 
            // lastNameDataGridViewTextBoxColumn
            // 
            this.lastNameDataGridViewTextBoxColumn.DataPropertyName = "LastName";
            this.lastNameDataGridViewTextBoxColumn.FillWeight = 150.3113F;
            this.lastNameDataGridViewTextBoxColumn.HeaderText = "Surname";
            this.lastNameDataGridViewTextBoxColumn.Name = "lastNameDataGridViewTextBoxColumn";
            this.lastNameDataGridViewTextBoxColumn.ReadOnly = true;
            this.lastNameDataGridViewTextBoxColumn.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.Programmatic;
            // 
            // firstNameDataGridViewTextBoxColumn
            // 
            this.firstNameDataGridViewTextBoxColumn.DataPropertyName = "FirstName";
            this.firstNameDataGridViewTextBoxColumn.FillWeight = 150.3113F;
            this.firstNameDataGridViewTextBoxColumn.HeaderText = "First Name";
            this.firstNameDataGridViewTextBoxColumn.Name = "firstNameDataGridViewTextBoxColumn";
            this.firstNameDataGridViewTextBoxColumn.ReadOnly = true;
            this.firstNameDataGridViewTextBoxColumn.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.Programmatic;
            // 
            // dateOfBirthDataGridViewTextBoxColumn
            // 
            this.dateOfBirthDataGridViewTextBoxColumn.DataPropertyName = "DateOfBirth";
            this.dateOfBirthDataGridViewTextBoxColumn.FillWeight = 153.6853F;
            this.dateOfBirthDataGridViewTextBoxColumn.HeaderText = "Date of birth";
            this.dateOfBirthDataGridViewTextBoxColumn.Name = "dateOfBirthDataGridViewTextBoxColumn";
            this.dateOfBirthDataGridViewTextBoxColumn.ReadOnly = true;
            this.dateOfBirthDataGridViewTextBoxColumn.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.Programmatic;
            // 
            // typeDataGridViewTextBoxColumn
            // 
            this.typeDataGridViewTextBoxColumn.DataPropertyName = "Type";
            this.typeDataGridViewTextBoxColumn.FillWeight = 112.9857F;
            this.typeDataGridViewTextBoxColumn.HeaderText = "Type";
            this.typeDataGridViewTextBoxColumn.Name = "typeDataGridViewTextBoxColumn";
            this.typeDataGridViewTextBoxColumn.ReadOnly = true;
            this.typeDataGridViewTextBoxColumn.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.Programmatic;
            // 
            // dateCompleteDataGridViewTextBoxColumn
            // 
            this.dateCompleteDataGridViewTextBoxColumn.DataPropertyName = "LocalDateComplete";
            this.dateCompleteDataGridViewTextBoxColumn.FillWeight = 211.8481F;
            this.dateCompleteDataGridViewTextBoxColumn.HeaderText = "Date of test";
            this.dateCompleteDataGridViewTextBoxColumn.Name = "dateCompleteDataGridViewTextBoxColumn";
            this.dateCompleteDataGridViewTextBoxColumn.ReadOnly = true;
            this.dateCompleteDataGridViewTextBoxColumn.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.Programmatic;
            // 
            // ScheduledTestBindingSource
            // 
            this.ScheduledTestBindingSource.DataSource = typeof(VALRARIX.Server.ScheduledTest);
            // 
            // btnRefresh
            // 
            this.btnRefresh.Image = global::VALRARIX.Server.Properties.Resources.RefreshIcon;
            this.btnRefresh.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.btnRefresh.Location = new System.Drawing.Point(248, 464);
            this.btnRefresh.Name = "btnRefresh";
            this.btnRefresh.Padding = new System.Windows.Forms.Padding(10, 0, 10, 0);
            this.btnRefresh.Size = new System.Drawing.Size(128, 39);
            this.btnRefresh.TabIndex = 4;
            this.btnRefresh.Text = "Refresh";
            this.btnRefresh.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.btnRefresh.UseVisualStyleBackColor = true;
            this.btnRefresh.Click += new System.EventHandler(this.BtnRefresh_Click);
            // 
            // chkArchivedTests
            // 
            this.chkArchivedTests.AutoSize = true;
            this.chkArchivedTests.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.chkArchivedTests.Location = new System.Drawing.Point(41, 419);
            this.chkArchivedTests.Name = "chkArchivedTests";
            this.chkArchivedTests.Size = new System.Drawing.Size(232, 22);
            this.chkArchivedTests.TabIndex = 8;
            this.chkArchivedTests.Text = "Show archived tests (14 days)";
            this.chkArchivedTests.UseVisualStyleBackColor = true;
            this.chkArchivedTests.CheckedChanged += new System.EventHandler(this.ChkArchivedTests_CheckedChanged);
            // 
            // imgWatermark
            // 
            this.imgWatermark.Image = global::VALRARIX.Server.Properties.Resources.Watermark;
            this.imgWatermark.Location = new System.Drawing.Point(456, 13);
            this.imgWatermark.Name = "imgWatermark";
            this.imgWatermark.Size = new System.Drawing.Size(128, 115);
            this.imgWatermark.TabIndex = 11;
            this.imgWatermark.TabStop = false;
            // 
            // lblHeading
            // 
            this.lblHeading.AutoSize = true;
            this.lblHeading.Font = new System.Drawing.Font("Arial", 24F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblHeading.Location = new System.Drawing.Point(35, 40);
            this.lblHeading.Name = "lblHeading";
            this.lblHeading.Size = new System.Drawing.Size(165, 36);
            this.lblHeading.TabIndex = 10;
            this.lblHeading.Text = "Import test";
            // 
            // lblAction
            // 
            this.lblAction.AutoSize = true;
            this.lblAction.ForeColor = System.Drawing.Color.Gray;
            this.lblAction.Location = new System.Drawing.Point(38, 105);
            this.lblAction.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.lblAction.MaximumSize = new System.Drawing.Size(558, 0);
            this.lblAction.Name = "lblAction";
            this.lblAction.Size = new System.Drawing.Size(175, 18);
            this.lblAction.TabIndex = 9;
            this.lblAction.Text = "Select the test to import.";
            this.lblAction.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // btnCancel
            // 
            this.btnCancel.Location = new System.Drawing.Point(41, 464);
            this.btnCancel.Margin = new System.Windows.Forms.Padding(4, 4, 4, 4);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(128, 39);
            this.btnCancel.TabIndex = 12;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // TestListForm
            // 
            this.AcceptButton = this.btnDownload;
            this.AutoScaleDimensions = new System.Drawing.SizeF(9F, 18F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(625, 515);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.imgWatermark);
            this.Controls.Add(this.lblHeading);
            this.Controls.Add(this.lblAction);
            this.Controls.Add(this.chkArchivedTests);
            this.Controls.Add(this.btnRefresh);
            this.Controls.Add(this.dgvTests);
            this.Controls.Add(this.btnDownload);
            this.Font = new System.Drawing.Font("Arial", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = Shared.FormIcon;
            this.Margin = new System.Windows.Forms.Padding(4, 4, 4, 4);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "TestListForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "VALRARIX - Import test";
            this.TopMost = true;
            ((System.ComponentModel.ISupportInitialize)(this.dgvTests)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.ScheduledTestBindingSource)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.imgWatermark)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    }
}
