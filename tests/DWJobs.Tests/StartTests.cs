/*
 * Tests for the loader that run the program end to end, check how AppConfiguration.SetOverrides
 * reads command-line values, and check how TableActionsParser reads XML table-action definitions.
 * All tests share a Fixture that runs the program and makes scratch folders. SetOverrides changes
 * static configuration, so the override test puts the default values back in a finally block. The
 * parser tests write an XML fragment to a file through the Parse helper and then inspect the
 * TableLoadAction objects that come back.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using DWJobs.Common.AppEnvironment;
using DWJobs.DataSourceLoader;
using Xunit;

namespace DWJobs.Tests
{
    /// <summary>
    /// xUnit runs tests in the same named collection one after another, which matters because
    /// SetOverrides changes static AppConfiguration state that other tests read.
    /// </summary>
    [Collection("Loader")]
    public class StartTests
    {
        private readonly Fixture fixture;

        public StartTests(Fixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void ProgramLogsToPerRunFileAndEndsWithErrorWithoutTableActionDefinitions()
        {
            // Runs the program with both arguments null, so it has no table action definitions to
            // load.
            var run = fixture.RunProgram(null, null);

            // The run is expected to fail with exit code 255 and to mention inputConfigFile in its
            // console output.
            Assert.Equal(255, run.ExitCode);
            Assert.Contains("inputConfigFile", run.Output);
            // The log name is environment, job, any text, the upper-cased user name, then 8 digits
            // and 6 digits, so with user "ab" a name like
            // DEFAULT_LoadSourceData_x_AB_12345678_123456_etl_log.txt matches.
            Assert.Contains(run.LogFiles, f => Regex.IsMatch(f, "^DEFAULT_LoadSourceData_.*" + Environment.UserName.ToUpper() + "_[0-9]{8}_[0-9]{6}_etl_log.txt$"));
            Assert.Contains("Could not find file", run.Log);
        }

        [Fact]
        public void SetOverridesReadsEnvironmentJobAndSettings()
        {
            try
            {
                // The first two values are positional, environment then job, and the rest are
                // key=value settings; "01/31/2024" can only parse month first, and "01/05/2024" is
                // expected to give the fifth of January, so dates are read month first.
                AppConfiguration.SetOverrides(new[] { "DEFAULT", "UpdateStatisticsInStagingDB", "mailToList=ops@example.test", "nonInitialFullLoad=Y", "startDateToLoad=01/31/2024", "dimStartDateToLoad=01/05/2024" });

                Assert.Equal("DEFAULT", AppConfiguration.Environment);
                Assert.Equal(AppConfiguration.JobType.UpdateStatisticsInStagingDB, AppConfiguration.Job);
                Assert.Equal("ops@example.test", AppConfiguration.MailToList);
                Assert.True(AppConfiguration.IsNonInitialFullLoad);
                Assert.Equal(new DateTime(2024, 1, 31), AppConfiguration.StartDateToLoad);
                Assert.Equal(new DateTime(2024, 1, 5), AppConfiguration.DIMStartDateToLoad);
                // A start date that was never supplied stays null.
                Assert.Null(AppConfiguration.SSASStartDateToLoad);
                Assert.Contains("DEFAULT_UpdateStatisticsInStagingDB_", AppConfiguration.LogFileName);
            }
            finally
            {
                // Resets the shared static configuration so that later tests see the DEFAULT
                // environment and LoadSourceData job.
                AppConfiguration.SetOverrides(new[] { "DEFAULT", "LoadSourceData", "mailToList=", "nonInitialFullLoad=N" });
            }
        }

        [Fact]
        public void SetOverridesRefusesUnsupportedKey()
        {
            // Any key outside the supported set raises ApplicationException, and the message names
            // the offending key.
            var e = Assert.Throws<ApplicationException>(() => AppConfiguration.SetOverrides(new[] { "DEFAULT", "LoadSourceData", "colour=blue" }));
            Assert.Equal("Unsupported command line attribute - colour", e.Message);
        }

        /// <summary>
        /// Wraps the given TableAction elements in the root and TableActions elements before
        /// writing them to a file, so each test supplies only the actions themselves.
        /// </summary>
        private TableLoadAction[] Parse(string tableActions)
        {
            var path = Path.Combine(fixture.NewFolder("xml"), "TableActionDefinitions.xml");
            File.WriteAllText(path, "<TableActionDefinitions><TableActions>" + tableActions + "</TableActions></TableActionDefinitions>");
            // ToArray forces the whole result to be read now, so tests can index the actions.
            return TableActionsParser.LoadConfigurationDocument(path).ToArray();
        }

        [Fact]
        public void ParserLeavesOutInactiveActionsAndDefaultsFileSources()
        {
            var actions = Parse(@"
<TableAction><Active value='false'/><SchemaName value='stg'/><TableName value='Off'/>
  <DataSource><SqlDataSource/></DataSource></TableAction>
<TableAction><Active value='true'/><SchemaName value='stg'/><TableName value='Csv'/>
  <DataSource><FileDataSource><CsvFile value='true'/><FileNameTemplate value='a.csv'/><InputFolderPath value='in'/><HasHeaderRow value='true'/></FileDataSource></DataSource></TableAction>
<TableAction><Active value='true'/><SchemaName value='stg'/><TableName value='Delimited'/>
  <DataSource><FileDataSource><CsvFile value='false'/><FileNameTemplate value='a.txt'/><InputFolderPath value='in'/><HasHeaderRow value='true'/>
    <FieldDelimiters value=';'/><HeaderLinesToSkip value='2'/></FileDataSource></DataSource></TableAction>");

            // The action with Active set to false is left out, and the remaining actions keep
            // their document order.
            Assert.Equal(new[] { "Csv", "Delimited" }, actions.Select(a => a.TableName));
            var csv = actions[0];
            Assert.Equal(TableLoadAction.LoaderDataSourceType.FileDataSource, csv.DataSourceType);
            // For a CSV source the expected defaults are one header line to skip, a "|" field
            // delimiter, CRLF rows, every load flag false, zero parallel processes, null
            // transformations and an empty pre-load action.
            Assert.Equal(1, csv.HeaderLinesToSkip);
            Assert.Equal("|", csv.FieldDelimiters);
            Assert.Equal("\r\n", csv.RowDelimiters);
            Assert.False(csv.TruncateExisting || csv.ReplaceExisting || csv.UseSqlBulkLoad || csv.UseDirectSql);
            Assert.Equal(0, csv.NumberOfParallelProcesses);
            Assert.Null(csv.FieldTransformations);
            Assert.Empty(csv.PreLoadAction);
            // With CsvFile set to false, explicit FieldDelimiters and HeaderLinesToSkip values
            // replace those defaults.
            Assert.Equal(2, actions[1].HeaderLinesToSkip);
            Assert.Equal(";", actions[1].FieldDelimiters);
        }

        [Fact]
        public void ParserReadsSqlAndSourceLoaderSources()
        {
            var actions = Parse(@"
<TableAction><Active value='true'/><SchemaName value='stg'/><TableName value='Sql'/>
  <ReplaceExisting value='false'/><TruncateExisting value='true'/>
  <FieldTransformations><FieldTransformation FieldName='D' TransformType='DATE_FORMAT' TransformFrom='MM/dd/yyyy' TransformTo='yyyy-MM-dd'/></FieldTransformations>
  <DataSource><SqlDataSource><ConnectionString value='Data Source=x'/><Sql value='[src].[P]'/><IsStoredProcedure value='true'/>
    <ProcParameters><ProcParameter Name='@D' Type='DATE' Value='2024-01-31'/><ProcParameter Name='@N' Type='INT' Value='NULL'/></ProcParameters>
  </SqlDataSource></DataSource></TableAction>
<TableAction><Active value='true'/><SchemaName value='stg'/><TableName value='Task'/><TruncateExisting value='true'/>
  <StartDate value='-2'/><EndDate value='20240131'/><DataSource><SourceLoaderDataSource/></DataSource></TableAction>");

            var sql = actions[0];
            Assert.Equal(TableLoadAction.LoaderDataSourceType.SqlDataSource, sql.DataSourceType);
            Assert.False(sql.ReplaceExisting);
            Assert.True(sql.TruncateExisting);
            Assert.Equal("Data Source=x", sql.ConnectionString);
            Assert.True(sql.IsStoredProcedure);
            // Procedure parameters are kept as name, type and value strings in document order, and
            // the literal NULL is kept as text.
            Assert.Equal(new[] { "@D DATE 2024-01-31", "@N INT NULL" }, sql.ProcedureParameters.Select(p => p.ParamName + " " + p.ParamType + " " + p.ParamValue));
            Assert.Equal("D DATE_FORMAT MM/dd/yyyy yyyy-MM-dd", string.Join(" ", sql.FieldTransformations.Select(t => t.FieldName + " " + t.TransformType + " " + t.TransformFrom + " " + t.TransformTo)));
            var task = actions[1];
            Assert.Equal(TableLoadAction.LoaderDataSourceType.SourceLoaderDataSource, task.DataSourceType);
            Assert.True(task.TruncateExisting);
            // StartDate and EndDate stay as raw strings, so the relative "-2" is not turned into a
            // date at parse time.
            Assert.Equal("-2", task.StartDate);
            Assert.Equal("20240131", task.EndDate);
        }
    }
}
