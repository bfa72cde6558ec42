using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.IO;
using System.Net.NetworkInformation;
using log4net;

namespace DWJobs.Common
{
    /// <summary>
    /// Public static helper functions
    /// </summary>
    public static class FileHelper
    {
        /// <summary>
        /// Remove any Invalid characters of unix type
        /// </summary>
        /// <param name="fileName">input file name</param>
        /// <returns>sanitized file name</returns>
        public static string SanitizeFileName(string fileName)
        {
            // sanitize file name for any invalid characters of unix type
            foreach (char c in Path.GetInvalidFileNameChars())
                fileName = fileName.Replace(c.ToString(), "");

            // remove any comma in file name. File will be treated as csv with file name this is likely to be a problem.
            fileName = fileName.Replace(",", "");

            return fileName;
        }

        /// <summary>
        /// Get UNC export dir for given file/share directory
        /// </summary>
        /// <param name="filesShareOrExternalDir">File share directory</param>
        /// <returns>UNC path</returns>
        private static string GetUncDataDir(string filesShareOrExternalDir)
        {
            // A path with a colon, or one that starts with \\, is returned unchanged. Anything
            // else is taken as a share name on this machine. For example, share Exports on host
            // srv in domain corp.local becomes \\srv.corp.local\Exports. A value shorter than two
            // characters with no colon makes Substring throw.
            string dataDir = filesShareOrExternalDir;
            if (!filesShareOrExternalDir.Contains(@":") && !(filesShareOrExternalDir.Substring(0, 2) == @"\\"))
            {
                IPGlobalProperties ipProps = IPGlobalProperties.GetIPGlobalProperties();
                dataDir = @"\\" + ipProps.HostName + "." + ipProps.DomainName + @"\" + filesShareOrExternalDir;

                // Only the built share path is checked for existence. Paths passed in unchanged
                // are not checked.
                if (!Directory.Exists(dataDir))
                {
                    string msg = String.Format("Cannot find {0} share on current computer.", filesShareOrExternalDir);
                    throw new ApplicationException(msg);
                }
            }
            return dataDir;
        }

        public static string GetFilePathForTimestampFile(string filePath, string fileNamePrefix, string fileExtension)
        {
            return GetFilePathForTimestampFile(filePath, fileNamePrefix, fileExtension, true);
        }

        /// <summary>
        /// Create file name from fileNamePrefix + Timestamp
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="fileNamePrefix">Optional. Default to empty string</param>
        /// <param name="fileExtension">Optional. Default is empty string</param>
        /// <param name="appendTempFileNameForUniqueness">Should temporary file name be appended to file name for uniqueness</param>
        /// <returns></returns>
        public static string GetFilePathForTimestampFile(string filePath, string fileNamePrefix, string fileExtension, bool appendTempFileNameForUniqueness)
        {
            // Only null falls back to the temp folder. An empty string makes Path.Combine return
            // just the file name, which is then relative to the current directory.
            if (filePath == null)
                filePath = Path.GetTempPath();

            if (fileNamePrefix == null)
                fileNamePrefix = "";

            // The extension may be given with or without a dot: txt becomes .txt.
            if (fileExtension == null)
                fileExtension = "";
            else if (fileExtension != "" && fileExtension[0] != '.')
                fileExtension = fileExtension.Insert(0, ".");

            DateTime date = DateTime.Now;
            // For example, prefix trades at 2024-01-05 09:03:07 with extension .csv gives "trades
            // as of 20240105_090307_" plus 8 random characters and ".csv". Local time is used at
            // one-second resolution, so without the random part, two calls in the same second give
            // the same name. An empty prefix gives a leading space, and DeleteOldResultFiles
            // matches on that space.
            string fileName =
                String.Format("{0} as of {1:D4}{2:D2}{3:D2}_{4:D2}{5:D2}{6:D2}{7}{8}",
                                fileNamePrefix,
                                date.Year,
                                date.Month,
                                date.Day,
                                date.Hour,
                                date.Minute,
                                date.Second,
                                appendTempFileNameForUniqueness?"_"+Path.GetFileNameWithoutExtension(Path.GetRandomFileName()):"",
                                fileExtension
                            );
            // delete the file if already exists
            string retFilePath = Path.Combine(filePath, fileName);
            // Any older file with this exact name is lost here.
            if (File.Exists(retFilePath))
                File.Delete(retFilePath);
            return retFilePath;
        }

