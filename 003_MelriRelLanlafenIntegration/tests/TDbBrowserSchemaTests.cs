/*
 * Runs TDbBrowser's schema and query methods against the Sanaye1403 database of the shared server
 * fixture. It asserts the tables, columns, keys, constraint rules, modules and query results that
 * database is expected to hold. The assertions pin exact names and orders, so a change to that
 * database or to the order TDbBrowser returns results in breaks them.
 */
using System;
using System.Linq;
using Xunit;

namespace MelriRel.LanlafenIntegration.Tests
{
    [Collection("stand-in")]
    public class TDbBrowserSchemaTests
    {
        readonly TDbBrowser _browser;

        /// <summary>
        /// xUnit builds a new instance for each test, so every test opens its own connection to
        /// Sanaye1403.
        /// </summary>
        public TDbBrowserSchemaTests(StandInServer server)
        {
            _browser = server.Connect("Sanaye1403");
        }

        [Fact]
        public void FieldsCarryTheirTypesAndKeyFlags()
        {
            // Expected in exactly this order, with __SPFactorItem__ ahead of __SPFactor__.
            Assert.Equal(new[] { "__CompanyInfo__", "__SPFactorItem__", "__SPFactor__", "__TaxPayersRepOps__" }, _browser.Tables);
            Assert.True(_browser.GetTableId("__SPFactor__") > 0);
            // A missing table gives -1 instead of an exception.
            Assert.Equal(-1, _browser.GetTableId("NoSuchTable"));

            // Fields come in column order. FieldSize is a string: "4" is the byte size of an int
            // and "200" is the nvarchar length.
            var fields = _browser.GetFieldsNameType("__SPFactorItem__");
            Assert.Equal(new[] { "Id", "SPId", "StuffName", "Amount", "Price" }, fields.Select(f => f.Name));
            Assert.True(fields[0].IsPrimary);
            Assert.False(fields[0].IsForeignKey);
            Assert.Equal("int", fields[1].DataType);
            Assert.Equal("4", fields[1].FieldSize);
            Assert.True(fields[1].IsForeignKey);
            // For a foreign-key column, RelatedTables names the table the column refers to.
            Assert.Equal("__SPFactor__", fields[1].RelatedTables);
            Assert.Equal("nvarchar", fields[2].DataType);
            Assert.Equal("200", fields[2].FieldSize);
        }

        [Fact]
        public void KeysDependentTablesAndConstraintRules()
        {
            Assert.Equal(new[] { "Id" }, _browser.GetPrimaryKeys("__SPFactor__"));
            Assert.True(_browser.IsPrimaryKey("__SPFactor__", "Id"));
            Assert.False(_browser.IsPrimaryKey("__SPFactor__", "FPId"));

            // GetForignKeys lists the keys declared on the given table. RelatedColumns maps each
            // local column to the column it refers to, here SPId to Id.
            var foreignKey = Assert.Single(_browser.GetForignKeys("__TaxPayersRepOps__"));
            Assert.Equal("__SPFactor__", foreignKey.RelatedTable);
            Assert.Equal("Id", foreignKey.RelatedColumns["SPId"]);
            Assert.Empty(_browser.GetForignKeys("__SPFactor__"));
            // The reverse direction: the tables whose keys refer to __SPFactor__.
            Assert.Equal(new[] { "__SPFactorItem__", "__TaxPayersRepOps__" }, _browser.GetTablesDependentTo("__SPFactor__"));

            // An existing key gives a non-null constraint, with the out flags carrying its delete
            // and update cascade rules. __TaxPayersRepOps__ cascades both.
            Assert.NotNull(_browser.GetDeleteUpdateRuleConstraint("__TaxPayersRepOps__", "SPId", "__SPFactor__", "Id", 0, out var deleteCascade, out var updateCascade));
            Assert.True(deleteCascade);
            Assert.True(updateCascade);
            // __SPFactorItem__ cascades deletes only.
            Assert.NotNull(_browser.GetDeleteUpdateRuleConstraint("__SPFactorItem__", "SPId", "__SPFactor__", "Id", 0, out deleteCascade, out updateCascade));
            Assert.True(deleteCascade);
            Assert.False(updateCascade);
            // The same key with 1 in place of 0 gives null.
            Assert.Null(_browser.GetDeleteUpdateRuleConstraint("__SPFactorItem__", "SPId", "__SPFactor__", "Id", 1, out _, out _));
        }

