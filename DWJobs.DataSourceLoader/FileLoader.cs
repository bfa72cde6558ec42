/*
 * Loads a feed from the files in the table's input folder. Process lists the folder, lets the base
 * class map file names to effective dates, and hands the dates to ProcessEffectiveDates. That
 * routine calls back into ProcessEffectiveDate once per date, or with null when the template has
 * no date. Each call picks the loading path from the CSV and bulk-load settings.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using DWJobs.Common;

namespace DWJobs.DataSourceLoader
{
    public class FileLoader : ProcessFeed
    {
        #region Constructors and Destructor

        public FileLoader(TableLoadAction tableLoadAction, StagingDatabase db, log4net.ILog log)
            : base(tableLoadAction, db, log)
        {
        }

        #endregion

        #region Public member functions

        public override bool Process()
        {
            // Get all files that match the base filename template then get dates associated with them
            List<string> fileNames = new List<string>();
            // GetFiles without options lists only the top level of the folder, so subfolders are
            // not searched.
            DirectoryInfo feedDirectory = new System.IO.DirectoryInfo(this.FeedTableLoadAction.InputFolderPath);
            FileInfo[] files = feedDirectory.GetFiles();
            foreach (var file in files)
                fileNames.Add(file.FullName);
            // Sorting puts the dates in file-name order. With a format such as yyyyMMdd, that is
            // also chronological order, which the sequential loop and the first/last dates given
            // to pre- and post-load SQL rely on.
            fileNames.Sort();

            List<DateTime?> datesToProcess = GetDatesToProcessFromListOfAvailableFiles(fileNames);
            return ProcessEffectiveDates(datesToProcess);
        }

        public override bool ProcessEffectiveDate(DateTime? effDate)
        {
            //Figure out the file name
            string fileToLoad = GetFileNameToProcess(effDate);
            // A null name means no file matched a template that has no date. The false result
            // makes ProcessEffectiveDates skip post-load actions.
            if (string.IsNullOrEmpty(fileToLoad))
                return false;

            // CSV files always use a comma and quoted fields, whatever the configured delimiters
            // are.
            if (FeedTableLoadAction.CsvFile)
            {
                LoadCsvFile(effDate, fileToLoad, ",", true);
                FileHelper.MoveProcessedFile(fileToLoad, FeedTableLoadAction.ProcessedFolderPath, null, this.Log);
            }
            else
            {
                // LoadDelimitedFile hands the file to the database unchanged and moves it to the
                // processed folder itself.
                if (FeedTableLoadAction.UseSqlBulkLoad)
                    LoadDelimitedFile(effDate, fileToLoad);
                else
                {
                    // Without bulk load the file is re-parsed line by line into INSERT statements,
                    // so rows can only end at line breaks.
                    if (FeedTableLoadAction.RowDelimiters != "\r\n")
                    {
                        
                        throw new ApplicationException(string.Format("Error processing {0} tabte. Row delimiter must be a new line when bulk load is not used.", FeedTableLoadAction.TableName));
                    }
                    
                    if (FeedTableLoadAction.FieldDelimiters.Length != 1)
                    {
                        throw new ApplicationException(string.Format("Error processing {0} tabte. Field delimiter must be a single character when bulk load is not used.", FeedTableLoadAction.TableName));
                    }
                    
                    LoadCsvFile(effDate, fileToLoad, FeedTableLoadAction.FieldDelimiters, false);

                    FileHelper.MoveProcessedFile(fileToLoad, FeedTableLoadAction.ProcessedFolderPath, null, this.Log);
                }
            }

            return true;
        }

        #endregion
    }
}