        /// <summary>
        /// Take the file name in filePath do Combine with given file shared directory
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="filesShareOrExternalDir"></param>
        /// <returns>UNC file path</returns>
        public static string GetUncFilePathFromFilePath(string filePath, string filesShareOrExternalDir)
        {
            // Only the file name is kept; the directory part of filePath is dropped.
            string fileName = Path.GetFileName(filePath);
            return Path.Combine(GetUncDataDir(filesShareOrExternalDir), fileName);
        }

        /// <summary>
        /// Save the result of the report command to a timestamped text file in the report result files folder
        /// </summary>
        /// <param name="result"></param>
        /// <param name="reportResultFilesPath"></param>
        /// <param name="filesShareOrExternalDir"></param>
        /// <returns>UNC file path</returns>
        public static string SaveReportResult(IEnumerable<string> result, string reportResultFilesPath, string filesShareOrExternalDir)
        {
            // An empty prefix, extension txt and the random part give names that
            // DeleteOldResultFiles will later match and delete.
            string filePath = GetFilePathForTimestampFile(reportResultFilesPath, "", "txt");
            DateTime resultsFileTimestamp = DateTime.Now;
            using (StreamWriter sw = File.CreateText(filePath))
            {
                // A null result still leaves an empty file.
                if (result != null)
                {
                    foreach (string line in result)
                    {
                        sw.WriteLine(line);
                    }
                }
                sw.Close();
            }
            File.SetCreationTime(filePath, resultsFileTimestamp);
            // If the share cannot be found, this throws after the file has already been written.
            string retFilePath = GetUncFilePathFromFilePath(filePath, filesShareOrExternalDir);
            return retFilePath;
        }