        [Fact]
        public void ModulesAreListedWithTheirParametersAndText()
        {
            // Each kind of module has its own list, so each name appears in only one of the four.
            Assert.Equal(new[] { "GetFactorsOfPeriod" }, _browser.StoredProcedures);
            Assert.Equal(new[] { "FactorTotals" }, _browser.Views);
            Assert.Equal(new[] { "FactorsAbove" }, _browser.TableFunctions);
            Assert.Equal(new[] { "FactorCount" }, _browser.ScalarFunctions);

            // Parameter names keep their @ prefix, and types use the server's type names.
            var parameter = Assert.Single(_browser.GetSPParameters("GetFactorsOfPeriod"));
            Assert.Equal(("@FPId", "int"), (parameter.Name, parameter.DataType));
            parameter = Assert.Single(_browser.GetFunctionsParameters("FactorsAbove"));
            Assert.Equal(("@MinTotal", "float"), (parameter.Name, parameter.DataType));
            parameter = Assert.Single(_browser.GetSFunctionsParameters("FactorCount"));
            Assert.Equal(("@FPId", "int"), (parameter.Name, parameter.DataType));

            Assert.StartsWith("CREATE PROCEDURE [dbo].[GetFactorsOfPeriod] @FPId int", _browser.GetSPText("GetFactorsOfPeriod"));
            // GetSPText also returns the definition of a view.
            Assert.Contains("SUM(i.[Amount] * i.[Price])", _browser.GetSPText("FactorTotals"));
        }

        [Fact]
        public void ModulesRunOnTheParametersGiven()
        {
            var names = new[] { "@FPId" };
            // Names and values are parallel arrays, with values passed as strings. A successful
            // call leaves error null.
            Assert.Equal(2, _browser.RetrieveRecords("GetFactorsOfPeriod", names, new[] { "1" }, out var error, out _).Rows.Count);
            Assert.Null(error);
            var second = _browser.RetrieveRecords("GetFactorsOfPeriod", names, new[] { "2" }, out _, out _);
            // Period 2 holds one factor, numbered 2001.
            Assert.Equal(2001, Convert.ToInt32(Assert.Single(second.Rows.Cast<System.Data.DataRow>())["FactorNo"]));

            Assert.Equal(2, _browser.RetrieveTableRecords("FactorsAbove", new[] { "@MinTotal" }, new[] { "1000000" }, out error, out _).Rows.Count);
            Assert.Null(error);
            Assert.Single(_browser.RetrieveTableRecords("FactorsAbove", new[] { "@MinTotal" }, new[] { "2000000" }, out _, out _).Rows);

            // The scalar function's value comes back as the single cell of a one-row table.
            Assert.Equal(2, Convert.ToInt32(_browser.RetrieveScalarRecords("FactorCount", names, new[] { "1" }, out error, out _).Rows[0][0]));
            Assert.Null(error);
            Assert.Equal(1, Convert.ToInt32(_browser.RetrieveScalarRecords("FactorCount", names, new[] { "2" }, out _, out _).Rows[0][0]));

            var totals = _browser.RetrieveViewRecords("FactorTotals", out error, out _);
            Assert.Null(error);
            // DataTable.Select filters the returned rows. Factor 1's items total 1250000.
            Assert.Equal(1250000.0, Convert.ToDouble(totals.Select("Id = 1")[0]["ItemsTotal"]));

            // With fewer values than names, the call returns null and reports through error
            // instead of throwing.
            Assert.Null(_browser.RetrieveRecords("GetFactorsOfPeriod", names, new string[0], out error, out _));
            Assert.NotNull(error);
        }
    }
}
