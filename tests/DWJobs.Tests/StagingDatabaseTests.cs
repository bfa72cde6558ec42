/*
 * Calls StagingDatabase and DatabaseHelper directly against the local server, plus one job run of
 * the built loader. ExecuteStoredProcedure with false runs plain SQL such as CREATE TABLE. The
 * tests cover file loads that replace a date's rows and then run post-load SQL with placeholders
 * filled, next-date logic, result files, and server errors surfacing as SqlException.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Net;
using System.Net.Sockets;
using DWJobs.Common;
using DWJobs.DataSourceLoader;
using Xunit;

namespace DWJobs.Tests
{
    [Collection("Loader")]
    public class StagingDatabaseTests
    {
        private readonly Fixture fixture;

        public StagingDatabaseTests(Fixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void UpdateStatisticsJobLogsTheServerMessageAndFailsWithoutServer()
        {
            // With null table actions only the job name matters. The run logs the message it gets
            // back and exits with 0.
            var run = fixture.RunProgram(null, null, "DEFAULT", "UpdateStatisticsInStagingDB");
            Assert.Equal(0, run.ExitCode);
            Assert.Contains("Statistics updated in", run.Log);

            // Binding port 0 and stopping at once yields a port with nothing listening. The second
            // run then cannot connect, exits with 255 and logs a SqlException.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int closedPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var failed = fixture.RunProgram(null, closedPort, "DEFAULT", "UpdateStatisticsInStagingDB");
            Assert.Equal(255, failed.ExitCode);
            Assert.Contains("SqlException", failed.Log);
        }

        [Fact]
        public void ProcessFileLoadsBulkFileAndInsertStatementsReplacingTheDate()
        {
            var db = fixture.Staging();
            db.ExecuteStoredProcedure(fixture.ConnectionString(), "CREATE TABLE [stg].[Sdb] (D TEXT, Name TEXT, Qty INTEGER)", false, null);
            var file = Path.Combine(fixture.NewFolder("bulk"), "f.txt");
            File.WriteAllText(file, "x;9\n");
            // A bulk file with ';' between fields and '\n' between rows, loaded as 2024-01-01 into
            // D. The file's columns are listed with '|'.
            db.ProcessFile(file, null, "Name|Qty", ";", "\n", new DateTime(2024, 1, 1), "D", "stg", "Sdb", false, true, null, "EFF_DATE", null);
            File.WriteAllText(file, "a;1\nb;\n");
            // Loading the same date again replaces x;9 with rows a and b, and the empty Qty
            // becomes NULL.
            db.ProcessFile(file, null, "Name|Qty", ";", "\n", new DateTime(2024, 1, 1), "D", "stg", "Sdb", false, true, null, "EFF_DATE", null);
            // The statements come as text instead of a file and are split into two batches at GO.
            // After loading, the post SQL runs with EFF_DATE replaced by 2024-01-02, so c's 3 and
            // e's 5 become 30 and 50, and NULL stays NULL.
            db.ProcessFile(null, "INSERT #NewData VALUES   ( 'c','3' )\r\n                       , ( 'd',NULL )\r\nGO\r\nINSERT #NewData VALUES   ( 'e','5' )\r\n", "Name|Qty", ",", "\r\n",
                           new DateTime(2024, 1, 2), "D", "stg", "Sdb", false, false, "UPDATE [stg].[Sdb] SET Qty = Qty * 10 WHERE D = 'EFF_DATE'", "EFF_DATE", null);
            File.WriteAllText(file, "\n\n");
            // A file of blank lines with no date loads no rows and removes none. Its post SQL
            // still runs and upper-cases the 2024-01-01 names to A and B.
            db.ProcessFile(file, null, "Name|Qty", ";", "\n", null, "D", "stg", "Sdb", false, true, "UPDATE [stg].[Sdb] SET Name = upper(Name) WHERE D = '2024-01-01'", "EFF_DATE", null);

            Assert.Equal(new[] { "2024-01-01|A|1", "2024-01-01|B|NULL", "2024-01-02|c|30", "2024-01-02|d|NULL", "2024-01-02|e|50" },
                         fixture.Query("SELECT D, Name, Qty FROM [stg].[Sdb] ORDER BY D, Name"));
        }

        [Fact]
        public void NextDateToLoadPostLoadProcessingAndTruncate()
        {
            var db = fixture.Staging();
            db.ExecuteStoredProcedure(fixture.ConnectionString(), "CREATE TABLE [stg].[Snd] (D TEXT)", false, null);
            DateTime? next;
            db.GetNextDateToLoad("D", "stg", "Snd", out next);
            // An empty table gives 1900-01-01.
            Assert.Equal(new DateTime(1900, 1, 1), next);

            // Inserts 2024-02-01 and 2024-02-03, so the next date is one day after the latest:
            // 2024-02-04.
            db.DoPostLoadProcessing(new DateTime(2024, 2, 1), new DateTime(2024, 2, 3), "INSERT INTO [stg].[Snd] VALUES ('FIRST_EFF_DATE'), ('LAST_EFF_DATE')", "FIRST_EFF_DATE", "LAST_EFF_DATE", null);
            db.GetNextDateToLoad("D", "stg", "Snd", out next);
            Assert.Equal(new DateTime(2024, 2, 4), next);

            db.TruncateTable("stg", "Snd");
            Assert.Empty(fixture.Query("SELECT * FROM [stg].[Snd]"));
        }

        [Fact]
        public void SaveResultWritesCsvAndDelimitedFilesAndDatabaseHelperDumpsList()
        {
            var source = fixture.ConnectionString("Source");
            fixture.Query("CREATE TABLE [src].[Sv] (Id INTEGER, Name TEXT, Price REAL); INSERT INTO [src].[Sv] VALUES (1, 'a,b', 1.5), (2, NULL, 2)", "Source");
            var folder = fixture.NewFolder("save");
            var db = fixture.Staging();

            // Both calls read the same two rows. The CSV file has a header, quotes 'a,b' and
            // leaves NULL empty. The delimited file has no header or quoting and ends every row,
            // including the last, with the row delimiter.
            db.ExecuteStoredProcedureSaveResultToCsv(Path.Combine(folder, "r.csv"), source, "SELECT * FROM [src].[Sv] ORDER BY Id", false, null);
            db.ExecuteStoredProcedureSaveResultToDelimitedFile(Path.Combine(folder, "r.txt"), source, "SELECT * FROM [src].[Sv] ORDER BY Id", false, null, "|", "\n");

            Assert.Equal(new[] { "Id,Name,Price", "1,\"a,b\",1.5", "2,,2" }, File.ReadAllLines(Path.Combine(folder, "r.csv")));
            Assert.Equal("1|a,b|1.5\n2||2\n", File.ReadAllText(Path.Combine(folder, "r.txt")));
            // DumpSelectResultToList returns the same lines as the CSV file.
            Assert.Equal(new[] { "Id,Name,Price", "1,\"a,b\",1.5", "2,,2" }, DatabaseHelper.DumpSelectResultToList("SELECT * FROM [src].[Sv] ORDER BY Id", source));
        }

        [Fact]
        public void FailingStatementAndUnknownProcedureSurfaceAsSqlException()
        {
            var db = fixture.Staging();
            // The engine's error text is passed through inside the SqlException.
            var failed = Assert.Throws<SqlException>(() => db.ExecuteStoredProcedure(fixture.ConnectionString(), "SELECT * FROM [stg].[NoSuchTable]", false, null));
            Assert.Contains("no such table", failed.Message);

            // An unknown procedure gives error number 2812 and the message below.
            var missing = Assert.Throws<SqlException>(() => db.ExecuteStoredProcedure(fixture.ConnectionString(), "[src].[NoSuchProc]", true, new List<ProcParameter>()));
            Assert.Equal(2812, missing.Number);
            Assert.Equal("Could not find stored procedure '[src].[NoSuchProc]'.", missing.Message);
        }
    }
}