        /// <summary>
        /// Append file to file path.
        /// Any data already in the file will be preserved unmodified, new data is just appended after the end of the file.
        /// </summary>
        /// <param name="fileMainPath">Main file path</param>
        /// <param name="fileToAppendPath">File to append</param>
        public static void AppendToFile(string fileMainPath, string fileToAppendPath)
        {
            // A missing source is a no-op.
            if (!File.Exists(fileToAppendPath))
                return; // no need to append

            // After a move or an append, the source no longer exists.
            if (!File.Exists(fileMainPath))
            {
                // the main file doesn't exist. Just rename the file to append as the main new file
                File.Move(fileToAppendPath, fileMainPath);

            }
            else
            {
                int bufferSize = 1024 * 64;
                byte[] buffer = new byte[bufferSize];
                // The main file is locked against other opens while appending. If a read or write
                // throws partway through, the main file keeps the bytes already appended and the
                // source is not deleted.
                using (FileStream fileStreamToAppend = new FileStream(fileMainPath, FileMode.Append, FileAccess.Write, FileShare.None, bufferSize))
                using (FileStream fileStreamFileToAppends = new FileStream(fileToAppendPath, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize))
                {
                    int count = 0;
                    while ((count = fileStreamFileToAppends.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        fileStreamToAppend.Write(buffer, 0, count);
                    }
                }
                // file only appended. delete the reference file if no exceptions occured
                File.Delete(fileToAppendPath);
            }
        }


        /// <summary>
        /// Move a file to the processed files directory
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="processedFilesDir"></param>
        /// <param name="fileName">File name or null</param>
        /// <param name="log"></param>
        /// <returns></returns>
        public static string MoveProcessedFile(string filePath, string processedFilesDir, string fileName, log4net.ILog log)
        {
            return MoveProcessedFile(filePath, processedFilesDir, fileName, null, true, log);
        }
        /// <summary>
        /// Move a file to the processed files directory
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="processedFilesDir"></param>
        /// <param name="fileName">File name or null</param>
        /// <param name="extension">The file extension</param>
        /// <param name="log"></param>
        /// <returns></returns>
        public static string MoveProcessedFile(string filePath, string processedFilesDir, string fileName, string extension, log4net.ILog log)
        {
            return MoveProcessedFile(filePath, processedFilesDir, fileName, extension, true, log);
        }
        /// <summary>
        /// Move a file to the processed files directory
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="processedFilesDir"></param>
        /// <param name="fileName">File name or null</param>
        /// <param name="log"></param>
        public static string MoveProcessedFile(string filePath, string processedFilesDir, string fileName, bool appendTempFileNameForUniqueness, log4net.ILog log)
        {
            return MoveProcessedFile(filePath, processedFilesDir, fileName, null, appendTempFileNameForUniqueness, log);
        }
        /// <summary>
        /// Move a file to the processed files directory
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="processedFilesDir"></param>
        /// <param name="fileName">File name or null</param>
        /// <param name="extension">The file extension</param>
        /// <param name="appendTempFileNameForUniqueness">Should temporary file name be appended to file name for uniqueness</param>
        /// <param name="log"></param>
        public static string MoveProcessedFile(string filePath, string processedFilesDir, string fileName, string extension, bool appendTempFileNameForUniqueness, log4net.ILog log)
        {
            // Creates the whole missing folder chain.
            if (!Directory.Exists(processedFilesDir))
                CreateFolder(processedFilesDir);

            // The name and extension default to those of the source. Path.GetExtension keeps the
            // dot, so /in/trades_20240101.csv becomes "trades_20240101 as of ...csv".
            string processedFilePath = GetFilePathForTimestampFile(processedFilesDir,
                                                                        string.IsNullOrEmpty(fileName) ? Path.GetFileNameWithoutExtension(filePath) : fileName,
                                                                        string.IsNullOrEmpty(extension) ? Path.GetExtension(filePath) : extension,
                                                                        appendTempFileNameForUniqueness);

            try
            {
                // File.Move throws when the destination exists, so a file that appeared since the
                // name was built is removed first.
                if (File.Exists(processedFilePath))
                    File.Delete(processedFilePath);
                File.Move(filePath, processedFilePath);
                return processedFilePath;
            }
            catch (Exception e)
            {
                // The original exception is only logged; the one thrown does not carry it as an
                // inner exception.
                log.Error("File move failed", e);
                throw new ApplicationException(string.Format("Cannot move processed file {0} to {1} \n", filePath, processedFilePath));
            }
        }

        public static void CopyFile(string filePath, string destinationDir, string destinationFileName, log4net.ILog log)
        {
            string destinationFilePath = Path.Combine(destinationDir, destinationFileName);
            try
            {
                // An existing destination makes Copy throw, which surfaces as
                // ApplicationException.
                File.Copy(filePath, destinationFilePath, false);
            }
            catch (Exception e)
            {
                log.Error("File copy failed", e);
                throw new ApplicationException(string.Format("Cannot copy file {0} to {1} \n", filePath, destinationFilePath));
            }
        }

        /// <summary>
        /// Delete reports result files with a time stamp name
        /// </summary>
        public static void DeleteOldResultFiles(string reportResultFilesPath, log4net.ILog log)
        {
            // Only delete files with a time stamp name. Do not delete excel files which might be used for Excel reports
            Regex r = new Regex(@"^ AS OF 20[0-9][0-9][01][0-9][0-3][0-9]_[0-9][0-9][0-9][0-9][0-9][0-9]_[A-Z0-9]+\.TXT$");

            // The pattern matches only names made by SaveReportResult: a leading space, a 20xx
            // date, the time, the random part and .TXT. Names are upper-cased first, so case is
            // ignored. For example, " as of 20240105_090307_k3j2h1g0.txt" matches, but report.xlsx
            // does not.
            try
            {
                DirectoryInfo reportResultFilesDir = new DirectoryInfo(reportResultFilesPath);
                FileInfo[] reportResultFiles = reportResultFilesDir.GetFiles();

                foreach (FileInfo file in reportResultFiles)
                {
                    Match m = r.Match(file.Name.ToUpper());
                    if (m.Success)
                    {
                        log.InfoFormat("Deleted old result file {0}", file.FullName);
                        File.Delete(file.FullName);
                    }
                }
            }
            catch (Exception e)
            {
                // The error is logged, not thrown. A failure stops the deletion of any files still
                // left in the list.
                log.Warn("Cannot delete old result files\n", e);
            }
        }

        public static void CreateFolder(string path)
        {
            if (!Directory.GetParent(path).Exists)
            {
                CreateFolder(Directory.GetParent(path).FullName);
            }

            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
        }
    }
}
