/*
 * Shares one local TdsServer per test collection. xUnit builds a single Fixture for every class
 * marked [Collection("Loader")], and the assembly attribute turns off parallel runs, so these
 * tests run one at a time against the same server, databases and scratch folder. Tests call
 * NewFolder for isolated folders, Query to set up and read tables, RunActions to parse and run
 * table actions in this process, and RunProgram to run the built loader as a separate process.
 * Dispose stops the server and deletes the scratch folder.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using DWJobs.Common.AppEnvironment;
using DWJobs.DataSourceLoader;
using StagingServer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DWJobs.Tests
{
    [CollectionDefinition("Loader")]
    public class LoaderCollection : ICollectionFixture<Fixture> { }

    /// <summary>The SQL Server stand-in on a free port, a scratch folder, and the loader run as the program runs it.</summary>
    public sealed class Fixture : IDisposable
    {
        /// <summary>
        /// A new GUID per fixture keeps runs apart in the shared temp folder. Everything a test
        /// writes, including the server's data, lives below this folder.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "dwjobs-tests-" + Guid.NewGuid().ToString("N"));
        public readonly TdsServer Server;

        public Fixture()
        {
            Server = new TdsServer(Path.Combine(Folder, "data"));
            // Port 0 lets the system pick a free port. Every connection string reads the chosen
            // port back through Server.Port.
            Server.Start(0);
        }

        public string ConnectionString(string database = "Staging")
        {
            return string.Format("Data Source=127.0.0.1,{0};Initial Catalog={1};User ID=etl;Password=etl", Server.Port, database);
        }

        public StagingDatabase Staging()
        {
            return new StagingDatabase(ConnectionString(), "System.Data.SqlClient", AppConfiguration.Log, "N");
        }

        public string NewFolder(string name)
        {
            // Eight hex digits of a new GUID make each call a new folder. Tests can ask for 'in'
            // or 'processed' again without seeing another test's files.
            var path = Path.Combine(Folder, name + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>Rows of a query, each as its values joined with '|'.</summary>
        public List<string> Query(string sql, string database = "Staging")
        {
            // Runs any SQL, not just queries; a statement without a result set returns an empty
            // list. NULL becomes the text NULL, and other values use the invariant culture, so
            // 10.5 prints with a dot.
            var rows = new List<string>();
            using (var connection = new SqlConnection(ConnectionString(database)))
            using (var command = new SqlCommand(sql, connection))
            {
                connection.Open();
                using (var reader = command.ExecuteReader())
                    while (reader.Read())
                        rows.Add(string.Join("|", Enumerable.Range(0, reader.FieldCount).Select(i => reader.IsDBNull(i) ? "NULL" : Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture))));
            }
            return rows;
        }

        /// <summary>Parses the table actions and processes each, as Program does.</summary>
        public bool[] RunActions(string tableActions)
        {
            var path = Path.Combine(NewFolder("xml"), "TableActionDefinitions.xml");
            File.WriteAllText(path, "<TableActionDefinitions><TableActions>" + tableActions + "</TableActions></TableActionDefinitions>");
            // Each action gets its own StagingDatabase and is processed in file order. ToArray
            // runs them at once, so an exception from any action reaches the test and stops the
            // rest.
            return TableActionsParser.LoadConfigurationDocument(path).Select(a => FeedProcessorFactory.Create(a, Staging()).Process()).ToArray();
        }

        /// <summary>Starts DWJobs.DataSourceLoader from a copy of its build whose settings point at the stand-in (or port).</summary>
        public ProgramRun RunProgram(string tableActions, int? port, params string[] args)
        {
            var root = AppContext.BaseDirectory;
            // Walks up from the test binaries to the folder holding DWJobs.sln. The trailing '/'
            // is trimmed first because GetDirectoryName of a path ending in a separator returns
            // the same folder.
            while (!File.Exists(Path.Combine(root, "DWJobs.sln")))
                root = Path.GetDirectoryName(root.TrimEnd('/'));
            // The build configuration is the folder name above the framework folder:
            // .../bin/Debug/net10.0/ gives Debug. The loader is then taken from the same
            // configuration as the tests.
            var configuration = Path.GetFileName(Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd('/')));
            var bin = Path.Combine(root, "DWJobs.DataSourceLoader", "bin", configuration, "net10.0");
            var dir = NewFolder("run");
            // Log files from earlier runs in the build folder are not copied, so the logs read
            // back below belong only to this run.
            foreach (var file in Directory.GetFiles(bin, "*", SearchOption.AllDirectories).Where(f => !f.Contains("/logs/")))
            {
                var target = Path.Combine(dir, Path.GetRelativePath(bin, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            var xml = Path.Combine(dir, "TableActionDefinitions.xml");
            // With null table actions this file is not written, and any copy that came from the
            // build is used.
            if (tableActions != null)
                File.WriteAllText(xml, "<TableActionDefinitions><TableActions>" + tableActions + "</TableActions></TableActionDefinitions>");
            var configFile = Path.Combine(dir, "DWJobs.DataSourceLoader.dll.config");
            var config = Regex.Replace(File.ReadAllText(configFile), "inputConfigFile=\"[^\"]*\"", "inputConfigFile=\"" + xml + "\"");
            // Every Data Source in the config is redirected. The three-second connect timeout
            // keeps a run against a closed port short.
            config = Regex.Replace(config, "Data Source=[^;]*;", string.Format("Data Source=127.0.0.1,{0};Connect Timeout=3;", port ?? Server.Port));
            File.WriteAllText(configFile, config);

            var start = new ProcessStartInfo("dotnet") { WorkingDirectory = dir, RedirectStandardOutput = true, RedirectStandardError = true };
            start.ArgumentList.Add(Path.Combine(dir, "DWJobs.DataSourceLoader.dll"));
            foreach (var a in args)
                start.ArgumentList.Add(a);
            using (var process = Process.Start(start))
            {
                // Standard error is drained asynchronously while standard output is read, so
                // neither pipe can fill up and block the child. Output holds stdout followed by
                // stderr.
                var error = process.StandardError.ReadToEndAsync();
                var output = process.StandardOutput.ReadToEnd() + error.Result;
                process.WaitForExit();
                // Read after exit. The run must have created a logs folder, or GetFiles throws.
                var logs = Directory.GetFiles(Path.Combine(dir, "logs"));
                return new ProgramRun
                {
                    ExitCode = process.ExitCode,
                    Output = output,
                    LogFiles = logs.Select(Path.GetFileName).ToList(),
                    Log = string.Join("\n", logs.Select(File.ReadAllText))
                };
            }
        }

        public void Dispose()
        {
            Server.Dispose();
            // Only IOException is swallowed, so a folder still held open is left behind instead of
            // failing the run.
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }

    public class ProgramRun
    {
        public int ExitCode;
        public string Output;
        public string Log;
        public List<string> LogFiles;
    }
}
