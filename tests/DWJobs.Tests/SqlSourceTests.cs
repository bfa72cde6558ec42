/*
 * Loads staging tables from a SqlDataSource that queries the server's Source database. The
 * constructor gives each test three known rows in src.Qs, the stored procedure [src].[Orders
 * Since], and fresh drop and processed folders. Action points the data source at Source and the
 * table at stg. Tests check what reaches the staging table, which errors bad parameters raise, how
 * the <EFF_DATE> placeholder is filled, and that direct SQL only runs its statement.
 */
using System;
using System.IO;
using DWJobs.Common.AppEnvironment;
using Xunit;

namespace DWJobs.Tests
{
    [Collection("Loader")]
    public class SqlSourceTests
    {
        private readonly Fixture fixture;
        private readonly string drop, processed;

        public SqlSourceTests(Fixture fixture)
        {
            this.fixture = fixture;
            // DELETE then INSERT resets the rows for each test: dates 2024-01-01..03 with ids
            // 1..3, one customer name with a comma and one NULL amount.
            fixture.Query(@"CREATE TABLE IF NOT EXISTS [src].[Qs] (OrderDate TEXT, OrderId INTEGER, Customer TEXT, Amount REAL); DELETE FROM [src].[Qs];
                            INSERT INTO [src].[Qs] VALUES ('2024-01-01', 1, 'Ann', 10.5), ('2024-01-02', 2, 'Bob, Jr.', 20), ('2024-01-03', 3, 'Cy', NULL);", "Source");
            // Returns rows on or after @FromDate whose id is at most @MaxId.
            fixture.Query(@"CREATE PROCEDURE [src].[Orders Since] AS SELECT * FROM [src].[Qs] WHERE OrderDate >= @FromDate AND OrderId <= @MaxId ORDER BY OrderId", "Source");
            drop = fixture.NewFolder("drop");
            processed = fixture.NewFolder("processed");
        }

        private string Action(string table, string elements, string sqlSource)
        {
            return string.Format(@"<TableAction><Active value='true'/><SchemaName value='stg'/><TableName value='{0}'/>
  <DropFolderPath value='{1}'/><ProcessedFolderPath value='{2}'/>{3}
  <DataSource><SqlDataSource><ConnectionString value='{4}'/>{5}</SqlDataSource></DataSource></TableAction>",
                table, drop, processed, elements, fixture.ConnectionString("Source"), sqlSource);
        }

        [Fact]
        public void QueryResultLoadsAsCsvIntoTruncatedTable()
        {
            // The 1999 row shows that TruncateExisting empties the table before loading.
            fixture.Query("CREATE TABLE [stg].[Qc] (OrderDate TEXT, OrderId INTEGER, Customer TEXT, Amount REAL); INSERT INTO [stg].[Qc] VALUES ('1999-01-01', 0, 'old', 0)");

            Assert.Equal(new[] { true }, fixture.RunActions(Action("Qc", "<TruncateExisting value='true'/>", "<Sql value='SELECT * FROM [src].[Qs]'/>")));

            // The comma in 'Bob, Jr.' and the NULL amount both survive the trip through the CSV
            // file.
            Assert.Equal(new[] { "2024-01-01|1|Ann|10.5", "2024-01-02|2|Bob, Jr.|20", "2024-01-03|3|Cy|NULL" }, fixture.Query("SELECT * FROM [stg].[Qc] ORDER BY OrderId"));
        }

        [Fact]
        public void StoredProcedureWithDateAndIntParametersLoadsInBulk()
        {
            fixture.Query("CREATE TABLE [stg].[Qp] (OrderDate TEXT, OrderId INTEGER, Customer TEXT, Amount REAL)");
            // '1/2/2024' is read as 2 January, so with @MaxId 2 only order 2 qualifies. The '|'
            // delimiter keeps the comma in 'Bob, Jr.' inside one field.
            var action = Action("Qp", "<UseSqlBulkLoad value='true'/><FieldDelimiters value='|'/>", @"<Sql value='[src].[Orders Since]'/><IsStoredProcedure value='true'/>
  <ProcParameters><ProcParameter Name='@FromDate' Type='DATE' Value='1/2/2024'/><ProcParameter Name='@MaxId' Type='INT' Value='2'/></ProcParameters>");

            fixture.RunActions(action);

            Assert.Equal(new[] { "2024-01-02|2|Bob, Jr.|20" }, fixture.Query("SELECT * FROM [stg].[Qp]"));
        }

        [Fact]
        public void ParameterOfUnlistedTypeOrUnparsableDateIsRefused()
        {
            var badDate = Action("Qx", "", @"<Sql value='[src].[Orders Since]'/><IsStoredProcedure value='true'/>
  <ProcParameters><ProcParameter Name='@FromDate' Type='DATE' Value='2024-13-45'/><ProcParameter Name='@MaxId' Type='INT' Value='2'/></ProcParameters>");
            // A bad DATE value is wrapped in an ApplicationException that names the procedure. An
            // unlisted type instead surfaces as ArgumentOutOfRangeException.
            var e = Assert.Throws<ApplicationException>(() => fixture.RunActions(badDate));
            Assert.Equal("Error loading from [src].[Orders Since] stored procedure. Could not convert parameter @FromDate date value 2024-13-45 to a DATE", e.Message);

            var badType = Action("Qx", "", @"<Sql value='[src].[Orders Since]'/><IsStoredProcedure value='true'/>
  <ProcParameters><ProcParameter Name='@MaxId' Type='TINYINT' Value='2'/></ProcParameters>");
            Assert.Contains("Procedure parameter type TINYINT is not currently supported", Assert.Throws<ArgumentOutOfRangeException>(() => fixture.RunActions(badType)).Message);
        }

        [Fact]
        public void EffectiveDatePlaceholderIsNextDateToLoadOrTheStartWithNonInitialFullLoad()
        {
            fixture.Query("CREATE TABLE [stg].[Qe] (OrderDate TEXT, OrderId INTEGER)");
            // &lt;EFF_DATE&gt; in the XML becomes the placeholder <EFF_DATE> in the SQL.
            var action = Action("Qe", "<DateKeyColumn value='OrderDate'/>", "<Sql value=\"SELECT OrderDate, OrderId FROM [src].[Qs] WHERE OrderDate &gt;= date('&lt;EFF_DATE&gt;')\"/>");

            // The empty table's next date is 1900-01-01, so the first run loads all three rows.
            fixture.RunActions(action);
            Assert.Equal(new[] { "2024-01-01|1", "2024-01-02|2", "2024-01-03|3" }, fixture.Query("SELECT * FROM [stg].[Qe] ORDER BY OrderDate, OrderId"));
            // This leaves 2024-01-02 as the latest date, so the next run asks only for rows on or
            // after 2024-01-03. Order 3 comes back and order 2 does not.
            fixture.Query("DELETE FROM [stg].[Qe] WHERE OrderId > 1; INSERT INTO [stg].[Qe] VALUES ('2024-01-02', 0)");

            fixture.RunActions(action);
            Assert.Equal(new[] { "2024-01-01|1", "2024-01-02|0", "2024-01-03|3" }, fixture.Query("SELECT * FROM [stg].[Qe] ORDER BY OrderDate, OrderId"));

            try
            {
                // With this static flag set, the placeholder takes the start date instead. All
                // three source rows are appended to the three already there, giving six rows. The
                // finally block resets the flag for later tests.
                AppConfiguration.IsNonInitialFullLoad = true;
                fixture.RunActions(action);
            }
            finally
            {
                AppConfiguration.IsNonInitialFullLoad = false;
            }
            Assert.Equal(new[] { "2024-01-01|1", "2024-01-01|1", "2024-01-02|0", "2024-01-02|2", "2024-01-03|3", "2024-01-03|3" }, fixture.Query("SELECT * FROM [stg].[Qe] ORDER BY OrderDate, OrderId"));
        }

        [Fact]
        public void DirectSqlOnlyExecutesTheStatement()
        {
            var action = Action("Qd", "<UseDirectSql value='true'/>", "<Sql value=\"UPDATE [src].[Qs] SET Customer = 'Di' WHERE OrderId = 3\"/>");

            // Runs the statement against Source and writes no file to the drop or processed
            // folder.
            Assert.Equal(new[] { true }, fixture.RunActions(action));

            Assert.Equal(new[] { "Di" }, fixture.Query("SELECT Customer FROM [src].[Qs] WHERE OrderId = 3", "Source"));
            Assert.Empty(Directory.GetFiles(drop));
            Assert.Empty(Directory.GetFiles(processed));
        }
    }
}
