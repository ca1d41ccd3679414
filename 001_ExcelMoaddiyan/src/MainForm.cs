/*
 * Reads an .xlsx sheet with ClosedXML, turns its rows into invoices, and posts them to a web API
 * for the workspace chosen in the toolbar. Workspaces and Excel mappings are fetched over HTTP and
 * kept in the application settings, then restored into the two combo boxes. Picking either combo
 * item writes its id back to the settings, and every later request URL reads that id. An import
 * reads the rows into memory, converts each row through _ImportExcel, merges rows that share an
 * invoice number, then numbers, dates and posts each invoice through AddInvoiceAsync. A logout
 * button deletes the server session and clears the stored login before restarting the application.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using ClosedXML.Excel;
using Newtonsoft.Json;
using RSecurityBackend.Models.Auth.ViewModels;
using RSecurityBackend.Models.Generic;
using DordaBex.Models;
using DordaBex.Models.Import;
using DordaBex.Models.Intamedia;
using DordaBex.Models.Workspace;

namespace ExcelMoaddiyan
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Builds the form and restores the saved skipped-row count.
        /// </summary>
        public MainForm()
        {
            InitializeComponent();

            // This must come after InitializeComponent, because the control does not exist before
            // it. NumericUpDown throws when Value falls outside its Minimum–Maximum range, and the
            // designer sets neither bound, so the stored value has to fit the control's defaults.
            numIgnoreTopRows.Value = ExcelMoaddiyan.Properties.Settings.Default.IgnoreTopRows;
        }

        /// <summary>
        /// Deletes the current session on the server and clears the stored login, so the restarted
        /// application starts logged out. The user confirms first, and answering No changes
        /// nothing. The server is called only when the stored user JSON can be read, because the
        /// request needs its user id.
        /// </summary>
        private async void btnLogout_Click(object sender, EventArgs e)
        {
            // RightAlign together with RtlReading lays the dialog out right to left, matching the
            // form's RightToLeft layout.
            if (MessageBox.Show("آیا از خروج از حساب کاربری خود اطمینان دارید؟",
                @"تأییدیه", MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                MessageBoxDefaultButton.Button1, MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading) == DialogResult.No)
                return;

            var loggedOnUser = JsonConvert.DeserializeObject<LoggedOnUserModel>(
                ExcelMoaddiyan.Properties.Settings.Default.LoggenOnUserJson);
            // An empty or unreadable LoggenOnUserJson yields null, so there is no user id to send.
            // The local login is wiped and the app restarts without contacting the server.
            if (loggedOnUser == null)
            {
                ExcelMoaddiyan.Properties.Settings.Default.LoggenOnUserJson = "";
                ExcelMoaddiyan.Properties.Settings.Default.Token = "";
                ExcelMoaddiyan.Properties.Settings.Default.SessionId = Guid.Empty;
                ExcelMoaddiyan.Properties.Settings.Default.Save();
                Application.Restart();
                return;
            }

            // Disabling the form blocks repeated clicks while the request runs. DoEvents lets the
            // disabled state paint before the first await.
            Enabled = false;
            Application.DoEvents();

            try
            {
                using (var httpClient = new HttpClient())
                {
                    // All five API calls in this form create a fresh HttpClient and pass it
                    // through MoaddiyanSessionChecker.PrepareClientAsync before sending.
                    await MoaddiyanSessionChecker.PrepareClientAsync(httpClient);

                    // ApiRoot is joined to the path with no separator, so it must end with a
                    // slash. The user id and the saved SessionId together name the session to
                    // delete.
                    var response = await httpClient.DeleteAsync(
                        $"{ExcelMoaddiyan.Properties.Settings.Default.ApiRoot}api/users/delsession?userId={loggedOnUser.User.Id}&sessionId={ExcelMoaddiyan.Properties.Settings.Default.SessionId}");
                    // Any status other than 200 counts as failure. The body is read as a
                    // JSON-encoded string, shown to the user, and the form is re-enabled with the
                    // login kept. A body that is not a JSON string makes the deserialization
                    // throw, and the catch below reports that instead.
                    if (response.StatusCode != HttpStatusCode.OK)
                    {
                        Cursor = Cursors.Default;
                        Enabled = true;

                        MessageBox.Show(JsonConvert.DeserializeObject<string>(await response.Content.ReadAsStringAsync()));
                        return;
                    }

                    response.EnsureSuccessStatusCode();

                    // The login JSON, token and session id are cleared only after the server
                    // accepted the delete. Save must run before Restart, otherwise the cleared
                    // values would not persist into the restarted process.
                    ExcelMoaddiyan.Properties.Settings.Default.LoggenOnUserJson = "";
                    ExcelMoaddiyan.Properties.Settings.Default.Token = "";
                    ExcelMoaddiyan.Properties.Settings.Default.SessionId = Guid.Empty;
                    ExcelMoaddiyan.Properties.Settings.Default.Save();

                    Application.Restart();
                }
            }
            catch (Exception exp)
            {
                Cursor = Cursors.Default;
                Enabled = true;

                MessageBox.Show(exp.ToString());
            }
        }

        #region Workspace Management

        /// <summary>
        /// Fills the workspace list at startup. A non-empty WorkspacesJson cache is used with no
        /// network call. Only an empty cache, or one that deserializes to null, falls through to
        /// LoadWorkspacesAsync. A cached empty array leaves the combo empty and still returns
        /// early, so the refresh button is then the only way to fetch workspaces.
        /// </summary>
        private async void MainForm_Load(object sender, EventArgs e)
        {
            if (!string.IsNullOrEmpty(ExcelMoaddiyan.Properties.Settings.Default.WorkspacesJson))
            {
                var workspaces = JsonConvert.DeserializeObject<WorkspaceExViewModel[]>(
                    ExcelMoaddiyan.Properties.Settings.Default.WorkspacesJson);
                if (workspaces != null)
                {
                    cmbWorkspace.Items.AddRange(workspaces);
                    // Restores the saved workspace if it is still in the list. Setting
                    // SelectedItem raises cmbWorkspace_SelectedIndexChanged, which saves the id
                    // and loads the mappings, so the mapping load for a cached list happens
                    // through that event. Single() throws if two cached workspaces share the saved
                    // id.
                    if (workspaces.Any(w => w.Workspace.Id == ExcelMoaddiyan.Properties.Settings.Default.WorkspaceId))
                    {
                        cmbWorkspace.SelectedItem = workspaces.Where(w => w.Workspace.Id == ExcelMoaddiyan.Properties.Settings.Default.WorkspaceId).Single();
                    }
                    else if (workspaces.Any())
                    {
                        // Falls back to the first workspace when the saved WorkspaceId matches
                        // none of them, and saves that choice so the next start restores it.
                        cmbWorkspace.SelectedIndex = 0;
                        ExcelMoaddiyan.Properties.Settings.Default.WorkspaceId = ((WorkspaceExViewModel)cmbWorkspace.SelectedItem).Workspace.Id;
                        ExcelMoaddiyan.Properties.Settings.Default.Save();
                    }

                    return;
                }
            }

            await LoadWorkspacesAsync();
        }

        /// <summary>
        /// Fetches the workspaces from the server, caches the raw response for the next startup,
        /// and rebuilds the combo. It then loads the mappings of the selected workspace. On an
        /// error status or exception it shows a message and leaves the previous combo contents and
        /// cache as they were.
        /// </summary>
        private async Task LoadWorkspacesAsync()
        {
            Enabled = false;
            Application.DoEvents();

            try
            {
                using (var httpClient = new HttpClient())
                {
                    await MoaddiyanSessionChecker.PrepareClientAsync(httpClient);

                    // The query asks for active workspaces, with onlyOwned and onlyMember both
                    // false.
                    var response = await httpClient.GetAsync($"{ExcelMoaddiyan.Properties.Settings.Default.ApiRoot}api/workspace/ex?onlyActive=true&onlyOwned=false&onlyMember=false");
                    if (response.StatusCode != HttpStatusCode.OK)
                    {
                        Cursor = Cursors.Default;
                        Enabled = true;

                        MessageBox.Show(JsonConvert.DeserializeObject<string>(await response.Content.ReadAsStringAsync()));
                        return;
                    }

                    response.EnsureSuccessStatusCode();

                    Cursor = Cursors.Default;
                    Enabled = true;

                    // The response text is read once and used both for deserializing and as the
                    // cached WorkspacesJson.
                    var result = await response.Content.ReadAsStringAsync();
                    var workspaces = JsonConvert.DeserializeObject<WorkspaceExViewModel[]>(result);
                    if (workspaces != null)
                    {
                        ExcelMoaddiyan.Properties.Settings.Default.WorkspacesJson = result;
                        ExcelMoaddiyan.Properties.Settings.Default.Save();

                        // Clearing before AddRange keeps a refresh from appending a second copy of
                        // each workspace.
                        cmbWorkspace.Items.Clear();
                        cmbWorkspace.Items.AddRange(workspaces);
                        // After Clear the combo has no selection, so setting SelectedItem or
                        // SelectedIndex below changes the index. That raises
                        // cmbWorkspace_SelectedIndexChanged, which starts its own
                        // LoadExcelMappings before the explicit call that follows. If the list is
                        // empty, no workspace is selected and no mappings are loaded.
                        if (workspaces.Any(w => w.Workspace.Id == ExcelMoaddiyan.Properties.Settings.Default.WorkspaceId))
                        {
                            cmbWorkspace.SelectedItem = workspaces.Where(w => w.Workspace.Id == ExcelMoaddiyan.Properties.Settings.Default.WorkspaceId).Single();

                            await LoadExcelMappings();
                        }
                        else if (workspaces.Any())
                        {
                            cmbWorkspace.SelectedIndex = 0;
                            ExcelMoaddiyan.Properties.Settings.Default.WorkspaceId = ((WorkspaceExViewModel)cmbWorkspace.SelectedItem).Workspace.Id;
                            ExcelMoaddiyan.Properties.Settings.Default.Save();

                            await LoadExcelMappings();
                        }
                    }
                }
            }
            catch (Exception exp)
            {
                Cursor = Cursors.Default;
                Enabled = true;

                MessageBox.Show(exp.ToString());
            }
        }

        /// <summary>
        /// Lets the user re-fetch the workspace list, for example after a cached empty list at
        /// startup.
        /// </summary>
        private async void btnRefreshWorkspaces_Click(object sender, EventArgs e)
        {
            await LoadWorkspacesAsync();
        }

        /// <summary>
        /// Loads the Excel mappings of the workspace whose id is saved in the settings, then fills
        /// cmbMapping. It restores the saved MappingId, or else picks the first mapping. With no
        /// workspace selected it returns before touching the form.
        /// </summary>
        private async Task LoadExcelMappings()
        {
            if (cmbWorkspace.SelectedItem == null)
                return;

            Enabled = false;
            Cursor = Cursors.WaitCursor;
            Application.DoEvents();

            try
            {
                using (var httpClient = new HttpClient())
                {
                    await MoaddiyanSessionChecker.PrepareClientAsync(httpClient);

                    // The URL takes the saved WorkspaceId, not the combo item, so the setting and
                    // the combo selection must agree. Every path that selects a workspace saves
                    // its id before this runs.
                    var response = await httpClient.GetAsync($"{ExcelMoaddiyan.Properties.Settings.Default.ApiRoot}api/excelmapping/{ExcelMoaddiyan.Properties.Settings.Default.WorkspaceId}");
                    if (response.StatusCode != HttpStatusCode.OK)
                    {
                        Cursor = Cursors.Default;
                        Enabled = true;

                        MessageBox.Show(JsonConvert.DeserializeObject<string>(await response.Content.ReadAsStringAsync()));
                        return;
                    }

                    response.EnsureSuccessStatusCode();

                    Cursor = Cursors.Default;
                    Enabled = true;

                    // A null result leaves the previous mapping list in place. An empty array
                    // clears the list and selects nothing, so cmbMapping.SelectedItem stays null
                    // for a later import.
                    var list = JsonConvert.DeserializeObject<ExcelMapping[]>(await response.Content.ReadAsStringAsync());
                    if (list != null)
                    {
                        cmbMapping.Items.Clear();
                        cmbMapping.Items.AddRange(list);
                        // Setting SelectedItem or SelectedIndex raises
                        // cmbMapping_SelectedIndexChanged, which saves the chosen MappingId. When
                        // the saved id is not found, the first mapping is selected and saved that
                        // way.
                        if (list.Where(x => x.Id == ExcelMoaddiyan.Properties.Settings.Default.MappingId).Any())
                        {
                            cmbMapping.SelectedItem = list.Where(x => x.Id == ExcelMoaddiyan.Properties.Settings.Default.MappingId).Single();
                        }
                        else if (cmbMapping.Items.Count > 0)
                        {
                            cmbMapping.SelectedIndex = 0;
                        }
                    }
                }
            }
            catch (Exception exp)
            {
                Cursor = Cursors.Default;
                Enabled = true;

                MessageBox.Show(exp.ToString());
            }
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// Runs both for user picks and for the selections made in code by MainForm_Load and
        /// LoadWorkspacesAsync. The id is saved before LoadExcelMappings because that method builds
        /// its URL from the setting.
        /// </summary>
        private async void cmbWorkspace_SelectedIndexChanged(object sender, EventArgs e)
        {
            ExcelMoaddiyan.Properties.Settings.Default.WorkspaceId = ((WorkspaceExViewModel)cmbWorkspace.SelectedItem).Workspace.Id;
            ExcelMoaddiyan.Properties.Settings.Default.Save();

            await LoadExcelMappings();
        }

        private async void btnRefreshMappings_Click(object sender, EventArgs e)
        {
            await LoadExcelMappings();
        }

        /// <summary>
        /// Saving MappingId lets LoadExcelMappings reselect the same mapping after a refresh or a
        /// restart.
        /// </summary>
        private void cmbMapping_SelectedIndexChanged(object sender, EventArgs e)
        {
            ExcelMoaddiyan.Properties.Settings.Default.MappingId = ((ExcelMapping)cmbMapping.SelectedItem).Id;
            ExcelMoaddiyan.Properties.Settings.Default.Save();
        }

        /// <summary>
        /// Only shows a message. This form cannot create mappings, so a mapping must already exist
        /// on the server before it appears in cmbMapping.
        /// </summary>
        private void btnAddMapping_Click(object sender, EventArgs e)
        {
            MessageBox.Show("برای افزودن نگاشت از طریق تدبیر مؤدیان وب یا اندروید اقدام فرمایید.");
        }

        /// <summary>
        /// Asks for an .xlsx file and imports its first sheet (index 0), skipping the number of
        /// leading rows set in numIgnoreTopRows. The skip count is saved before the import starts,
        /// so it is kept even if the import fails. Exceptions thrown by ImportExcel, such as a
        /// missing mapping option or an unreadable workbook, are shown here and re-enable the form.
        /// Errors for individual invoices are reported inside ImportExcel.
        /// </summary>
        private async void btnImportExcel_Click(object sender, EventArgs e)
        {
            using (var dlg = new OpenFileDialog())
            {
                dlg.Filter = "Excel Files (.xlsx)|*.xlsx";
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    ExcelMoaddiyan.Properties.Settings.Default.IgnoreTopRows = (int)numIgnoreTopRows.Value;
                    ExcelMoaddiyan.Properties.Settings.Default.Save();

                    try
                    {
                        await ImportExcel(dlg.FileName, 0,
                            ExcelMoaddiyan.Properties.Settings.Default.IgnoreTopRows);
                    }
                    catch (Exception exp)
                    {
                        Cursor = Cursors.Default;
                        Enabled = true;

                        MessageBox.Show(exp.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// Converts a column letter name to a zero-based index by reading it as a base-26 number
        /// whose digits A to Z count 1 to 26. "A" gives 1−1=0 and "Z" gives 26−1=25. "AA" gives
        /// 1×26+1−1=26, and "ab" is upper-cased to "AB", giving 1×26+2−1=27. An empty name gives
        /// −1.
        /// </summary>
        private static int _GetColumnIndexFromName(string columnName)
        {
            columnName = columnName.ToUpperInvariant();
            var sum = 0;
            for (var i = 0; i < columnName.Length; i++)
            {
                sum *= 26;
                sum += (columnName[i] - 'A' + 1);
            }

            return sum - 1;
        }

        /// <summary>
        /// Runs a whole import for one file. It reads the mapping options, copies the sheet rows
        /// into memory, converts each row to an invoice, merges rows that share an invoice number,
        /// fills in missing numbers and dates, and posts each invoice. skipRows is the number of
        /// leading entries of the row array to ignore. A rowLimit of 0 means all rows, and the
        /// click handler leaves it at 0.
        /// </summary>
        private async Task ImportExcel(string fileName, int sheetIndex, int skipRows = 1, int rowLimit = 0)
        {
            Cursor = Cursors.WaitCursor;
            Enabled = false;

            lblStatus.Text = "بررسی نگاشت اکسل ...";
            Application.DoEvents();

            // The selected mapping supplies both the column mappings and the named options. With
            // no mapping selected the cast yields null, the first option read throws, and the
            // click handler reports the exception.
            var mapping = (ExcelMapping)cmbMapping.SelectedItem;
            // Required options are looked up with Single(), so a missing or duplicated option name
            // throws. bool.Parse accepts only "True" or "False" in any letter case and throws on
            // other text. Either failure ends the import before the workbook is opened.
            var recomputeSums = bool.Parse(mapping.Options
                .Where(o => o.OptionName == "recomputeSums").Single().OptionValue);
            var autoFix = bool.Parse(mapping.Options
                .Where(o => o.OptionName == "autoFix").Single().OptionValue);
            var innoIsDecimal = bool.Parse(mapping.Options
                .Where(o => o.OptionName == "innoIsDecimal").Single().OptionValue);
            var reassignInnos = bool.Parse(mapping.Options
                .Where(o => o.OptionName == "reassignInnos").Single().OptionValue);
            var isJalali = bool.Parse(mapping.Options
                .Where(o => o.OptionName == "isJalali").Single().OptionValue);
            var dateTimeFormat = mapping.Options
                .Where(o => o.OptionName == "dateTimeFormat").Single().OptionValue;
            var reassignDateTime = bool.Parse(mapping.Options
                .Where(o => o.OptionName == "reassignDateTime").Single().OptionValue);
            var unitName = bool.Parse(mapping.Options
                .Where(o => o.OptionName == "unitName").Single().OptionValue);
            // Each indicator option is a JSON object. Its keys are the fixed labels matched in
            // _ImportExcel's switches, and its values are the text the sheet uses for that choice.
            // _ImportExcel looks up each cell by value.
            var invoiceTypeIndicator = JsonConvert.DeserializeObject<Dictionary<string, string>>(
                mapping.Options
                .Where(o => o.OptionName == "invoiceTypeIndicator").Single().OptionValue);
            var invoicePatternIndicator = JsonConvert.DeserializeObject<Dictionary<string, string>>(
                mapping.Options
                .Where(o => o.OptionName == "invoicePatternIndicator").Single().OptionValue);
            var invoiceSubjectIndicator = JsonConvert.DeserializeObject<Dictionary<string, string>>(
                mapping.Options
                .Where(o => o.OptionName == "invoiceSubjectIndicator").Single().OptionValue);
            var invoicePersonTypeIndicator = JsonConvert.DeserializeObject<Dictionary<string, string>>(
                mapping.Options
                .Where(o => o.OptionName == "invoicePersonTypeIndicator").Single().OptionValue);
            var flightTypeIndicator = JsonConvert.DeserializeObject<Dictionary<string, string>>(
                mapping.Options
                .Where(o => o.OptionName == "flightTypeIndicator").Single().OptionValue);
            var paymentTypeIndicator = JsonConvert.DeserializeObject<Dictionary<string, string>>(
                mapping.Options
                .Where(o => o.OptionName == "paymentTypeIndicator").Single().OptionValue);
            var paymentMeansIndicator = JsonConvert.DeserializeObject<Dictionary<string, string>>(
                mapping.Options
                .Where(o => o.OptionName == "paymentMeansIndicator").Single().OptionValue);

            // taxIdMustMatchMemoryId and updateStatusIfTaxIdExists are optional and count as false
            // when absent. When present, they are parsed like the required options.
            var taxIdMustMatchMemoryId = false;
            if (mapping.Options.Any(o => o.OptionName == "taxIdMustMatchMemoryId")
                && bool.Parse(mapping.Options
                .Where(o => o.OptionName == "taxIdMustMatchMemoryId").Single().OptionValue))
            {
                taxIdMustMatchMemoryId = true;
            }

            var UpdateStatusIfTaxIdExists = false;
            if (mapping.Options.Any(o => o.OptionName == "updateStatusIfTaxIdExists"))
            {
                UpdateStatusIfTaxIdExists = bool.Parse(mapping.Options
                    .Where(o => o.OptionName == "updateStatusIfTaxIdExists").Single().OptionValue);
            }

            lblStatus.Text = "مرحلهٔ ۱ - بارگذاری فایل ...";
            Application.DoEvents();

            // The workbook is used only to copy the rows out as XLCellValue arrays, and it is
            // disposed once that copy is done. Stages 2 and 3 work only on data.
            var workbook = new XLWorkbook(fileName);

            // Finds the highest zero-based column index used by any mapping, so each row is read
            // only up to that column. The value starts at 1, so at least two cells are read. For
            // example, mappings on A, C and F give 0, 2 and 5, so lastNeededColumn is 5 and six
            // cells are read per row.
            var lastNeededColumn = 1;
            foreach (var map in mapping.Mappings)
            {
                if (!string.IsNullOrEmpty(map.Column))
                {
                    var columnIndex = _GetColumnIndexFromName(map.Column);
                    if (columnIndex > lastNeededColumn)
                    {
                        lastNeededColumn = columnIndex;
                    }
                }
            }

            var data = new List<XLCellValue[]>();
            // Sheets are picked by position in the Worksheets collection. An index past the last
            // sheet throws.
            var sheet = workbook.Worksheets.ToArray()[sheetIndex];
            // With rowLimit 0, every row that sheet.Rows() returns is taken. Otherwise rows 1 to
            // rowLimit+skipRows are taken, so the skipped rows do not eat into the limit. For
            // example, rowLimit 100 with skipRows 2 reads rows 1–102 and converts up to 100 of
            // them.
            var rows = rowLimit == 0
                ? sheet.Rows().ToArray()
                : sheet.Rows(1, rowLimit + skipRows).ToArray();
            var count = rows.Count();
            // r starts at skipRows, so with skipRows 2 the first two entries of the row array are
            // never read. With 0, nothing is skipped.
            for (var r = skipRows; r < count; r++)
            {
                // Status text and DoEvents run only when r is a multiple of 1000 (0, 1000, 2000,
                // …), which limits UI work on large sheets.
                if (r % 1000 == 0)
                {
                    lblStatus.Text = $"مرحلهٔ ۱ - بارگذاری فایل ... {r} از {count}";
                    Application.DoEvents();
                }

                var rowData = new List<XLCellValue>();
                var isEmptyRow = true;
                // Cells are addressed one-based through Cell(i + 1), so rowData[0] is column A,
                // matching the indices from _GetColumnIndexFromName. The count is also capped by
                // the row's CellCount(), so a row can come back shorter than lastNeededColumn+1.
                // _ImportExcel skips any mapping past the end of the row.
                for (var i = 0; i < Math.Min(lastNeededColumn + 1, rows[r].CellCount()); i++)
                {
                    XLCellValue cv = rows[r].Cell(i + 1).Value;
                    if (!cv.IsBlank)
                    {
                        isEmptyRow = false;
                    }

                    rowData.Add(rows[r].Cell(i + 1).Value);
                }

                // The first row whose read cells are all blank ends the read. That row and every
                // row after it are ignored, even if later rows hold data.
                if (isEmptyRow)
                    break;

                data.Add(rowData.ToArray());
            }

            lblStatus.Text = $"مرحلهٔ ۱ - بارگذاری فایل ... {count} از {count}";
            Application.DoEvents();

            workbook.Dispose();

            // The logged-on user is read again from the settings to get its id. A null stored user
            // makes the next line throw, and the click handler reports the exception.
            var loggedOnUser = JsonConvert.DeserializeObject<LoggedOnUserModel>(
                ExcelMoaddiyan.Properties.Settings.Default.LoggenOnUserJson);
            // The user id goes through its string form to become a Guid. Guid.Parse throws if that
            // text is not a Guid.
            var userId = Guid.Parse(loggedOnUser.User.Id!.Value.ToString());

            // Workspace and tax info come from the combo item, while the API calls below use the
            // WorkspaceId setting. Both refer to the same workspace because selecting a workspace
            // saves its id.
            var wsInfo = ((WorkspaceExViewModel)cmbWorkspace.SelectedItem).Workspace;
            var wsTaxInfo = ((WorkspaceExViewModel)cmbWorkspace.SelectedItem).TaxInfo;
            var workspaceId = Guid.Parse(wsInfo.Id.ToString());

            // index is the 1-based position of the row being converted and appears in error
            // messages. count still holds the number of fetched rows, including skipped rows and
            // any rows after a blank one.
            var index = 1;

            var invoices = new List<IntamediaInvoice>();
            foreach (var rd in data)
            {
                lblStatus.Text = $"مرحلهٔ ۲ - پردازش اطلاعات ... {index} از {count}";
                Application.DoEvents();

                // Each row is converted on its own. The option values are passed in, so
                // _ImportExcel does no option lookups per row.
                var resInvoice = _ImportExcel(workspaceId, userId, mapping, rd,
                    innoIsDecimal, recomputeSums, isJalali, dateTimeFormat,
                    unitName,
                    invoiceTypeIndicator, invoicePatternIndicator,
                    invoiceSubjectIndicator, invoicePersonTypeIndicator, flightTypeIndicator,
                    paymentTypeIndicator, paymentMeansIndicator);
                // The first row that fails to convert stops the whole import before anything is
                // posted. The message reports that row's position among the converted rows.
                if (!string.IsNullOrEmpty(resInvoice.ExceptionString))
                {
                    Enabled = true;
                    MessageBox.Show("خطا در ورود صورتحساب‌ها از فایل اکسل - شرکت " + wsInfo.Name,
                        $"ورود صورتحساب با ترتیب {index} با این خطا مواجه شد: {Environment.NewLine}{resInvoice.ExceptionString}");
                    return;
                }

                if (resInvoice.Result == null)
                {
                    Enabled = true;
                    MessageBox.Show("خطا در ورود صورتحساب‌ها از فایل اکسل - شرکت "
                        + wsInfo.Name,
                        $"ورود صورتحساب با ترتیب {index} با این خطا مواجه شد: {Environment.NewLine} res.Result is null!");
                    return;
                }
                var invoice = resInvoice.Result;
                // Every invoice's PrintNote is set here from the workspace tax info, replacing any
                // PrintNote a mapped column supplied.
                invoice.PrintNote = wsTaxInfo.FactorsNote1;

                // Rows that share a non-zero invoice number are merged. The first such row keeps
                // its header fields, and each later row only appends its items and payments. The
                // later rows' own header values and shipping goods are dropped. For example, three
                // rows numbered 57 with one item each become one invoice with three items. Rows
                // with number 0 are never merged.
                if (invoice.InvoiceNumber != 0)
                {
                    var existingInv = invoices
                        .Where(i => i.InvoiceNumber == invoice.InvoiceNumber)
                        .FirstOrDefault();
                    if (existingInv != null)
                    {
                        if (invoice.Items != null && invoice.Items.Count > 0)
                        {
                            if (existingInv.Items == null)
                            {
                                existingInv.Items = new List<IntamediaInvoiceItem>();
                            }

                            // A new list is built from the existing items plus the new ones, and
                            // then assigned back to the invoice.
                            var l = new List<IntamediaInvoiceItem>(existingInv.Items);
                            l.AddRange(invoice.Items);
                            existingInv.Items = l;
                        }

                        if (invoice.Payments != null && invoice.Payments.Count > 0)
                        {
                            if (existingInv.Payments == null)
                            {
                                existingInv.Payments = new List<IntamediaInvoicePayment>();
                            }

                            var l = new List<IntamediaInvoicePayment>(existingInv.Payments);
                            l.AddRange(invoice.Payments);
                            existingInv.Payments = l;
                        }
                    }
                    else
                    {
                        invoices.Add(invoice);
                    }
                }
                else
                {
                    // An invoice number of 0 means the row gave no number, so each such row stays
                    // a separate invoice, to be numbered in stage 3.
                    invoices.Add(invoice);
                }

                index++;
            }

            // Reached when the sheet had no rows after skipping, or when its first row after
            // skipping was blank. Nothing is posted.
            if (invoices.Count == 0)
            {
                Enabled = true;
                MessageBox.Show("صورتحسابی یافت نشد.");
                return;
            }

            lblStatus.Text = $"مرحلهٔ ۳ - ایجاد صورتحسابها ...";
            Application.DoEvents();

            // Without a server lookup, numbering starts after 0. Dates start count seconds before
            // now, so the assigned dates end at about the current time. For example, 50 invoices
            // that all need dates get now−49 s up to now.
            var lastInvoiceNumber = 0L;
            var lastDateTime = DateTime.Now.AddSeconds(-invoices.Count);
            // The last invoice is fetched only when some invoice will need a new number or date.
            // If one is found, numbering continues after its number. Dates start two seconds after
            // its time, because lastDateTime is set one second past it and each assignment adds
            // one more. For example, last invoice 120 at time T gives the first reassigned invoice
            // 121 at T+2 s. A null result keeps the defaults above.
            if (reassignInnos || reassignDateTime || invoices.Any(i => i.InvoiceNumber == 0) || invoices.Any(i => i.DateTime == DateTime.MinValue))
            {
                var lastInvoice = await GetLastInvoiceAsync();
                if (lastInvoice != null)
                {
                    lastInvoiceNumber = lastInvoice.InvoiceNumber;
                    lastDateTime = lastInvoice.DateTime.AddSeconds(1);
                }
            }

            var imported = 0;
            index = 1;
            count = invoices.Count;
            // Invoices are processed by ascending InvoiceNumber, then DateTime, so unnumbered
            // invoices (0) come first. With reassignInnos, this order decides the new numbers.
            foreach (var invoice in invoices.OrderBy(a => a.InvoiceNumber).ThenBy(a => a.DateTime))
            {
                lblStatus.Text = $"مرحلهٔ ۳ - ایجاد صورتحسابها ... {index} از {count}";
                Application.DoEvents();

                // AutoFix runs before the date and number are assigned, so it sees the values read
                // from the file.
                if (autoFix)
                {
                    invoice.AutoFix();
                }

                // Assigned dates are one second apart in processing order, each after the last one
                // assigned, so they strictly increase.
                if (reassignDateTime || invoice.DateTime == DateTime.MinValue)
                {
                    invoice.DateTime = lastDateTime.AddSeconds(1);
                    lastDateTime = invoice.DateTime;
                }

                // The number read from the file is kept for the error message, because it may be
                // replaced below.
                var oldInvoiceNumber = invoice.InvoiceNumber;
                // With reassignInnos every invoice gets the next number. Otherwise only invoices
                // still at 0 do, and they continue from lastInvoiceNumber whatever numbers the
                // file used.
                if (reassignInnos || invoice.InvoiceNumber == 0)
                {
                    invoice.InvoiceNumber = lastInvoiceNumber + 1;
                    lastInvoiceNumber++;
                }

                // When taxIdMustMatchMemoryId is set, an invoice is skipped if its TaxId is
                // non-empty and does not contain the workspace's TaxMemoryId. A skipped invoice is
                // not posted, not counted and does not advance index, but it has already used up a
                // number and a date above.
                if (!taxIdMustMatchMemoryId ||
                    String.IsNullOrEmpty(invoice.TaxId) ||
                    (!String.IsNullOrEmpty(invoice.TaxId) && invoice.TaxId.Contains(wsTaxInfo.TaxMemoryId)))
                {
                    // Invoices are posted one at a time. A null result stops the loop, and the
                    // invoices posted before it stay on the server.
                    var res = await AddInvoiceAsync(invoice);
                    imported++;
                    if (res == null)
                    {
                        Enabled = true;
                        MessageBox.Show("خطا در ورود صورتحساب‌ها از فایل اکسل - شرکت " + wsInfo.Name,
                            $"ورود صورتحساب در مرحلهٔ نهایی برای صورتحساب با شمارهٔ {oldInvoiceNumber} و ترتیب {index} با خطا مواجه شد.");
                        return;
                    }

                    index++;
                }
            }

            // Reached only when every post succeeded. imported can be lower than invoices.Count
            // when the tax id filter skipped some invoices.
            Enabled = true;

            lblStatus.Text = "آماده";
            Application.DoEvents();

            MessageBox.Show($"ورود موفق {imported} صورتحساب از فایل اکسل - شرکت {wsInfo.Name}",
                $"تعداد {imported} صورتحساب از کل {invoices.Count} صورتحساب یافت شده در فایل اکسل وارد شد.");
        }

        /// <summary>
        /// Posts one invoice as JSON to the workspace named by the WorkspaceId setting, and returns
        /// the invoice the server sends back. On a non-200 status or any exception it shows a
        /// message and returns null, which ImportExcel treats as a signal to stop.
        /// </summary>
        private async Task<IntamediaInvoice?> AddInvoiceAsync(IntamediaInvoice invoice)
        {
            try
            {
                using (var httpClient = new HttpClient())
                {
                    await MoaddiyanSessionChecker.PrepareClientAsync(httpClient);

                    var content = JsonConvert.SerializeObject(invoice);
                    var response = await httpClient.PostAsync($"{ExcelMoaddiyan.Properties.Settings.Default.ApiRoot}api/invoice/{ExcelMoaddiyan.Properties.Settings.Default.WorkspaceId}",
                         new StringContent(content, UTF8Encoding.UTF8, "application/json"));
                    // As in the other calls, the error body is expected to be a JSON-encoded
                    // string. If it is not, the exception is caught below and shown instead.
                    if (response.StatusCode != HttpStatusCode.OK)
                    {
                        MessageBox.Show(JsonConvert.DeserializeObject<string>(await response.Content.ReadAsStringAsync()));
                        return null;
                    }

                    response.EnsureSuccessStatusCode();

                    return JsonConvert.DeserializeObject<IntamediaInvoice>(await response.Content.ReadAsStringAsync());
                }
            }
            catch (Exception exp)
            {
                MessageBox.Show(exp.ToString());
            }

            return null;
        }

        /// <summary>
        /// Asks the server for the workspace's last invoice, which ImportExcel uses to continue
        /// numbering and dating. On a non-200 status or an exception it shows a message and returns
        /// null, and ImportExcel then numbers from 1 and dates from the current time.
        /// </summary>
        private async Task<IntamediaInvoice?> GetLastInvoiceAsync()
        {
            try
            {
                using (var httpClient = new HttpClient())
                {
                    await MoaddiyanSessionChecker.PrepareClientAsync(httpClient);

                    var response = await httpClient.GetAsync($"{ExcelMoaddiyan.Properties.Settings.Default.ApiRoot}api/invoice/{ExcelMoaddiyan.Properties.Settings.Default.WorkspaceId}/last");
                    if (response.StatusCode != HttpStatusCode.OK)
                    {
                        MessageBox.Show(JsonConvert.DeserializeObject<string>(await response.Content.ReadAsStringAsync()));
                        return null;
                    }

                    response.EnsureSuccessStatusCode();

                    Cursor = Cursors.Default;

                    return JsonConvert.DeserializeObject<IntamediaInvoice>(await response.Content.ReadAsStringAsync());
                }
            }
            catch (Exception exp)
            {
                MessageBox.Show(exp.ToString());
            }

            return null;
        }

        /// <summary>
        /// Converts one sheet row into an invoice wrapped in RServiceResult. Failures come back as
        /// a null Result with ExceptionString set, not as thrown exceptions. Mappings are applied
        /// in the order of excelMapping.Mappings, so when two mappings write the same property the
        /// later one wins. A row yields at most one item, one payment and one shipping good,
        /// alongside the invoice-level fields.
        /// </summary>
        private RServiceResult<IntamediaInvoice> _ImportExcel(
            Guid workspaceId,
            Guid userId,
            ExcelMapping excelMapping,
            XLCellValue[] rowData,
            bool innoIsDecimal,
            bool recomputeSums,
            bool isJalali,
            string dateTimeFormat,
            bool unitName, 
            Dictionary<string, string> invoiceTypeIndicator,
            Dictionary<string, string> invoicePatternIndicator,
            Dictionary<string, string> invoiceSubjectIndicator,
            Dictionary<string, string> invoicePersonTypeIndicator,
            Dictionary<string, string> flightTypeIndicator,
            Dictionary<string, string> paymentTypeIndicator,
            Dictionary<string, string> paymentMeansIndicator)
        {
            try
            {
                // InvoiceNumber 0 and DateTime.MinValue mark values that are not set yet. The TID
                // case fills them from the tax id, and ImportExcel assigns any that are still
                // unset.
                var invoice = new IntamediaInvoice
                {
                    WorkspaceId = workspaceId,
                    IntamediaStatus = "",
                    RecalculateSums = recomputeSums,
                    InvoiceNumber = 0,
                    DateTime = DateTime.MinValue,
                    TaxId = "",
                    SalerEccCode = "",
                    BuyerEccCode = null,
                    SendBuyerEccCode = true,
                    SendBuyerBranchCode = true,
                    SendBuyerIdNumber = true,
                    SendBuyerPassportNo = true,
                    SendBuyerPostalCode = true,
                };

                // The item, payment and shipping good are attached only if some mapped value
                // raised their add flag. A row that carries only header data therefore gets no
                // payment and no shipping good.
                var item = new IntamediaInvoiceItem
                {
                    WorkspaceId = workspaceId,
                };
                var addItem = false;

                var payment = new IntamediaInvoicePayment
                {
                    WorkspaceId = workspaceId,
                };
                var addPayment = false;

                var sg = new IntamediaInvoiceShippingGood
                {
                    WorkspaceId = workspaceId,
                };
                var addSg = false;

                foreach (var columnMapping in excelMapping.Mappings)
                {
                    var columnIndex = -1;

                    // A mapping with NoExcelValue uses that fixed text for every row and ignores
                    // its column. columnIndex stays −1 to show this, and the date case checks it.
                    // A mapping with neither a fixed value nor a column is skipped.
                    if (string.IsNullOrEmpty(columnMapping.NoExcelValue))
                    {
                        if (String.IsNullOrEmpty(columnMapping.Column))
                            continue;

                        columnIndex = _GetColumnIndexFromName(columnMapping.Column);
                        // Columns past the cells read for this row, whether capped by
                        // lastNeededColumn or by CellCount(), are skipped rather than treated as
                        // errors.
                        if (columnIndex >= rowData.Length)
                            continue;

                        // A negative index comes from a name that does not read as column letters.
                        // The row fails with a message that names the column.
                        if (columnIndex < 0)
                        {
                            return new RServiceResult<IntamediaInvoice>(null,
                                $"ستون {columnMapping.Column} پیدا نشد.");
                        }
                    }

                    // Cell values go through XLCellValue.ToString and are trimmed. A blank cell,
                    // or text of only spaces, gives an empty value, and the mapping is skipped, so
                    // an empty cell never overwrites an earlier value.
                    var value = columnIndex == -1 ? columnMapping.NoExcelValue : (rowData[columnIndex].IsBlank ? "" : rowData[columnIndex].ToString().Trim());
                    if (String.IsNullOrEmpty(value))
                        continue;

                    switch (columnMapping.Field)
                    {
                        // The invoice number is read as decimal when innoIsDecimal is set, and as
                        // hexadecimal otherwise. If the decimal parse fails, innoIsDecimal is
                        // turned off for the rest of this row (the parameter is a local copy) and
                        // the same text is parsed as hex. "120" gives 120 in decimal mode and
                        // 0x120 = 288 in hex mode, while "1A" gives 26 either way. Text that is
                        // not valid hex throws and becomes the row's error.
                        case ImportFieldType.INNO:
                            invoice.InvoiceNumber = 0;
                            if (innoIsDecimal)
                            {
                                if (long.TryParse(value, out var inno))
                                {
                                    invoice.InvoiceNumber = inno;
                                }
                                else
                                    innoIsDecimal = false;
                            }
                            if (innoIsDecimal)
                                break;

                            invoice.InvoiceNumber = long.Parse(value, System.Globalization.NumberStyles.HexNumber);
                            break;

                        case ImportFieldType.INDATIM:
                        case ImportFieldType.CDATE:
                        case ImportFieldType.CDIs:
                        case ImportFieldType.PCDD:
                        case ImportFieldType.IDATE:
                        case ImportFieldType.ISDD:
                        case ImportFieldType.BDD:
                            DateTime? dt = null;
                            // With isJalali, the text is parsed exactly against dateTimeFormat
                            // using the fa-IR culture with a PersianCalendar. The format's year,
                            // month and day are read as Persian-calendar values and converted to a
                            // DateTime. Any mismatch fails the row, and the message shows both the
                            // input and the format.
                            if (isJalali)
                            {
                                string date = value;
                                date = date.Trim();
                                try
                                {
                                    // A CultureInfo created with new is writable, which setting
                                    // its Calendar requires. A fresh instance is built for each
                                    // date value.
                                    var culture = new System.Globalization.CultureInfo("fa-IR");
                                    culture.DateTimeFormat.Calendar = new System.Globalization.PersianCalendar();
                                    dt = DateTime.ParseExact(date, dateTimeFormat,
                                        culture);
                                }
                                catch (Exception exp)
                                {
                                    return new RServiceResult<IntamediaInvoice>(null,
                                        $"خطای پارس تاریخ، ورودی: {date}, قالب: {dateTimeFormat} - {exp}");
                                }
                            }
                            else
                            {
                                // Without isJalali, three forms are tried in order. First a cell
                                // that holds a DateTime, then a number read as an OLE Automation
                                // date serial, and last text parsed exactly with dateTimeFormat in
                                // en-US. Fixed values from NoExcelValue skip the first form
                                // because they have no cell.
                                if (columnIndex != -1 && rowData[columnIndex].IsDateTime)
                                {
                                    // The cell's DateTime is turned into text and parsed back with
                                    // the current culture.
                                    dt = DateTime.Parse(System.Convert.ToString((DateTime)rowData[columnIndex]));
                                }
                                else
                                {
                                    // double.TryParse uses the current culture. Any numeric text,
                                    // such as 45000 or 45000.5, is read as a day count whose
                                    // fraction is the time of day.
                                    if (double.TryParse(value, out var oaDate))
                                    {
                                        dt = DateTime.FromOADate(oaDate);
                                    }
                                    else
                                    {
                                        // Only the first ten characters are parsed, so
                                        // dateTimeFormat has to describe exactly those characters
                                        // and any time part after them is dropped. A format such
                                        // as "yyyy/MM/dd" is exactly ten characters. A ParseExact
                                        // failure here becomes the row's error through the catch
                                        // at the end.
                                        string s = value;
                                        if (s.Length > 10)
                                        {
                                            s = s.Substring(0, 10);
                                        }

                                        dt = DateTime.ParseExact(s, dateTimeFormat,
                                            new System.Globalization.CultureInfo("en-US"));
                                    }
                                }
                            }

                            if (!dt.HasValue)
                                break;

                            // The parsed date is written to the property that belongs to this
                            // field.
                            switch (columnMapping.Field)
                            {
                                case ImportFieldType.INDATIM:
                                    invoice.DateTime = dt.Value;
                                    break;

                                case ImportFieldType.CDATE:
                                    invoice.CreateDate = dt.Value;
                                    break;

                                case ImportFieldType.CDIs:
                                    invoice.CustomsCottageDate = dt.Value;
                                    break;

                                case ImportFieldType.PCDD:
                                    payment.DateTime = dt.Value;
                                    break;

                                case ImportFieldType.IDATE:
                                    invoice.IntamediaInsertDate = dt.Value;
                                    break;

                                case ImportFieldType.ISDD:
                                    invoice.ReferringCancelInvoiceDate = dt.Value;
                                    break;
                            }
                            break;

                        case ImportFieldType.SSTID:
                            invoice.RelatedInvoiceTaxId = value;
                            break;

                        // Indicator lookups search the option dictionary by value. The key whose
                        // value equals the cell text is found, and that key is then matched
                        // against the fixed labels below. If no value matches, or the matching key
                        // has no label case, the property is left unchanged. The first matching
                        // key in enumeration order wins. The same scheme is used for pattern,
                        // subject, buyer type, flight type, payment type and payment means.
                        case ImportFieldType.TSB:
                            foreach (var key in invoiceTypeIndicator.Keys)
                            {
                                if (invoiceTypeIndicator[key] == value)
                                {
                                    switch (key)
                                    {
                                        case "نوع اول":
                                            invoice.InvoiceType = IntamediaInvoiceType.Type1;
                                            break;

                                        case "نوع دوم":
                                            invoice.InvoiceType = IntamediaInvoiceType.Type2;
                                            break;

                                        case "نوع سوم":
                                            invoice.InvoiceType = IntamediaInvoiceType.Type3;
                                            break;
                                    }
                                    break;
                                }
                            }
                            break;

                        case ImportFieldType.IP:
                            foreach (var key in invoicePatternIndicator.Keys)
                            {
                                if (invoicePatternIndicator[key] == value)
                                {
                                    switch (key)
                                    {
                                        case "فروش":
                                            invoice.InvoicePattern = IntamediaInvoicePattern.Normal;
                                            break;

                                        case "فروش ارز":
                                            invoice.InvoicePattern = IntamediaInvoicePattern.Currency;
                                            break;

                                        case "صورتحساب طلا، جواهر و پلاتین":
                                            invoice.InvoicePattern = IntamediaInvoicePattern.Gold;
                                            break;

                                        case "قرارداد پیمانکاری":
                                            invoice.InvoicePattern = IntamediaInvoicePattern.Contract;
                                            break;

                                        case "قبوض خدماتی":
                                            invoice.InvoicePattern = IntamediaInvoicePattern.Bill;
                                            break;

                                        case "بلیط هواپیما":
                                            invoice.InvoicePattern = IntamediaInvoicePattern.Flight;
                                            break;

                                        case "صادرات":
                                            invoice.InvoicePattern = IntamediaInvoicePattern.Export;
                                            break;
                                    }
                                    break;
                                }
                            }
                            break;

                        case ImportFieldType.IS:
                            foreach (var key in invoiceSubjectIndicator.Keys)
                            {
                                if (invoiceSubjectIndicator[key] == value)
                                {
                                    switch (key)
                                    {
                                        case "اصلی":
                                            invoice.InvoiceSubject = IntamediaInvoiceSubject.Normal;
                                            break;

                                        case "اصلاحی":
                                            invoice.InvoiceSubject = IntamediaInvoiceSubject.Correct;
                                            break;

                                        case "ابطالی":
                                            invoice.InvoiceSubject = IntamediaInvoiceSubject.Revoke;
                                            break;

                                        case "برگشتی":
                                            invoice.InvoiceSubject = IntamediaInvoiceSubject.Return;
                                            break;
                                    }
                                    break;
                                }
                            }
                            break;

                        case ImportFieldType.SEC:
                            invoice.SalerEccCode = value;
                            break;

                        case ImportFieldType.BEC:
                            invoice.BuyerEccCode = value;
                            break;

                        case ImportFieldType.BT:
                            foreach (var key in invoicePersonTypeIndicator.Keys)
                            {
                                if (invoicePersonTypeIndicator[key] == value)
                                {
                                    switch (key)
                                    {
                                        case "حقیقی":
                                            invoice.TypeOfBuyer = IntamediaPersonType.Real;
                                            break;

                                        case "حقوقی":
                                            invoice.TypeOfBuyer = IntamediaPersonType.Legal;
                                            break;

                                        case "مشارکت مدنی":
                                            invoice.TypeOfBuyer = IntamediaPersonType.Civil;
                                            break;

                                        case "اتباع غیرایرانی":
                                            invoice.TypeOfBuyer = IntamediaPersonType.Foreign;
                                            break;
                                    }
                                    break;
                                }
                            }
                            break;

                        case ImportFieldType.BID:
                            invoice.BuyerIdNumber = value;
                            break;

                        case ImportFieldType.BPC:
                            invoice.BuyerPostalCode = value;
                            break;

                        // Values longer than four characters are split. The last three characters
                        // become the branch code, and everything before the last four becomes the
                        // branch name, so one separator character is dropped. For example,
                        // "Main-012" gives code "012" and name "Main". Values of four characters
                        // or fewer are kept whole as the code.
                        case ImportFieldType.SBC:
                            invoice.SalerBranchCode = value;
                            if (invoice.SalerBranchCode.Length > 4)
                            {
                                invoice.SalerBranchCode = value.Substring(value.Length - 3).Trim();
                                invoice.SalerBranchName = value.Substring(0, value.Length - 4).Trim();
                            }
                            break;

                        // Same split as for the seller branch code above.
                        case ImportFieldType.BBC:
                            invoice.BuyerBranchCode = value;
                            if (invoice.BuyerBranchCode.Length > 4)
                            {
                                invoice.BuyerBranchCode = value.Substring(value.Length - 3).Trim();
                                invoice.BuyerBranchName = value.Substring(0, value.Length - 4).Trim();
                            }
                            break;

                        case ImportFieldType.BPN:
                            invoice.BuyerPassportNo = value;
                            break;

                        case ImportFieldType.SCLN:
                            invoice.SalerCustomsLicenceNo = value;
                            break;

                        case ImportFieldType.SCC:
                            invoice.SalerCustomsCode = value;
                            break;

                        case ImportFieldType.SCN:
                            invoice.SalerContractNo = value;
                            break;

                        case ImportFieldType.CCN:
                            invoice.CustomsCottageNo = value;
                            break;

                        case ImportFieldType.BI:
                            invoice.BillId = value;
                            break;

                        case ImportFieldType.FT:
                            foreach (var key in flightTypeIndicator.Keys)
                            {
                                if (flightTypeIndicator[key] == value)
                                {
                                    switch (key)
                                    {
                                        case "داخلی":
                                            invoice.FlightType = FlightType.Internal;
                                            break;

                                        case "خارجی":
                                            invoice.FlightType = FlightType.External;
                                            break;
                                    }
                                    break;
                                }
                            }
                            break;

                        case ImportFieldType.FTAEC:
                            invoice.FlightTourAgentEccCode = value;
                            break;

                        case ImportFieldType.SOFOPNID:
                            // The variable i declared here is in scope in every later switch
                            // section, and those sections reuse it with out i. The same holds for
                            // l and number further down, so moving or deleting the sections that
                            // declare them affects the later ones. A failed TryParse leaves the
                            // property as it was.
                            if (decimal.TryParse(value, out decimal i))
                            {
                                invoice.SumOfItemPriceNotIncludingDiscounts = i;
                            }
                            break;

                        case ImportFieldType.SOIDS:
                            if (decimal.TryParse(value, out i))
                            {
                                invoice.SumOfItemDiscounts = i;
                            }
                            break;

                        case ImportFieldType.SOITPMD:
                            if (decimal.TryParse(value, out i))
                            {
                                invoice.SumOfItemTotalPriceMinusDiscounts = i;
                            }
                            break;

                        case ImportFieldType.SOIVAP:
                            if (decimal.TryParse(value, out i))
                            {
                                invoice.SumOfItemValueAddedPrices = i;
                            }
                            break;

                        case ImportFieldType.SOIOT:
                            if (decimal.TryParse(value, out i))
                            {
                                invoice.SumOfItemOtherTaxes = i;
                            }
                            break;

                        case ImportFieldType.TOTALBILL:
                            if (decimal.TryParse(value, out i))
                            {
                                invoice.TotalBill = i;
                            }
                            break;

                        case ImportFieldType.SOINWIC:
                            if (decimal.TryParse(value, out i))
                            {
                                invoice.SumofItemNetWeightInCustoms = i;
                            }
                            break;

                        case ImportFieldType.SOCCPIR:
                            if (decimal.TryParse(value, out i))
                            {
                                invoice.SumOfCustomsClaimedPriceInRials = i;
                            }
                            break;

                        case ImportFieldType.SOCCPIC:
                            if (decimal.TryParse(value, out i))
                            {
                                invoice.SumOfCustomsClaimedPriceInCurrency = i;
                            }
                            break;

                        case ImportFieldType.PT:
                            foreach (var key in paymentTypeIndicator.Keys)
                            {
                                if (paymentTypeIndicator[key] == value)
                                {
                                    switch (key)
                                    {
                                        case "نقدی":
                                            invoice.PaymentType = IntamediaInvoicePaymentType.Cash;
                                            break;

                                        case "نسیه":
                                            invoice.PaymentType = IntamediaInvoicePaymentType.Debt;
                                            break;

                                        case "نقدی / نسیه":
                                            invoice.PaymentType = IntamediaInvoicePaymentType.Mixture;
                                            break;
                                    }
                                    break;
                                }
                            }
                            break;

                        // A negative value is turned into null, so a negative cash part is sent as
                        // absent. Non-numeric text leaves the earlier value in place. The two
                        // cases that follow treat their amounts the same way.
                        case ImportFieldType.CPOP:
                            if (decimal.TryParse(value, out i))
                            {
                                invoice.CashPartOfPayments = i;
                            }
                            if (invoice.CashPartOfPayments < 0)
                            {
                                invoice.CashPartOfPayments = null;
                            }
                            break;

                        case ImportFieldType.DPOP:
                            if (decimal.TryParse(value, out i))
                            {
                                invoice.InDebtPartOfPayments = i;
                            }
                            if (invoice.InDebtPartOfPayments < 0)
                            {
                                invoice.InDebtPartOfPayments = null;
                            }
                            break;

                        case ImportFieldType.TVAPPOCP:
                            if (decimal.TryParse(value, out i))
                            {
                                invoice.TotalValueAddedPricePartOfCashPayment = i;
                            }
                            if (invoice.TotalValueAddedPricePartOfCashPayment < 0)
                            {
                                invoice.TotalValueAddedPricePartOfCashPayment = null;
                            }
                            break;

                        case ImportFieldType.TAX17:
                            if (decimal.TryParse(value, out i))
                            {
                                invoice.Tax17 = i;
                            }
                            break;

                        case ImportFieldType.INTREFNO:
                            invoice.InternalRefNumber = value;
                            break;

                        case ImportFieldType.STUFFID:
                            item.StuffId = value;
                            addItem = true;
                            break;

                        case ImportFieldType.ITEMDESC:
                            item.Description = value;
                            addItem = true;
                            break;

                        case ImportFieldType.AM:
                            if (decimal.TryParse(value, out i))
                            {
                                item.Amount = i;
                                addItem = true;
                            }
                            break;

                        // With unitName, the cell holds a unit name and its code is looked up. An
                        // unknown name leaves both unit fields unset. Otherwise the cell is the
                        // code itself and the name is looked up, or set to null when unknown. In
                        // both cases the item is marked for adding.
                        case ImportFieldType.MUC:
                            if (unitName)
                            {
                                if (DordaBex.Models.Intamedia.IntamediaMeasurementUnit.Units.Any(u => u.Name == value))
                                {
                                    item.MeasurementUnitCode =
                                        DordaBex.Models.Intamedia.IntamediaMeasurementUnit.Units.Where(u => u.Name == value).First().Code;
                                    item.MeasurementUnitName = value;
                                }
                            }
                            else
                            {
                                item.MeasurementUnitCode = value;
                                item.MeasurementUnitName =
                                    DordaBex.Models.Intamedia.IntamediaMeasurementUnit.Units.Any(u => u.Code == item.MeasurementUnitCode)
                                    ? DordaBex.Models.Intamedia.IntamediaMeasurementUnit.Units.Where(u => u.Code == item.MeasurementUnitCode).First().Name
                                    : null;
                            }
                            addItem = true;
                            break;

                        case ImportFieldType.IWINC:
                            if (decimal.TryParse(value, out i))
                            {
                                item.NetWeightInCustoms = i;
                                addItem = true;
                            }
                            break;

                        // The unit price is truncated toward zero: 1234.99 becomes 1234 and −5.5
                        // becomes −5.
                        case ImportFieldType.UP:
                            if (decimal.TryParse(value, out i))
                            {
                                item.UnitPrice = Math.Truncate(i);
                                addItem = true;
                            }
                            break;

                        case ImportFieldType.UPIC:
                            if (decimal.TryParse(value, out i))
                            {
                                item.UnitPriceInCurrency = i;
                                addItem = true;
                            }
                            break;

                        case ImportFieldType.IC:
                            item.IntamediaCurrencyCode = value;
                            addItem = true;
                            break;

                        case ImportFieldType.CER:
                            if (decimal.TryParse(value, out i))
                            {
                                item.CurrencyExchangeRateInRial = i;
                                addItem = true;
                            }
                            break;

                        case ImportFieldType.CCPIR:
                            if (decimal.TryParse(value, out i))
                            {
                                item.CustomsClaimedPriceInRials = i;
                                addItem = true;
                            }
                            break;

                        case ImportFieldType.IPICC:
                            if (decimal.TryParse(value, out i))
                            {
                                item.CustomsClaimedPriceInCurrency = i;
                                addItem = true;
                            }
                            break;

                        case ImportFieldType.ABUP:
                            if (decimal.TryParse(value, out i))
                            {
                                item.AmountByUnitPrice = i;
                                addItem = true;
                            }
                            break;

                        case ImportFieldType.D:
                            if (decimal.TryParse(value, out i))
                            {
                                item.Discount = i;
                                addItem = true;
                            }
                            break;

                        case ImportFieldType.ABUPMD:
                            if (decimal.TryParse(value, out i))
                            {
                                item.AmountByUnitPriceMinusDiscount = i;
                                addItem = true;
                            }
                            break;

                        case ImportFieldType.VATR:
                            if (decimal.TryParse(value, out i))
                            {
                                item.ValueAddedTaxRateInPercent = i;
                                addItem = true;
                            }
                            break;

                        case ImportFieldType.VATRABUPMDDIV100:
                            if (decimal.TryParse(value, out i))
                            {
                                item.ValueAddedTaxRateInPercentByAmountByUnitPriceMinusDiscountDiv100 = decimal.Parse(value);
                                addItem = true;
                            }
                            break;

                        case ImportFieldType.OT1D:
                            item.OtherTax1Description = value;
                            addItem = true;
                            break;

                        case ImportFieldType.OT1R:
                            if (decimal.TryParse(value, out i))
                            {
                                item.OtherTax1RateInPercent = i;
                                addItem = true;
                            }
                            break;

                        case ImportFieldType.OT1RABUPMDDIV100:
                            if (decimal.TryParse(value, out i))
                            {
                                item.OtherTax1RateInPercentByAmountByUnitPriceMinusDiscountDiv100 = i;
                                addItem = true;
                            }
                            break;

                        case ImportFieldType.OT2D:
                            item.OtherTax2Description = value;
                            addItem = true;
                            break;

                        case ImportFieldType.OT2R:
                            if (decimal.TryParse(value, out i))
                            {
                                item.OtherTax2RateInPercent = i;
                                addItem = true;
                            }
                            break;

                        case ImportFieldType.OT2RABUPMDDIV100:
                            if (decimal.TryParse(value, out i))
                            {
                                item.OtherTax2RateInPercentByAmountByUnitPriceMinusDiscountDiv100 = i;
                                addItem = true;
                            }
                            break;

                        case ImportFieldType.GCC:
                            if (decimal.TryParse(value, out i))
                            {
                                item.GoldConstructionCost = i;
                                addItem = true;
                            }
                            break;

                        case ImportFieldType.GSP:
                            if (decimal.TryParse(value, out i))
                            {
                                item.GoldSalerProfit = i;
                                addItem = true;
                            }
                            break;

                        case ImportFieldType.GBS:
                            if (decimal.TryParse(value, out i))
                            {
                                item.GoldBrokerShare = i;
                                addItem = true;
                            }
                            break;

                        case ImportFieldType.GCCPGSPPGBS:
                            if (decimal.TryParse(value, out i))
                            {
                                item.GoldConstructionCostPlusGoldSalerProfitPlusGoldBrokerShare = i;
                                addItem = true;
                            }
                            break;

                        case ImportFieldType.FP:
                            if (decimal.TryParse(value, out i))
                            {
                                item.FinalPrice = i;
                                addItem = true;
                            }
                            break;

                        case ImportFieldType.FPICPOPDVIITPMD:
                            if (decimal.TryParse(value, out i))
                            {
                                item.FinalPriceByInvoiceCashPartOfPaymentsDivInvoiceSumOfItemTotalPriceMinusDiscounts = i;
                                addItem = true;
                            }
                            break;

                        case ImportFieldType.VATPPOPIC:
                            if (decimal.TryParse(value, out i))
                            {
                                item.ValueAddedTaxPartOfPayment = i;
                                addItem = true;
                            }
                            break;

                        case ImportFieldType.ICN:
                            item.IntamediaUniqueContractNumber = value;
                            addItem = true;
                            break;

                        case ImportFieldType.GK:
                            if (decimal.TryParse(value, out i))
                            {
                                item.GoldKarat = i;
                                addItem = true;
                            }
                            break;

                        case ImportFieldType.CSPIR:
                            if (decimal.TryParse(value, out i))
                            {
                                item.CurrencySalesProfitInRials = i;
                                addItem = true;
                            }
                            break;

                        // The payment value must parse as a whole long in the default integer
                        // style. "1500" is accepted, while "1500.5" and "1,500" are ignored and do
                        // not mark the payment.
                        case ImportFieldType.PV:

                            if (long.TryParse(value, out var l))
                            {
                                payment.Value = l;
                                addPayment = true;
                            }
                            break;

                        // addPayment is set whether or not a label matched, so an unrecognised
                        // value still creates a payment, with PaymentMeans left unset.
                        case ImportFieldType.PM:
                            foreach (var key in paymentMeansIndicator.Keys)
                            {
                                if (paymentMeansIndicator[key] == value)
                                {
                                    switch (key)
                                    {
                                        case "چک":
                                            payment.PaymentMeans = IntamediaPaymentMeans.ChequePayment;
                                            break;

                                        case "تهاتر":
                                            payment.PaymentMeans = IntamediaPaymentMeans.SwitchPayment;
                                            break;

                                        case "وجه نقد":
                                            payment.PaymentMeans = IntamediaPaymentMeans.CashPayment;
                                            break;

                                        case "POS":
                                            payment.PaymentMeans = IntamediaPaymentMeans.POS;
                                            break;

                                        case "درگاه پرداخت اینترنتی":
                                            payment.PaymentMeans = IntamediaPaymentMeans.InternetPaymentGateway;
                                            break;

                                        case "کارت به کارت":
                                            payment.PaymentMeans = IntamediaPaymentMeans.CardToCardTransfer;
                                            break;

                                        case "انتقال به حساب":
                                            payment.PaymentMeans = IntamediaPaymentMeans.TransferringToAccount;
                                            break;

                                        case "سایر":
                                            payment.PaymentMeans = IntamediaPaymentMeans.Other;
                                            break;
                                    }
                                    break;
                                }
                            }
                            addPayment = true;
                            break;

                        case ImportFieldType.PSNO:
                            payment.SwitchNo = value;
                            addPayment = true;
                            break;

                        case ImportFieldType.PACNO:
                            payment.AcceptingCompanyNo = value;
                            addPayment = true;
                            break;

                        case ImportFieldType.PTNO:
                            payment.TerminalNo = value;
                            addPayment = true;
                            break;

                        case ImportFieldType.PTRNO:
                            payment.TrackingNo = value;
                            addPayment = true;
                            break;

                        case ImportFieldType.PCNO:
                            payment.CardNo = value;
                            addPayment = true;
                            break;

                        case ImportFieldType.PPN:
                            payment.PersonIdNo = value;
                            addPayment = true;
                            break;

                        // Setting the tax id also fills the invoice number and date through
                        // DecomposeTaxId, but only while they still hold the 0 and MinValue
                        // markers. A TID mapping listed after the INNO or INDATIM mappings keeps
                        // their values. One listed before them has its derived values overwritten
                        // by theirs.
                        case ImportFieldType.TID:
                            invoice.TaxId = value;

                            if (invoice.InvoiceNumber == 0 || invoice.DateTime == DateTime.MinValue)
                            {
                                var p = IntamediaInvoice.DecomposeTaxId(invoice.TaxId);
                                if (invoice.InvoiceNumber == 0)
                                {
                                    invoice.InvoiceNumber = p.InvoiceNumber;
                                }

                                if (invoice.DateTime == DateTime.MinValue)
                                {
                                    invoice.DateTime = p.DateTime;
                                }
                            }
                            break;

                        case ImportFieldType.BN:
                            invoice.BuyerName = value;
                            break;

                        case ImportFieldType.AN:
                            invoice.AdditionalNote = value;
                            break;

                        case ImportFieldType.PN:
                            invoice.PrintNote = value;
                            break;

                        // The parsed integer is cast directly to IntamediaPostSendStatus.
                        case ImportFieldType.PSS:
                            if (int.TryParse(value, out int number))
                            {
                                invoice.PostSendStatus = (IntamediaPostSendStatus)number;
                            }
                            break;

                        // Line breaks inside the cell are removed before matching. The cleaned
                        // text is stored even when it matches none of the labels, and in that case
                        // PostSendStatus keeps any earlier value, such as one set by PSS.
                        case ImportFieldType.PSST:
                            {
                                var status = value;
                                status = status
                                    .Replace("\r", "")
                                    .Replace("\n", "");
                                invoice.PostSendStatusText = status;
                                switch (status)
                                {
                                    case "عدم امکان واکنش":
                                        invoice.PostSendStatus = IntamediaPostSendStatus.NoReactionPossible;
                                        break;

                                    case "باطل شده":
                                        invoice.PostSendStatus = IntamediaPostSendStatus.Revoked;
                                        break;

                                    case "تایید سیستمی":
                                        invoice.PostSendStatus = IntamediaPostSendStatus.AutoConfirmed;
                                        break;

                                    case "عدم نیاز به واکنش":
                                        invoice.PostSendStatus = IntamediaPostSendStatus.NoNeedReaction;
                                        break;

                                    case "تایید شده":
                                        invoice.PostSendStatus = IntamediaPostSendStatus.Confirmed;
                                        break;

                                    case "در انتظار واکنش":
                                        invoice.PostSendStatus = IntamediaPostSendStatus.Pending;
                                        break;

                                    case "رد شده":
                                        invoice.PostSendStatus = IntamediaPostSendStatus.Refused;
                                        break;
                                }
                            }
                            break;

                        case ImportFieldType.SR:
                            invoice.IntamediaSalerRole = value;
                            break;

                        case ImportFieldType.BNAS:
                            invoice.BuyerBranchName = value;
                            break;

                        case ImportFieldType.BN2:
                            invoice.BuyerBrandName = value;
                            break;

                        case ImportFieldType.SYAP:
                            invoice.SalerYearAndPeriod = value;
                            break;

                        case ImportFieldType.CSPUIR:
                            if (decimal.TryParse(value, out i))
                            {
                                item.CurrencySalesPurchaseInRials = i;
                                addItem = true;
                            }
                            break;

                        case ImportFieldType.CSVRPIR:
                            if (long.TryParse(value, out l))
                            {
                                item.CurrencySalesVatReferenceOrProfitInRials = l;
                                addItem = true;
                            }
                            break;

                        case ImportFieldType.LNO:
                            invoice.LoadingNo = value;
                            break;

                        case ImportFieldType.LRN:
                            invoice.LoadingReferenceNo = value;
                            break;

                        // Country and city codes are stored as given, and the name is filled only
                        // when the code appears in the lookup list. Single() throws if a code is
                        // listed twice, and that exception becomes the row's error. The three
                        // cases that follow work the same way.
                        case ImportFieldType.OC:
                            invoice.OriginCountryCode = value;
                            if (DordaBex.Models.Intamedia.IntamediaCountry.Countries
                                .Any(c => c.Code == invoice.OriginCountryCode))
                            {
                                invoice.OriginCountryName =
                                    DordaBex.Models.Intamedia.IntamediaCountry.Countries
                                        .Where(c => c.Code == invoice.OriginCountryCode)
                                        .Single().Name;
                            }
                            break;

                        case ImportFieldType.OIT:
                            invoice.OriginCityCode = value;
                            if (DordaBex.Models.Intamedia.IntamediaCity.Cities
                                .Any(c => c.Code == invoice.OriginCityCode))
                            {
                                invoice.OriginCityName =
                                    DordaBex.Models.Intamedia.IntamediaCity.Cities
                                        .Where(c => c.Code == invoice.OriginCityCode)
                                        .Single().Name;
                            }
                            break;

                        case ImportFieldType.DC:
                            invoice.DestinationCountryCode = value;
                            if (DordaBex.Models.Intamedia.IntamediaCountry.Countries
                                .Any(c => c.Code == invoice.DestinationCountryCode))
                            {
                                invoice.DestinationCountryName =
                                    DordaBex.Models.Intamedia.IntamediaCountry.Countries
                                        .Where(c => c.Code == invoice.DestinationCountryCode)
                                        .Single().Name;
                            }
                            break;

                        case ImportFieldType.DCT:
                            invoice.DestinationCityCode = value;
                            if (DordaBex.Models.Intamedia.IntamediaCity.Cities
                                .Any(c => c.Code == invoice.DestinationCityCode))
                            {
                                invoice.DestinationCityName =
                                    DordaBex.Models.Intamedia.IntamediaCity.Cities
                                        .Where(c => c.Code == invoice.DestinationCityCode)
                                        .Single().Name;
                            }
                            break;

                        case ImportFieldType.SBT:
                            invoice.TransmitterId = value;
                            break;

                        case ImportFieldType.RBT:
                            invoice.ReceiverId = value;
                            break;

                        // As with PSS, the parsed integer is cast directly to the enum.
                        case ImportFieldType.LT:
                            if (int.TryParse(value, out number))
                            {
                                invoice.LoadingType = (IntamediaInvoiceLoadingType)number;
                            }
                            break;

                        case ImportFieldType.CN:
                            invoice.ContainerNo = value;
                            break;

                        case ImportFieldType.DID:
                            invoice.DriverId = value;
                            break;

                        case ImportFieldType.ASN:
                            invoice.AnnouncementSalesNumber = value;
                            break;

                        // Only these two fields fill sg. Without either of them the invoice gets
                        // no ShippingGoods list.
                        case ImportFieldType.SGSID:
                            sg.StuffId = value;
                            addSg = true;
                            break;

                        case ImportFieldType.SGDESC:
                            sg.Description = value;
                            addSg = true;
                            break;
                    }
                }

                // Items is always a list, empty when no item field had a value. The merge in
                // ImportExcel checks Count before appending.
                if (addItem)
                {
                    invoice.Items = new List<IntamediaInvoiceItem>()
                    {
                        item
                    };
                }
                else
                    invoice.Items = new List<IntamediaInvoiceItem>();

                // Payments and ShippingGoods keep the model's default when nothing raised their
                // flags. The merge in ImportExcel allows for a null Payments.
                if (addPayment)
                {
                    invoice.Payments = new List<IntamediaInvoicePayment>() { payment };
                }

                if (addSg)
                {
                    invoice.ShippingGoods = new List<IntamediaInvoiceShippingGood>() { sg };
                }

                // When no type was mapped and the subject equals Normal, BuyerEccCode decides the
                // type: a non-empty code gives Type1, and an empty or null one gives Type2.
                if (!invoice.InvoiceType.HasValue
                    && invoice.InvoiceSubject == IntamediaInvoiceSubject.Normal)
                {
                    invoice.InvoiceType = string.IsNullOrEmpty(invoice.BuyerEccCode)
                        ? IntamediaInvoiceType.Type2
                        : IntamediaInvoiceType.Type1;
                }

                // InvoicePattern falls back to Normal when it was not mapped, or when the cell
                // matched no label.
                if (!invoice.InvoicePattern.HasValue)
                {
                    invoice.InvoicePattern = IntamediaInvoicePattern.Normal;
                }

                return new RServiceResult<IntamediaInvoice>(invoice);
            }
            catch (Exception ex)
            {
                // Any exception during conversion, such as a failed hex parse or a date that does
                // not fit its format, is returned as text so ImportExcel can report it with the
                // row's position.
                return new RServiceResult<IntamediaInvoice>(null, ex.ToString());
            }
        }

        #endregion
    }
}
