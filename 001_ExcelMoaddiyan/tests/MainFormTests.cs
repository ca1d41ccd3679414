/*
 * Drives MainForm against the locally started API. Each test resets the settings, logs the seeded
 * user in, picks a company and runs the window's message loop on the shared UI thread. It then
 * calls the form's handlers by reflection and checks both the controls and what the API stores.
 * One test follows company and mapping selection into the settings; the other imports generated
 * workbooks and reads back the server's last invoice.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ClosedXML.Excel;
using DordaBex.Models.Import;
using DordaBex.Models.Intamedia;
using DordaBex.Models.Workspace;
using Newtonsoft.Json;
using Xunit;

// The program's settings and forms are one per process: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ExcelMoaddiyan.Tests
{
    public class MainFormTests : IClassFixture<TaxInvoiceApiStandIn>
    {
        /// <summary>
        /// The two ids differ only in their last four characters, 0101 and 0202, which
        /// WaitForMapping compares against the mapping id's ending.
        /// </summary>
        static readonly Guid Alborz = Guid.Parse("3a7e1c90-5d2b-4e8f-8c11-2f6a9b0c0101");
        static readonly Guid Zagros = Guid.Parse("3a7e1c90-5d2b-4e8f-8c11-2f6a9b0c0202");
        readonly TaxInvoiceApiStandIn _api;

        public MainFormTests(TaxInvoiceApiStandIn api)
        {
            _api = api;
        }

        /// <summary>
        /// Use must run before LogIn, because Use clears the stored session. The window is expected
        /// to open on the company set here, and the method returns only once that company's mapping
        /// is selected.
        /// </summary>
        MainForm Open(Guid workspaceId)
        {
            _api.Use();
            _api.LogIn();
            ExcelMoaddiyan.Properties.Settings.Default.WorkspaceId = workspaceId;
            MainForm form = null;
            Ui.Start(() => Application.Run(form = new MainForm()));
            Ui.WaitFor(() => form?.IsHandleCreated == true ? form : null, "the main window");
            WaitForMapping(form, workspaceId);
            return form;
        }

        // Each seeded mapping's id ends as its company's id does.
        static ExcelMapping WaitForMapping(MainForm form, Guid workspaceId) =>
            Ui.WaitFor(() => Ui.Invoke(form, () => Ui.Field<ComboBox>(form, "cmbMapping").SelectedItem as ExcelMapping) is ExcelMapping mapping
                && mapping.Id.ToString().EndsWith(workspaceId.ToString().Substring(32)) ? mapping : null, "the mapping of " + workspaceId);

        [Fact]
        public void CompaniesAndMappingsLoadAndFollowTheSelection()
        {
            var form = Open(Zagros);
            var companies = Ui.Field<ToolStripComboBox>(form, "cmbWorkspace");
            Assert.Equal(Zagros, Ui.Invoke(form, () => ((WorkspaceExViewModel)companies.SelectedItem).Workspace.Id));
            Assert.Equal("فروش عمده (تاریخ میلادی)", WaitForMapping(form, Zagros).ToString());
            Assert.Contains(Zagros.ToString(), ExcelMoaddiyan.Properties.Settings.Default.WorkspacesJson);

            // Choosing the first company must switch the mapping and write both the company id and
            // the mapping id back into the settings.
            Ui.Invoke(form, () => companies.SelectedIndex = 0);
            Assert.Equal("فروش روزانه (تاریخ شمسی)", WaitForMapping(form, Alborz).Name);
            Assert.Equal(Alborz, ExcelMoaddiyan.Properties.Settings.Default.WorkspaceId);
            Assert.Equal(WaitForMapping(form, Alborz).Id, ExcelMoaddiyan.Properties.Settings.Default.MappingId);

            // Refreshing must not add duplicates: the seed has two companies, and one mapping for
            // the selected company.
            Ui.Await(Ui.Begin(form, "btnRefreshWorkspaces_Click", form, EventArgs.Empty));
            Assert.Equal(2, Ui.Invoke(form, () => companies.Items.Count));
            Ui.Await(Ui.Begin(form, "btnRefreshMappings_Click", form, EventArgs.Empty));
            Assert.Equal(1, Ui.Invoke(form, () => Ui.Field<ComboBox>(form, "cmbMapping").Items.Count));

            // The handler is expected to show only a message box, whose text Answer returns after
            // closing it.
            Ui.Begin(form, "btnAddMapping_Click", form, EventArgs.Empty);
            Assert.Contains("وب یا اندروید", Ui.Answer());
            form.Invoke(new Action(form.Close));
        }

        /// <summary>
        /// Row 1 holds the fifteen headers, and each array becomes one row below it, so a shorter
        /// array leaves its trailing columns empty.
        /// </summary>
        static string Workbook(params object[][] rows)
        {
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xlsx");
            using (var workbook = new XLWorkbook())
            {
                var sheet = workbook.AddWorksheet("فاکتورها");
                var header = new[] { "شماره", "تاریخ", "شناسه مالیاتی", "خریدار", "کد اقتصادی", "کد کالا", "شرح", "مقدار", "فی", "تخفیف", "نرخ ارزش افزوده", "واحد", "مبلغ پرداخت", "روش پرداخت", "کشور مقصد" };
                for (var c = 0; c < header.Length; c++)
                    sheet.Cell(1, c + 1).Value = header[c];
                for (var r = 0; r < rows.Length; r++)
                {
                    for (var c = 0; c < rows[r].Length; c++)
                        sheet.Cell(r + 2, c + 1).Value = XLCellValue.FromObject(rows[r][c]);
                }
                workbook.SaveAs(path);
            }
            return path;
        }

        IntamediaInvoice Last()
        {
            _api.Get($"api/invoice/{Zagros}/last", ExcelMoaddiyan.Properties.Settings.Default.Token, out var body);
            return JsonConvert.DeserializeObject<IntamediaInvoice>(body);
        }

        /// <summary>
        /// Through the company whose mapping reads Gregorian dates: Mono's fa-IR culture refuses
        /// the Persian calendar that Jalali dates are parsed with.
        /// </summary>
        [Fact]
        public void ImportMergesRowsByNumberAndNumbersTheRestAfterTheServersLastInvoice()
        {
            var form = Open(Zagros);
            // Rows 1 and 2 share number 7 and must merge into one invoice with both items and both
            // payments. Row 3 has no number and counts as a second invoice, so the one message
            // reports 2 of 2.
            var first = Workbook(
                new object[] { 7, new DateTime(2024, 4, 3), "", "فروشگاه ستاره", "10100000001", "2710000138624", "فرش", 2, 1000000, 100000, 10, "عدد", 1000000, "نقد", "006" },
                new object[] { 7, 45385, "", "", "", "2710000138625", "گلیم", 1, 500000, "", 10, "کیلوگرم", 200000, "کارت به کارت" },
                new object[] { "", 45386, "", "بازرگانی آرمان", "", "2710000138626", "سفال", 3, 40000, "", 9, "عدد" });
            var messages = Ui.Await(Ui.Begin(form, "ImportExcel", first, 0, 1, 0));
            Assert.Contains("تعداد 2 صورتحساب از کل 2 صورتحساب", Assert.Single(messages));

            var merged = Last();
            Assert.Equal(7, merged.InvoiceNumber);
            Assert.Equal(new DateTime(2024, 4, 3), merged.DateTime);
            Assert.Equal(IntamediaInvoiceType.Type1, merged.InvoiceType);
            Assert.Equal("کالای فروخته شده پس گرفته نمی‌شود", merged.PrintNote);
            Assert.Equal(new[] { "فرش", "گلیم" }, merged.Items.Select(i => i.Description));
            // Each row's unit name must come back as its own code, and each payment cell as its
            // own payment means, in row order.
            Assert.Equal(new[] { "1627", "164" }, merged.Items.Select(i => i.MeasurementUnitCode));
            Assert.Equal(new IntamediaPaymentMeans?[] { IntamediaPaymentMeans.CashPayment, IntamediaPaymentMeans.CardToCardTransfer }, merged.Payments.Select(p => p.PaymentMeans));
            // 2 × 1,000,000 − 100,000 = 1,900,000, plus 500,000, gives 2,400,000. Ten percent of
            // each part is 190,000 + 50,000 = 240,000, so the bill is 2,640,000 and the first
            // item's final price is 2,090,000.
            Assert.Equal(2400000m, merged.SumOfItemTotalPriceMinusDiscounts);
            Assert.Equal(240000m, merged.SumOfItemValueAddedPrices);
            Assert.Equal(2640000m, merged.TotalBill);
            Assert.Equal(2090000m, merged.Items[0].FinalPrice);
            Assert.Equal("آلمان", merged.DestinationCountryName);
            Assert.Null(merged.OriginCountryName);

            // With no number, this row must follow the server's last invoice 7 as 8, timed two
            // seconds after it. Its type must be Type2, while the merged invoice, whose row 1 had
            // an economic code, came back as Type1.
            var second = Workbook(new object[] { "", "", "", "فروشگاه ستاره", "", "2710000138627", "تابلو", 1, 90000 });
            // Looked at on the form's thread while it runs: after the last invoice is fetched, the
            // form stays off until the upload ends.
            var upload = Ui.Begin(form, "ImportExcel", second, 0, 1, 0);
            var enabledWhileUploading = false;
            // The polling stops as soon as a message box opens, since Await answers it. Any poll
            // that finds the form on while the status shows stage three fails the test.
            while (!upload.IsCompleted && Ui.OpenMessageBox() == null)
                enabledWhileUploading |= Ui.Invoke(form, () => form.Enabled && Ui.Field<ToolStripStatusLabel>(form, "lblStatus").Text.StartsWith("مرحلهٔ ۳"));
            Ui.Await(upload);
            Assert.False(enabledWhileUploading);
            var numbered = Last();
            Assert.Equal(8, numbered.InvoiceNumber);
            Assert.Equal(new DateTime(2024, 4, 3, 0, 0, 2), numbered.DateTime);
            Assert.Equal(IntamediaInvoiceType.Type2, numbered.InvoiceType);

            // Row 21 has month 13, so parsing throws FormatException and the message names the
            // second invoice; the last invoice stays 8.
            var bad = Workbook(
                new object[] { 20, "2024/05/01", "", "فروشگاه ستاره", "", "2710000138628", "فرش", 1, 1000 },
                new object[] { 21, "2024/13/45", "", "فروشگاه ستاره", "", "2710000138629", "گلیم", 1, 1000 });
            messages = Ui.Await(Ui.Begin(form, "ImportExcel", bad, 0, 1, 0));
            Assert.Contains("ورود صورتحساب با ترتیب 2 با این خطا مواجه شد", Assert.Single(messages));
            Assert.Contains("FormatException", messages[0]);
            Assert.Equal(8, Last().InvoiceNumber);

            // A file that is no workbook, chosen in the import button's dialog.
            var notAWorkbook = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xlsx");
            File.WriteAllText(notAWorkbook, "فاکتورها");
            var click = Ui.Begin(form, "btnImportExcel_Click", form, EventArgs.Empty);
            // The dialog is taken to be a visible open form other than the main one that has an
            // accept button; the path goes into its editable combo box.
            var dialog = Ui.WaitFor(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != form && f.AcceptButton != null && f.Visible), "the file dialog");
            dialog.Invoke(new Action(() =>
            {
                dialog.Controls.OfType<ComboBox>().Single(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = notAWorkbook;
                ((IButtonControl)dialog.AcceptButton).PerformClick();
            }));
            Assert.Single(Ui.Await(click));
            Assert.True(Ui.Invoke(form, () => form.Enabled));
            form.Invoke(new Action(form.Close));
        }
    }
}
