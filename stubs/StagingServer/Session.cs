// Stand-in for SQL Server (see README): the database of one client connection - a folder with one SQLite
// file per schema, attached under the schema's name - running SQL as SQLite reads it, procedures kept
// with CREATE PROCEDURE, and the staging database's own procedures that the loader calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace StagingServer
{
    public sealed class Session : IDisposable
    {
        private static readonly Regex CREATE_PROCEDURE = new Regex(@"^\s*CREATE\s+PROC(?:EDURE)?\s+(?<name>.+?)\s+AS\s+(?<body>.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex CREATE_IN_SCHEMA = new Regex(@"\bCREATE\s+(?:UNIQUE\s+)?(?:TABLE|VIEW|INDEX|TRIGGER)\s+(?:IF\s+NOT\s+EXISTS\s+)?(?:\[(?<s>[^\]]+)\]|""(?<s>[^""]+)""|(?<s>\w+))\s*\.", RegexOptions.IgnoreCase);
        private static readonly Regex TRUNCATE = new Regex(@"\bTRUNCATE\s+TABLE\s+", RegexOptions.IgnoreCase);
        private static readonly Regex GO = new Regex(@"^\s*GO\s*$", RegexOptions.IgnoreCase | RegexOptions.Multiline);
        private static readonly Regex INSERT_NEW_DATA = new Regex(@"^\s*INSERT\s+(?:INTO\s+)?#NewData\s+", RegexOptions.IgnoreCase);

        private readonly string folder;
        private readonly SqliteConnection db;
        private readonly List<string> messages = new List<string>();

        public Session(string folder)
        {
            this.folder = folder;
            Directory.CreateDirectory(folder);
            db = new SqliteConnection("Data Source=:memory:;Default Timeout=120");
            db.Open();
        }

        /// <summary>Rows changed by the last statement.</summary>
        public long Changes { get; private set; }

        /// <summary>INFO messages of the last request.</summary>
        public List<string> TakeMessages()
        {
            var taken = new List<string>(messages);
            messages.Clear();
            return taken;
        }

        /// <summary>Runs SQL text with its parameters bound by name.</summary>
        public List<ResultSet> Execute(string sql, List<RpcParameter> parameters)
        {
            var results = new List<ResultSet>();
            var procedure = CREATE_PROCEDURE.Match(sql);
            if (procedure.Success)
            {
                // CREATE PROCEDURE only saves the body text to a file in the database folder,
                // without checking it; SQL Server parses and validates a procedure when it is
                // created.
                File.WriteAllText(ProcedureFile(procedure.Groups["name"].Value), procedure.Groups["body"].Value);
                Changes = 0;
                return results;
            }
            // TRUNCATE TABLE becomes DELETE FROM, and the whole text then runs as SQLite SQL, so
            // T-SQL syntax that SQLite lacks fails here although SQL Server would accept it.
            sql = TRUNCATE.Replace(sql, "DELETE FROM ");
            AttachSchemas(CREATE_IN_SCHEMA.Matches(sql).Select(m => m.Groups["s"].Value));
            using (var command = db.CreateCommand())
            {
                command.CommandText = sql;
                foreach (var p in parameters)
                    if (p.Name.StartsWith("@"))
                        command.Parameters.AddWithValue(p.Name, p.Value ?? DBNull.Value);
                using (var reader = command.ExecuteReader())
                {
                    do
                    {
                        if (reader.FieldCount == 0)
                            continue;
                        var result = new ResultSet();
                        for (int i = 0; i < reader.FieldCount; i++)
                            result.Columns.Add(reader.GetName(i));
                        while (reader.Read())
                        {
                            var row = new object[reader.FieldCount];
                            for (int i = 0; i < row.Length; i++)
                            {
                                var value = reader.GetValue(i);
                                // Binary values come back as hexadecimal strings, whereas SQL
                                // Server would return them as varbinary bytes.
                                row[i] = value is DBNull ? null : value is byte[] ? Convert.ToHexString((byte[])value) : value;
                            }
                            result.Rows.Add(row);
                        }
                        results.Add(result);
                    } while (reader.NextResult());
                    // SQLite reports one count of changed rows for the whole text, so Changes sums
                    // all statements rather than giving a count for each statement as SQL Server
                    // does.
                    Changes = Math.Max(0, reader.RecordsAffected);
                }
            }
            return results;
        }

        /// <summary>Runs a procedure; output parameters are set in outputs by name.</summary>
        public List<ResultSet> Call(string name, List<RpcParameter> parameters, Dictionary<string, object> outputs)
        {
            var args = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in parameters)
                args[p.Name] = p.Value;
            switch (Normalize(name))
            {
                case "sp_executesql":
                    // The second argument, the parameter declarations, is skipped and never
                    // checked; SQL Server parses it and converts each value to its declared type.
                    return Execute((string)parameters[0].Value, parameters.Skip(2).ToList());
                case "gen.load data source":
                    LoadDataSource(args);
                    break;
                case "gen.do post data source load processing":
                    var sql = Substitute(Text(args, "@PostLoadProcessingSQL"), Text(args, "@FirstEffectiveDatePlaceHolderString"), Text(args, "@FirstEffectiveDateProcessed"));
                    if (sql != null)
                        Execute(Substitute(sql, Text(args, "@LastEffectiveDatePlaceHolderString"), Text(args, "@LastEffectiveDateProcessed")), new List<RpcParameter>());
                    break;
                case "gen.get next date to load data source":
                    AttachSchemas(new string[0]);
                    var last = Scalar(string.Format("SELECT MAX([{0}]) FROM [{1}].[{2}]", Text(args, "@EffectiveDateColumnName"), Text(args, "@DestTableSchema"), Text(args, "@DestTableName")));
                    outputs["@NextEffectiveDate"] = last == null ? new DateTime(1900, 1, 1) : DateTime.Parse(Convert.ToString(last, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture).Date.AddDays(1);
                    break;
                case "stg.update statistics in staging db":
                    AttachSchemas(new string[0]);
                    var schemas = Schemas().Where(s => s != "main" && s != "temp").ToList();
                    foreach (var schema in schemas)
                        Run("ANALYZE [" + schema + "]");
                    messages.Add(string.Format("Statistics updated in {0} schema(s): {1}", schemas.Count, string.Join(", ", schemas)));
                    break;
                default:
                    var file = ProcedureFile(name);
                    if (!File.Exists(file))
                        throw new TdsError(2812, string.Format("Could not find stored procedure '{0}'.", name));
                    // A saved procedure runs its body as a plain batch with the call's parameters
                    // bound by name, so declared parameters, defaults and output parameters do not
                    // work as they would in SQL Server.
                    return Execute(File.ReadAllText(file), parameters);
            }
            Changes = 0;
            return new List<ResultSet>();
        }

        /// <summary>[gen].[Load Data Source]: a bulk file or INSERT #NewData statements into the destination table.</summary>
        private void LoadDataSource(Dictionary<string, object> args)
        {
            string schema = Text(args, "@DestTableSchema"), table = Text(args, "@DestTableName");
            var target = string.Format("[{0}].[{1}]", schema, table);
            var effectiveDate = Text(args, "@EffectiveDate");
            var effectiveDateColumn = Text(args, "@EffectiveDateColumnName");
            var fieldTerminator = Text(args, "@DataFileFieldTerminator") ?? ",";
            var list = Text(args, "@DataFileColumnList");
            var columns = list == null ? null : list.Split(new[] { "|", fieldTerminator }, StringSplitOptions.RemoveEmptyEntries).Select(c => c.Trim().Trim('[', ']')).ToList();

            AttachSchemas(new string[0]);
            Run("DROP TABLE IF EXISTS temp.NewData");
            Run("BEGIN");
            try
            {
                if (Text(args, "@IsTruncateDestTable") == "1")
                    Run("DELETE FROM " + target);
                else if (effectiveDateColumn != null && effectiveDate != null)
                    Run("DELETE FROM " + target + " WHERE [" + effectiveDateColumn + "] = $p", effectiveDate);

                if (Text(args, "@IsUseBulkInsert") == "1")
                    LoadFile(Text(args, "@DataFilePath"), Text(args, "@DataFileRowTerminator") ?? "\r\n", fieldTerminator, columns == null ? 1 : columns.Count);
                else
                {
                    var batches = GO.Split(Text(args, "@InsertStatements") ?? "").Where(b => b.Trim().Length > 0).ToList();
                    if (batches.Count == 0)
                        Run("CREATE TEMP TABLE NewData (column1)");
                    for (int i = 0; i < batches.Count; i++)
                        Run((i == 0 ? "CREATE TEMP TABLE NewData AS " : "INSERT INTO temp.NewData ") + INSERT_NEW_DATA.Replace(batches[i], ""));
                }

                var selected = Enumerable.Range(1, Columns("temp", "NewData").Count).Select(i => "column" + i).ToList();
                if (columns == null)
                    columns = Columns(schema, table).Take(selected.Count).ToList();
                if (effectiveDateColumn != null && effectiveDate != null && !columns.Contains(effectiveDateColumn, StringComparer.OrdinalIgnoreCase))
                {
                    columns.Add(effectiveDateColumn);
                    selected.Add("$p");
                }
                var rows = Run(string.Format("INSERT INTO {0} ({1}) SELECT {2} FROM temp.NewData", target, string.Join(", ", columns.Select(c => "[" + c + "]")), string.Join(", ", selected)), effectiveDate);
                Run("COMMIT");
                messages.Add(string.Format("{0} rows loaded into {1}", rows, target));
            }
            catch
            {
                Run("ROLLBACK");
                throw;
            }
            var postSql = Substitute(Text(args, "@PostEffDateLoadProcessingSQL"), Text(args, "@EffectiveDatePlaceHolderString"), effectiveDate);
            if (postSql != null)
                Execute(postSql, new List<RpcParameter>());
        }

        /// <summary>Fills temp.NewData from a delimited file; its encoding by its byte-order mark, else UTF-8. A file without rows gets emptyFileColumns columns.</summary>
        private void LoadFile(string path, string rowTerminator, string fieldTerminator, int emptyFileColumns)
        {
            var rows = File.ReadAllText(path).Split(rowTerminator).Where(r => r.Length > 0).Select(r => r.Split(fieldTerminator)).ToList();
            int count = rows.Count == 0 ? emptyFileColumns : rows.Max(r => r.Length);
            var names = Enumerable.Range(1, count).Select(i => "column" + i).ToList();
            Run("CREATE TEMP TABLE NewData (" + string.Join(", ", names) + ")");
            using (var insert = db.CreateCommand())
            {
                insert.CommandText = "INSERT INTO temp.NewData VALUES (" + string.Join(", ", names.Select(n => "$" + n)) + ")";
                foreach (var row in rows)
                {
                    insert.Parameters.Clear();
                    for (int i = 0; i < count; i++)
                        insert.Parameters.AddWithValue("$" + names[i], i < row.Length && row[i].Length > 0 ? row[i] : (object)DBNull.Value);
                    insert.ExecuteNonQuery();
                }
            }
        }

        private static string Substitute(string sql, string placeholder, string date)
        {
            return sql == null || string.IsNullOrEmpty(placeholder) || date == null ? sql : sql.Replace(placeholder, date);
        }

        private static string Text(Dictionary<string, object> args, string name)
        {
            object value;
            return args.TryGetValue(name, out value) && value != null ? Convert.ToString(value, CultureInfo.InvariantCulture) : null;
        }

        private long Run(string sql, object p = null)
        {
            using (var command = db.CreateCommand())
            {
                command.CommandText = sql;
                if (sql.Contains("$p"))
                    command.Parameters.AddWithValue("$p", p ?? DBNull.Value);
                return command.ExecuteNonQuery();
            }
        }

        private object Scalar(string sql)
        {
            using (var command = db.CreateCommand())
            {
                command.CommandText = sql;
                var value = command.ExecuteScalar();
                return value is DBNull ? null : value;
            }
        }

        private List<string> Read(string sql, int column)
        {
            var values = new List<string>();
            using (var command = db.CreateCommand())
            {
                command.CommandText = sql;
                using (var reader = command.ExecuteReader())
                    while (reader.Read())
                        values.Add(reader.GetString(column));
            }
            return values;
        }

        private List<string> Schemas()
        {
            return Read("PRAGMA database_list", 1);
        }

        private List<string> Columns(string schema, string table)
        {
            return Read(string.Format("PRAGMA [{0}].table_info([{1}])", schema, table), 1);
        }

        /// <summary>Attaches the schema files of the database folder, and creates those of the schemas named.</summary>
        private void AttachSchemas(IEnumerable<string> created)
        {
            var attached = new HashSet<string>(Schemas(), StringComparer.OrdinalIgnoreCase);
            foreach (var schema in Directory.GetFiles(folder, "*.db").Select(Path.GetFileNameWithoutExtension).Concat(created).ToList())
                if (attached.Add(schema))
                    Run("ATTACH DATABASE $p AS [" + schema + "]", Path.Combine(folder, schema + ".db"));
        }

        private string ProcedureFile(string name)
        {
            return Path.Combine(folder, Normalize(name) + ".proc");
        }

        private static string Normalize(string name)
        {
            return name.Replace("[", "").Replace("]", "").Trim().ToLowerInvariant();
        }

        public void Dispose()
        {
            db.Dispose();
        }
    }
}
