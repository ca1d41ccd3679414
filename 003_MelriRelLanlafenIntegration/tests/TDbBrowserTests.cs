using System;
using System.Linq;
using Xunit;

namespace MelriRel.LanlafenIntegration.Tests
{
    [Collection("stand-in")]
    public class TDbBrowserTests
    {
        /// <summary>
        /// Fixture from the collection: it gives connected browsers through Connect and the server
        /// name and credentials through Server, User and Password.
        /// </summary>
        readonly StandInServer _server;

        public TDbBrowserTests(StandInServer server)
        {
            _server = server;
        }

        [Fact]
        public void ConnectChangesDatabaseAndDisconnects()
        {
            var browser = _server.Connect("__Sys__");
            Assert.True(browser.IsConnected);
            Assert.Equal("__Sys__", browser.CurrentDatabase);
            // A successful switch returns true, updates CurrentDatabase and also writes the new
            // name into the application setting LanlafenCurrentDB, as the next two assertions
            // show.
            Assert.True(browser.ChangeDatabase(_server.Server, StandInServer.User, StandInServer.Password, "Bahar1404"));
            Assert.Equal("Bahar1404", browser.CurrentDatabase);
            Assert.Equal("Bahar1404", MelriRel.Properties.Settings.Default.LanlafenCurrentDB);
            Assert.False(browser.ChangeDatabase(_server.Server, StandInServer.User, StandInServer.Password, "NoSuchDb"));
            Assert.True(browser.Disconnect());
            Assert.False(browser.IsConnected);
            // After Disconnect, CurrentDatabase is the empty string, not null.
            Assert.Equal("", browser.CurrentDatabase);
        }

        [Fact]
        public void ConnectRefusesAWrongPasswordOrAnUnknownDatabase()
        {
            // Built with an empty server and credentials, so the browser starts unconnected and
            // only the two Connect calls below decide its state; the fifth argument names the
            // system database, as at the construction further down.
            var browser = new TDbBrowser("", "", "", "", "__Sys__");
            Assert.False(browser.Connect(_server.Server, "", StandInServer.User, "wrong"));
            Assert.False(browser.Connect(_server.Server, "NoSuchDb", StandInServer.User, StandInServer.Password));
            Assert.False(browser.IsConnected);
        }

        [Fact]
        public void WorkspacesAreTheTaxPayerOnesWithDecodedNamesAndTheirDatabases()
        {
            var browser = _server.Connect();
            // Only one workspace is expected. The assertions on Id, Name and Database fix how each
            // entry is read.
            var workspace = Assert.Single(browser.Workspaces);
            Assert.Equal(1, workspace.Id);
            // Name is compared as decoded Persian text, and IsArabic stays false.
            Assert.Equal("صنایع دستی", workspace.Name);
            Assert.Equal("Sanaye1403", workspace.Database);
            Assert.False(browser.IsArabic);

            browser.ChangeDatabase(_server.Server, StandInServer.User, StandInServer.Password, workspace.Database);
            // The memory id is read from the current database, so the switch to the workspace's
            // database on the line above is what makes it A1B2C3.
            Assert.Equal("A1B2C3", browser.GetTaxMemoryId());

            // A system database of another name is the one read.
            var master = _server.Connect("master");
            // These tables give master the same shape the workspaces are read from: __WorkSpace__
            // holds Id, Name and MdbPath, and __TaxPayerWorkSpace__ lists the ids that count.
            Assert.True(master.RunCommand("CREATE TABLE __WorkSpace__ (Id int PRIMARY KEY, Name nvarchar(100), MdbPath nvarchar(260))"));
            Assert.True(master.RunCommand("CREATE TABLE __TaxPayerWorkSpace__ (WSId int PRIMARY KEY)"));
            Assert.True(master.RunCommand("INSERT INTO __WorkSpace__ VALUES (2, N'بهار', N'D:\\Lanlafen\\Bahar1404.mdb')"));
            Assert.True(master.RunCommand("INSERT INTO __TaxPayerWorkSpace__ VALUES (2)"));
            var other = new TDbBrowser(_server.Server, "", StandInServer.User, StandInServer.Password, "master");
            // Database is the file name of MdbPath without folder or extension:
            // D:\Lanlafen\Bahar1404.mdb gives Bahar1404.
            Assert.Equal("Bahar1404", Assert.Single(other.Workspaces).Database);
        }

        [Fact]
        public void TaxPayerOperationsAreInsertedReadUpdatedAndDeleted()
        {
            var browser = _server.Connect("Bahar1404");
            // Memory id, 5 hex digits of days, 10 hex digits of the serial 1001, check digit.
            var taxId = "D4E5F6" + "04E2F" + "00000003E9" + "5";

            var inserted = browser.InsertTaxPayersRepOps(1, taxId, "FAILED", "خطا", 1700000000, "", "", 1, 0, null, true);
            Assert.True(inserted.Result, inserted.ExceptionString);
            var row = browser.GetTaxPayersRepOpsByTaxId(taxId, true);
            // A row found by tax id comes back as 13 strings: index 3 is the status just written
            // and index 12 the serial.
            Assert.Equal(13, row.Count);
            Assert.Equal("FAILED", row[3]);
            Assert.Equal("1001", row[12]);
            // The same tax id is not found when the second argument is false.
            Assert.Empty(browser.GetTaxPayersRepOpsByTaxId(taxId, false));

            var updated = browser.UpdateTaxPayersRepOpsByTaxID(taxId, "SUCCESS", "U-1", "R-1", true);
            Assert.True(updated.Result);
            Assert.Equal("SUCCESS", browser.GetTaxPayersRepOpsByTaxId(taxId, true)[3]);
            // An update that matches no tax id reports false rather than succeeding on zero rows.
            Assert.False(browser.UpdateTaxPayersRepOpsByTaxID("nothing", "SUCCESS", "", "", true).Result);

            // Only failed operations are deleted.
            Assert.True(browser.DeleteTaxPayersRepOpsByTaxID(taxId, true).Result);
            Assert.NotEmpty(browser.GetTaxPayersRepOpsByTaxId(taxId, true));
            // The status is set back to FAILED so that the second delete, unlike the first,
            // removes the row.
            browser.UpdateTaxPayersRepOpsByTaxID(taxId, "FAILED", "", "", true);
            browser.DeleteTaxPayersRepOpsByTaxID(taxId, true);
            Assert.Empty(browser.GetTaxPayersRepOpsByTaxId(taxId, true));
        }

