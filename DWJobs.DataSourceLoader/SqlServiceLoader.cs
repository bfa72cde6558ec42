/*
 * Loads a staging table from the result of a configured SQL statement or stored procedure. Process
 * runs optional pre-load SQL, fills in the effective-date placeholder and optionally truncates the
 * target table. It then either runs the SQL directly or exports its result to a file in the drop
 * folder and loads that file, and finally runs optional post-load SQL. The per-date hook does
 * nothing and reports success.
 */
using System;
using System.IO;
using System.Diagnostics;
using DWJobs.Common;
using System.Linq;
using log4net;

namespace DWJobs.DataSourceLoader
{
    class SqlServiceLoader : ProcessFeed
    {
        /// <summary>
        /// When true, the effective-date placeholder gets the fixed 1900-01-01 value instead of the
        /// next date read from the staging table.
        /// </summary>
        private bool isNonInitialFullLoad;
        public SqlServiceLoader(TableLoadAction tableLoadAction, StagingDatabase db, bool isNonInitialFullLoad, ILog log):base(tableLoadAction,db, log)
        {
            this.isNonInitialFullLoad = isNonInitialFullLoad;
        }

        public override bool Process()
        {
            Log.InfoFormat("Executing sql: {0}", FeedTableLoadAction.Sql);
            DateTime startTime = DateTime.Now;

            // The pre-load statements are joined with spaces into one batch and run through the
            // same routine as post-load processing, with the first and last date placeholder names
            // passed through.
            if (FeedTableLoadAction.PreLoadAction.Count != 0)
                FeedStagingDB.DoPostLoadProcessing(null, null, string.Join(" ", FeedTableLoadAction.PreLoadAction.ToArray())
                                        , FIRST_EFFECTIVE_DATE_PLACEHOLDER_STRING, LAST_EFFECTIVE_DATE_PLACEHOLDER_STRING, PROCESSED_BY_DEFAULT);


            // A new GUID for each run keeps file names apart, for example Orders_sql_<guid>.txt in
            // the drop folder.
            var fileName = Path.Combine(FeedTableLoadAction.DropFolderPath, FeedTableLoadAction.TableName + "_sql_" + Guid.NewGuid().ToString() + ".txt");

            string sql = FeedTableLoadAction.Sql;
            // The date is looked up only when the SQL contains the placeholder wrapped in angle
            // brackets; otherwise the SQL runs unchanged.
            if (FeedTableLoadAction.Sql.Contains("<" +EFFECTIVE_DATE_PLACEHOLDER_STRING + ">"))
            {
                DateTime? dateEnd = null;
                if (isNonInitialFullLoad)
                    dateEnd = new DateTime(1900, 1, 1); // transactions begin after
                else
                    FeedStagingDB.GetNextDateToLoad(FeedTableLoadAction.DateKeyColumn, FeedTableLoadAction.SchemaName, FeedTableLoadAction.TableName, out dateEnd);
                
                // Every occurrence is replaced with year-month-day and 24-hour time, so the fixed
                // value becomes 1900-01-01 00:00:00.
                sql = sql.Replace("<" + EFFECTIVE_DATE_PLACEHOLDER_STRING + ">", dateEnd.Value.ToString("yyyy-MM-dd HH:mm:ss"));
            }
            // Truncation comes after the date lookup, so the next date is read from the table
            // before it is emptied.
            if (FeedTableLoadAction.TruncateExisting)
                FeedStagingDB.TruncateTable( FeedTableLoadAction.SchemaName, FeedTableLoadAction.TableName);

            Log.InfoFormat("Executing sql: {0}", sql);

            // The direct path runs the SQL against the action's own connection with no
            // intermediate file.
            if (FeedTableLoadAction.UseDirectSql)
                FeedStagingDB.ExecuteStoredProcedure(FeedTableLoadAction.ConnectionString, sql, FeedTableLoadAction.IsStoredProcedure, FeedTableLoadAction.ProcedureParameters);
            else
            {
                if (FeedTableLoadAction.UseSqlBulkLoad)
                {
                    Log.InfoFormat("Creating and loading delimited file");
                    FeedStagingDB.ExecuteStoredProcedureSaveResultToDelimitedFile(fileName, FeedTableLoadAction.ConnectionString, sql, FeedTableLoadAction.IsStoredProcedure, FeedTableLoadAction.ProcedureParameters, FeedTableLoadAction.FieldDelimiters, FeedTableLoadAction.RowDelimiters);
                    LoadDelimitedFile(null, fileName);
                }
                else
                {
                    Log.InfoFormat("Creating and loading csv file");
                    FeedStagingDB.ExecuteStoredProcedureSaveResultToCsv(fileName, FeedTableLoadAction.ConnectionString, sql, FeedTableLoadAction.IsStoredProcedure, FeedTableLoadAction.ProcedureParameters);
                    LoadCsvFile(null, fileName, ",", true);
                    // The CSV is moved to the processed folder only after LoadCsvFile returns, so
                    // an exception during the load leaves it in the drop folder.
                    FileHelper.MoveProcessedFile(fileName, FeedTableLoadAction.ProcessedFolderPath, null, Log);
                }
            }

            if (FeedTableLoadAction.PostLoadAction.Count != 0)
                FeedStagingDB.DoPostLoadProcessing(null, null, string.Join(" ",FeedTableLoadAction.PostLoadAction.ToArray())
                                        , FIRST_EFFECTIVE_DATE_PLACEHOLDER_STRING, LAST_EFFECTIVE_DATE_PLACEHOLDER_STRING, PROCESSED_BY_DEFAULT);

            TimeSpan tspan = DateTime.Now.Subtract(startTime);
            // TotalHours is fractional, so a 90-minute run logs as 1.5 hours.
            Log.InfoFormat("Process completed in {0} hours", tspan.TotalHours.ToString());

            // Always returns true, so Main logs a completion time for every action of this kind.
            return true;
        }
        public override bool ProcessEffectiveDate(DateTime? effDate)
        {
            return true;
        }
    }
}
