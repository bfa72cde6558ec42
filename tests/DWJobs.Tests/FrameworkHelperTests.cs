/*
 * Checks the report-file helpers with TMPDIR pointed at an empty folder, which on Unix is what
 * Path.GetTempPath returns. TMPDIR is restored afterwards because the environment is shared by the
 * whole process.
 */
using System;
using System.IO;
using System.Linq;
using DWJobs.Common;
using DWJobs.Common.AppEnvironment;
using Xunit;

namespace DWJobs.Tests
{
    [Collection("Loader")]
    public class FrameworkHelperTests
    {
        private readonly Fixture fixture;

        public FrameworkHelperTests(Fixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void ReportResultFilesLeaveNoTempFilesAndOnlyTheyAreDeleted()
        {
            string results = fixture.NewFolder("results"), temp = fixture.NewFolder("tmp");
            var tmpDir = Environment.GetEnvironmentVariable("TMPDIR");
            Environment.SetEnvironmentVariable("TMPDIR", temp);
            try
            {
                File.WriteAllText(Path.Combine(results, "report.xlsx"), "");
                var saved = FileHelper.SaveReportResult(new[] { "row" }, results, "share:");
                // The saved name keeps the given prefix and ends with ' as of ' plus date, time
                // and a lower-case suffix before .txt. Nothing is left in the temp folder.
                Assert.Matches("^share:.* as of [0-9]{8}_[0-9]{6}_[a-z0-9]+\\.txt$", saved);
                Assert.StartsWith(temp, FileHelper.GetFilePathForTimestampFile(null, "p", "txt"));
                Assert.Empty(Directory.GetFiles(temp));

                // Deletes the .txt just saved but keeps report.xlsx.
                FileHelper.DeleteOldResultFiles(results, AppConfiguration.Log);
                Assert.Equal(new[] { "report.xlsx" }, Directory.GetFiles(results).Select(Path.GetFileName));
            }
            finally
            {
                Environment.SetEnvironmentVariable("TMPDIR", tmpDir);
            }
        }
    }
}