        [Fact]
        public void InsertTaxPayersRepOpsRefusesAnInvoiceNotInSPFactor()
        {
            var browser = _server.Connect("Bahar1404");
            var result = browser.InsertTaxPayersRepOps(99, "D4E5F604E2F00000003E95", "SENT", "", 0, "", "", 1, 0, "", false);
            Assert.False(result.Result);
            // The failure text names the missing invoice number 99.
            Assert.Contains("99", result.ExceptionString);
        }

        [Fact]
        public void DatabasesAreListedThroughTheConnectionAndWithoutIt()
        {
            // Compared in OrdinalIgnoreCase order, where '_' ranks above every letter, so __Sys__
            // sorts last.
            var expected = new[] { "Bahar1404", "master", "Sanaye1403", "__Sys__" };
            Assert.Equal(expected, _server.Connect().Databases.OrderBy(d => d, StringComparer.OrdinalIgnoreCase));
            // The static listing needs no browser; on success its error is the empty string, while
            // RunScript and RunScriptCommand below report no error as null.
            var listed = TDbBrowser.EnumerateDatabases(_server.Server, "", StandInServer.User, StandInServer.Password, out var error);
            Assert.Equal("", error);
            Assert.Equal(expected, listed.OrderBy(d => d, StringComparer.OrdinalIgnoreCase));
        }

        [Fact]
        public void CommandsCreateInsertFindAndRetrieveRecords()
        {
            var browser = _server.Connect("master");
            Assert.True(browser.RunCommand("CREATE TABLE Notes (Id int PRIMARY KEY, Title nvarchar(50))"));
            Assert.True(browser.ExistsTable("Notes"));
            Assert.True(browser.InsertStringRecord("Notes", "1", "یادداشت"));
            Assert.True(browser.InsertStringRecord("Notes", "2", "دوم"));
            // Only a row matching both the key and the given column value counts, so the second
            // text for Id 1 is false.
            Assert.True(browser.HasAlreadyBeenInserted("Notes", "Id", "1", "Title", "یادداشت"));
            Assert.False(browser.HasAlreadyBeenInserted("Notes", "Id", "1", "Title", "دوم"));

            // A count of -1 returns every row, and the given captions replace the column names in
            // order; a count of 1 returns a single row.
            var all = browser.RetrieveRecords("Notes", -1, new[] { "شناسه", "عنوان" });
            Assert.Equal(new[] { "شناسه", "عنوان" }, all.Columns.Cast<System.Data.DataColumn>().Select(c => c.ColumnName));
            Assert.Equal(2, all.Rows.Count);
            Assert.Single(browser.RetrieveRecords("Notes", 1, null).Rows);

            Assert.Equal(1, browser.RunScriptCommand("UPDATE Notes SET Title = 'سوم' WHERE Id = 2", out var updateError));
            Assert.Null(updateError);
            var script = browser.RunScript("SELECT Title FROM Notes WHERE Id = 2", out var scriptError, out _);
            Assert.Null(scriptError);
            Assert.Equal("سوم", script.Rows[0]["Title"]);
        }

        [Fact]
        public void FailingCommandsAreReportedUntilCleared()
        {
            var browser = _server.Connect("master");
            Assert.False(browser.ExistsTable("NoSuchTable"));
            Assert.False(browser.ExistsDatabase("NoSuchDb"));
            // Clearing here means HasError below reports only the syntax error, whatever the two
            // Exists checks left behind.
            browser.ClearError();

            Assert.False(browser.RunCommand("SELEC nonsense"));
            Assert.True(browser.HasError(out var sql, out var exception));
            Assert.Equal("SELEC nonsense", sql);
            Assert.Contains("syntax error", exception);
            // Reading the error does not clear it; it stays until ClearError.
            Assert.True(browser.HasError(out _, out _));
            browser.ClearError();
            Assert.False(browser.HasError(out sql, out _));
            // After clearing, the statement text is the empty string, not null.
            Assert.Equal("", sql);

            // A failing script returns no table and hands back the SqlException itself.
            Assert.Null(browser.RunScript("SELECT * FROM NoSuchTable", out var scriptError, out _));
            Assert.IsType<Microsoft.Data.SqlClient.SqlException>(scriptError);
            Assert.True(browser.ExistsDatabase("Sanaye1403"));
            // ExistsDatabase on another database leaves CurrentDatabase unchanged.
            Assert.Equal("master", browser.CurrentDatabase);
        }
    }
}
