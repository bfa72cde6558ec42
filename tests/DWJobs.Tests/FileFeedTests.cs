/*
 * Runs the file-feed loader end to end against the shared TdsServer. Each test writes input files
 * into fresh folders, wraps a table action in XML with Action, runs it through Fixture.RunActions,
 * and then checks the staging table, the input and processed folders, or the statements file the
 * loader leaves behind. The nested Feed subclass calls the protected file-name helpers of
 * ProcessFeed directly, with no database. Tables are created with IF NOT EXISTS in a pre-load
 * action, so the same action can run twice in one test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using DWJobs.Common.AppEnvironment;
using DWJobs.DataSourceLoader;
using Xunit;

namespace DWJobs.Tests
{
    [Collection("Loader")]
    public class FileFeedTests
    {
        private readonly Fixture fixture;

        public FileFeedTests(Fixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>
        /// Placeholder 3 holds table-level elements and goes before DataSource; placeholder 4 holds
        /// file-source elements and goes inside FileDataSource. Attribute values use single quotes,
        /// so callers switch to doubled double quotes only where a value itself holds a single
        /// quote.
        /// </summary>
        private static string Action(string table, string input, string processed, string elements, string fileSource)
        {
            return string.Format(@"<TableAction><Active value='true'/><SchemaName value='stg'/><TableName value='{0}'/><ProcessedFolderPath value='{2}'/>{3}
  <DataSource><FileDataSource><InputFolderPath value='{1}'/>{4}</FileDataSource></DataSource></TableAction>", table, input, processed, elements, fileSource);
        }

        /// <summary>
        /// The file-name date is read with yyyyMMdd, so trades_20240102.csv gives 2 January 2024
        /// and other.csv matches nothing.
        /// </summary>
        private const string TRADES_CSV = "<CsvFile value='true'/><HasHeaderRow value='true'/><FileNameTemplate value='trades_{EFF_DATE=yyyyMMdd}.csv'/>";

        [Fact]
        public void CsvFeedLoadsEachDateOldestFirstAndReplacesADateLoadedAgain()
        {
            string input = fixture.NewFolder("in"), processed = fixture.NewFolder("processed");
            // The newer file is written first, so the order seen in FfLog comes from the dates and
            // not from the order the files were created.
            File.WriteAllText(Path.Combine(input, "trades_20240102.csv"), "TradeDate,Id,Symbol,Comment\r\n01/02/2024,3, a b ,x\r\n");
            File.WriteAllText(Path.Combine(input, "trades_20240101.csv"), "TradeDate,Id,Symbol,Comment\r\n01/01/2024,1,AB,y\r\n01/01/2024,2,CD,\r\n");
            File.WriteAllText(Path.Combine(input, "other.csv"), "x\r\n");
            // The pre-load SQL runs before any date. PostEffDateLoadAction runs once per date with
            // EFF_DATE replaced. PostLoadAction runs once at the end with the first and last
            // dates.
            var action = Action("Ff", input, processed, @"<DateKeyColumn value='TradeDate'/>
  <PreLoadAction><ExecuteSQL value='CREATE TABLE IF NOT EXISTS [stg].[Ff] (TradeDate TEXT, Id INTEGER, Symbol TEXT); CREATE TABLE IF NOT EXISTS [stg].[FfLog] (Entry TEXT);'/></PreLoadAction>
  <PostEffDateLoadAction><ExecuteSQL value=""INSERT INTO [stg].[FfLog] VALUES ('EFF_DATE')""/></PostEffDateLoadAction>
  <PostLoadAction><ExecuteSQL value=""INSERT INTO [stg].[FfLog] VALUES ('FIRST_EFF_DATE..LAST_EFF_DATE')""/></PostLoadAction>
  <FieldTransformations>
    <FieldTransformation FieldName='TradeDate' TransformType='DATE_FORMAT' TransformFrom='MM/dd/yyyy' TransformTo='yyyy-MM-dd'/>
    <FieldTransformation FieldName='Symbol' TransformType='REG_EXP' TransformFrom='\s+' TransformTo=''/>
  </FieldTransformations>
  <IgnoredInputColumns><IgnoredColumn value='Comment'/></IgnoredInputColumns>", TRADES_CSV);

            Assert.Equal(new[] { true }, fixture.RunActions(action));
            // 01/02/2024 becomes 2024-01-02, and ' a b ' loses all its whitespace to become 'ab'.
            // Comment is not loaded, so the three-column table is enough.
            Assert.Equal(new[] { "2024-01-01|1|AB", "2024-01-01|2|CD", "2024-01-02|3|ab" }, fixture.Query("SELECT * FROM [stg].[Ff] ORDER BY TradeDate, Id"));
            Assert.Equal(new[] { "2024-01-01", "2024-01-02", "2024-01-01..2024-01-02" }, fixture.Query("SELECT Entry FROM [stg].[FfLog] ORDER BY rowid"));
            // Only files that match the template are moved out of the input folder, so other.csv
            // stays. The two loaded inputs leave four files in the processed folder.
            Assert.Equal(new[] { "other.csv" }, Directory.GetFiles(input).Select(Path.GetFileName));
            Assert.Equal(4, Directory.GetFiles(processed).Length);

            // The 2024-01-01 file is rewritten with one row and loaded again. This removes both
            // earlier rows of that date and leaves 2024-01-02 untouched, since its file was
            // already moved.
            File.WriteAllText(Path.Combine(input, "trades_20240101.csv"), "TradeDate,Id,Symbol,Comment\r\n01/01/2024,1,ZZ,\r\n");
            fixture.RunActions(action);
            Assert.Equal(new[] { "2024-01-01|1|ZZ", "2024-01-02|3|ab" }, fixture.Query("SELECT * FROM [stg].[Ff] ORDER BY TradeDate, Id"));
        }

        [Fact]
        public void ParallelModeLoadsEveryDate()
        {
            string input = fixture.NewFolder("in"), processed = fixture.NewFolder("processed");
            foreach (var day in new[] { "01", "02", "03" })
                File.WriteAllText(Path.Combine(input, "trades_202403" + day + ".csv"), "TradeDate,Id\r\n2024-03-" + day + "," + day + "\r\n");
            // After each date, the recursive CTE counts to two million, so a date is still running
            // when the wait ends. The &lt; is the XML escape for <.
            var action = Action("Fp", input, processed, @"<DateKeyColumn value='TradeDate'/><NumberOfParallelProcesses value='2'/>
  <PreLoadAction><ExecuteSQL value='CREATE TABLE IF NOT EXISTS [stg].[Fp] (TradeDate TEXT, Id INTEGER)'/></PreLoadAction>
  <PostEffDateLoadAction><ExecuteSQL value='SELECT count(*) FROM (WITH RECURSIVE c(x) AS (SELECT 1 UNION ALL SELECT x + 1 FROM c WHERE x &lt; 2000000) SELECT x FROM c)'/></PostEffDateLoadAction>", TRADES_CSV);

            // each date takes a while, and no wait on the threads lasts long enough for one to finish
            var timeout = typeof(ProcessFeed).GetField("TIMEOUT_MINUTES_ON_PARALLEL_PROCESSES", BindingFlags.NonPublic | BindingFlags.Static);
            // The field is private and static, so it is reached by reflection and restored in
            // finally; otherwise the zero timeout would carry over into later tests in the same
            // process.
            var minutes = timeout.GetValue(null);
            timeout.SetValue(null, 0);
            try
            {
                Assert.Equal(new[] { true }, fixture.RunActions(action));
            }
            finally
            {
                timeout.SetValue(null, minutes);
            }
            // All three dates are loaded even though the wait timed out. The Id values written as
            // 01..03 come back as integers.
            Assert.Equal(new[] { "2024-03-01|1", "2024-03-02|2", "2024-03-03|3" }, fixture.Query("SELECT * FROM [stg].[Fp] ORDER BY TradeDate"));
        }

        [Fact]
        public void FolderWithoutMatchingFileIsNothingToDo()
        {
            var action = Action("Fn", fixture.NewFolder("in"), fixture.NewFolder("processed"),
                                "<PreLoadAction><ExecuteSQL value='CREATE TABLE IF NOT EXISTS [stg].[Fn] (D TEXT)'/></PreLoadAction>", TRADES_CSV);
            // When no file matches the template, Process returns false instead of throwing.
            Assert.Equal(new[] { false }, fixture.RunActions(action));
        }

        /// <summary>
        /// Exposes ProcessFeed's protected file-name helpers. The action holds only a template and
        /// the second base argument is null. The two overrides just return false, so the class can
        /// be built without loading anything.
        /// </summary>
        private class Feed : ProcessFeed
        {
            public Feed(string template) : base(new TableLoadAction { FileNameTemplate = template }, null, AppConfiguration.Log) { }
            public override bool Process() { return false; }
            public override bool ProcessEffectiveDate(DateTime? effDate) { return false; }
            public List<DateTime?> Dates(params string[] files) { return GetDatesToProcessFromListOfAvailableFiles(files.ToList()); }
            public string FileFor(DateTime? effDate) { return GetFileNameToProcess(effDate); }
        }

        [Fact]
        public void DatesComeFromMatchingFileNamesWhoseNamesAreKept()
        {
            var feed = new Feed("Trades_{EFF_DATE=yyyy-MM-dd}.csv");
            // Matching ignores case, so trades_...CSV matches Trades_...csv, but it needs the
            // exact digit count, so 2024-1-03 is skipped. Dates come back in list order, not
            // sorted.
            Assert.Equal(new DateTime?[] { new DateTime(2024, 1, 2), new DateTime(2024, 1, 1) },
                         feed.Dates("/in/trades_2024-01-02.CSV", "/in/trades_2024-1-03.csv", "/in/other_2024-01-04.csv", "/in/Trades_2024-01-01.csv"));
            // The lookup returns the path in the case it was given, not in the template's case.
            Assert.Equal("/in/trades_2024-01-02.CSV", feed.FileFor(new DateTime(2024, 1, 2)));

            var single = new Feed("prices.txt");
            // A template without EFF_DATE yields null dates rather than an empty list.
            // FileFor(null) then finds the single file, again ignoring case.
            Assert.Null(single.Dates("/in/Prices.txt", "/in/prices.csv"));
            Assert.Equal("/in/Prices.txt", single.FileFor(null));
        }

        [Fact]
        public void InsertStatementsCarryRowNumbersTransformedAndIncludedColumns()
        {
            string input = fixture.NewFolder("in"), processed = fixture.NewFolder("processed");
            // The quoted Symbol holds both a comma and a single quote, and the second row's Symbol
            // is empty. Extra is dropped because it is not an included column.
            File.WriteAllText(Path.Combine(input, "trades_20240105.csv"), "Extra,TradeDate,Symbol\r\nx,01/05/2024,\"O'Neil, A\"\r\ny,01/05/2024,\r\n");
            var action = Action("Fi", input, processed, @"<DateKeyColumn value='TradeDate'/><PrependRowNumberColumn value='true'/>
  <PreLoadAction><ExecuteSQL value='CREATE TABLE IF NOT EXISTS [stg].[Fi] ([Row Number] INTEGER, TradeDate TEXT, Symbol TEXT)'/></PreLoadAction>
  <FieldTransformations><FieldTransformation FieldName='TradeDate' TransformType='DATE_FORMAT' TransformFrom='MM/dd/yyyy' TransformTo='yyyy-MM-dd'/></FieldTransformations>
  <IncludedInputColumns><IncludedColumn value='TradeDate'/><IncludedColumn value='Symbol'/></IncludedInputColumns>", TRADES_CSV);

            fixture.RunActions(action);

            // The statements file is UTF-16 big endian. In it the row number is unquoted, the
            // quote in O'Neil is doubled, an empty value becomes NULL, and the second row follows
            // on a continuation line.
            var statements = File.ReadAllText(Directory.GetFiles(processed, "*_delimited_*").Single(), Encoding.BigEndianUnicode);
            Assert.Equal("INSERT #NewData VALUES   ( 1,'2024-01-05','O''Neil, A' )\r\n                       , ( 2,'2024-01-05',NULL )\r\n", statements);
            Assert.Equal(new[] { "1|2024-01-05|O'Neil, A", "2|2024-01-05|NULL" }, fixture.Query("SELECT * FROM [stg].[Fi] ORDER BY 1"));
        }

        [Fact]
        public void BulkFileLeavesOutIgnoredColumns()
        {
            string input = fixture.NewFolder("in"), processed = fixture.NewFolder("processed");
            // The file has no TradeDate column; the loader fills it from the file's date,
            // 2024-01-06.
            File.WriteAllText(Path.Combine(input, "trades_20240106.csv"), "Id,Comment,Symbol\r\n1,skip,A\r\n2,,\r\n");
            var action = Action("Fb", input, processed, @"<DateKeyColumn value='TradeDate'/><UseSqlBulkLoad value='true'/>
  <PreLoadAction><ExecuteSQL value='CREATE TABLE IF NOT EXISTS [stg].[Fb] (Symbol TEXT, Id INTEGER, TradeDate TEXT)'/></PreLoadAction>
  <IgnoredInputColumns><IgnoredColumn value='Comment'/></IgnoredInputColumns>", TRADES_CSV);

            fixture.RunActions(action);

            // The bulk file keeps the file's Id|Symbol order without Comment and leaves an empty
            // value empty. The table, whose columns are in another order, gets Symbol by name and
            // NULL for the empty value.
            Assert.Equal("1|A\r\n2|\r\n", File.ReadAllText(Directory.GetFiles(processed, "*_delimited_*").Single(), Encoding.BigEndianUnicode));
            Assert.Equal(new[] { "A|1|2024-01-06", "NULL|2|2024-01-06" }, fixture.Query("SELECT * FROM [stg].[Fb] ORDER BY Id"));
        }

        [Fact]
        public void RowDelimiterOtherThanNewLineNeedsBulkLoad()
        {
            string input = fixture.NewFolder("in");
            File.WriteAllText(Path.Combine(input, "prices.txt"), "A|1\n");
            // '&#10;' decodes to a lone line feed. The loader does not accept that as the required
            // new line when UseSqlBulkLoad is off, so the run fails before loading.
            var action = Action("Fr", input, fixture.NewFolder("processed"), "",
                                "<CsvFile value='false'/><HasHeaderRow value='false'/><FileNameTemplate value='prices.txt'/><RowDelimiters value='&#10;'/>");

            var e = Assert.Throws<ApplicationException>(() => fixture.RunActions(action));
            Assert.Equal("Error processing Fr tabte. Row delimiter must be a new line when bulk load is not used.", e.Message);
        }
    }
}
