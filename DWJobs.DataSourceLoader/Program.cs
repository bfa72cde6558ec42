/*
 * Runs one loader job chosen by configuration and reports how it went. Command-line arguments are
 * applied to AppConfiguration first. Then either the staging-database statistics update runs, or
 * each table load action parsed from the input config file is handed to a processor from
 * FeedProcessorFactory and processed in file order. Each outcome path sets a mail subject, a mail
 * body and an exit code. The finally block adds the total elapsed time, mails the summary when a
 * recipient list is configured, logs the end marker and exits the process with that code.
 */
using System;
using System.IO;
using System.Linq;
using DWJobs.Common.AppEnvironment;
using DWJobs.Common;
using System.Diagnostics;
using System.Net;


namespace DWJobs.DataSourceLoader
{
    class Program
    {
        /// <summary>
        /// Matched by substring against the upper-cased job name, so any job whose name contains
        /// this text, in any letter case, takes the statistics path instead of the table loads.
        /// </summary>
        const string JOB_UPDATE_STATISTICS_IN_STAGING_DB = "UPDATESTATISTICSINSTAGINGDB";

        static int Main(string[] args)
        {
            var sMailSubjectLine = "Data Source Load";
            var sMailbody = "";
            var retCode = 0; // successful

            DateTime dtProcessingStarted = DateTime.Now;
            #region Try to Run the process
            try
            {
                // Called before any other AppConfiguration member is read in this method, so the
                // settings logged and used below come after the arguments are applied.
                AppConfiguration.SetOverrides(args);

                AppConfiguration.Log.Info("*** START ******************************\n");
                AppConfiguration.Log.Info("Starting " + AppConfiguration.Description);
                AppConfiguration.Log.InfoFormat("{0}",AppConfiguration.ToString());
                // The configuration text starts the mail body; the outcome, log file name and
                // timing are appended to it later.
                sMailbody = AppConfiguration.ToString(); // log overrides 

                var jobToRun=AppConfiguration.Job.ToString().ToUpper();
                // The subject gains environment and job only when both are non-empty; environment
                // PROD and job Load give "Data Source Load - job PROD, Load".
                if (!string.IsNullOrEmpty(AppConfiguration.Environment) && !string.IsNullOrEmpty(jobToRun))
                    sMailSubjectLine = sMailSubjectLine + " - job " + AppConfiguration.Environment + ", " +AppConfiguration.Job.ToString();
                
                if (jobToRun.Contains(JOB_UPDATE_STATISTICS_IN_STAGING_DB))
                {
                    RunUpdateStatisticsInStagingDB();
                }
                else
                {
                    // ToArray parses the whole document before any action runs, so a parse error
                    // stops the run before any table is touched.
                    TableLoadAction[] actions = TableActionsParser.LoadConfigurationDocument(AppConfiguration.InputConfigFile).ToArray();
                    foreach (var a in actions) // for each entry in the file
                    {
                        // Each action gets its own StagingDatabase built from the same connection
                        // string, provider, log and debug flag.
                        IProcessFeed action = FeedProcessorFactory.Create(a, new StagingDatabase(AppConfiguration.DestDBConnectionString, AppConfiguration.DBProviderName, AppConfiguration.Log, AppConfiguration.Debug));
                        DateTime dtStartProcessing = DateTime.Now;
                        // A false result is only logged as nothing to do and is not an error; an
                        // exception from any action skips the remaining actions and lands in the
                        // handlers below.
                        bool bProcessed = action.Process();
                        TimeSpan tspan = DateTime.Now.Subtract(dtStartProcessing);
                        // Minutes are floored from the total and seconds are the seconds
                        // component, so 125.5 seconds logs as 2 min 5 sec.
                        if (bProcessed)
                            AppConfiguration.Log.InfoFormat("Table load action completed in {0} min {1} sec", Math.Floor(tspan.TotalMinutes), tspan.Seconds);
                        else
                            AppConfiguration.Log.InfoFormat("Nothing to do for this action");
                    }
                }
                AppConfiguration.Log.Info("Compteted ...");
                sMailbody = sMailbody + "\n\nProcess completed successfully";
                retCode = 0;
            }
            catch (ApplicationException Ex)
            {
                // ApplicationException is logged at Error level, while the other two handlers log
                // at Fatal; all three prefix the subject with ERROR and set exit code -1.
                AppConfiguration.Log.Error("Terminated ...", Ex);
                sMailSubjectLine = "ERROR - " + sMailSubjectLine;
                sMailbody = sMailbody + "\n\nPnocess terminated. See log for details";
                retCode = -1; // at fatal error
            }
            catch (System.Net.WebException webEx)
            {
                string webResult = "";

                // A web error may carry the server's response; its body is read and disposed here
                // so the log shows what the remote side returned.
                if (webEx.Response != null)
                {
                    using (HttpWebResponse response = (HttpWebResponse)webEx.Response)
                    {
                        using (var sr = new StreamReader(response.GetResponseStream()))
                        {
                            webResult = sr.ReadToEnd();
                        }
                    }
                }
                AppConfiguration.Log.Fatal("Terminated (not handred exception )...", webEx);
                if (!string.IsNullOrEmpty(webResult))
                    AppConfiguration.Log.ErrorFormat("Error response\n {0}", webResult);
                sMailSubjectLine = "ERROR - " + sMailSubjectLine;
                sMailbody = sMailbody + "\n\nPnocess terminated.See log for details";
                retCode = -1; // at fatal error
            }

            catch (Exception Ex)
            {
                AppConfiguration.Log.Fatal("Terminated (not handred exception )...", Ex);
                sMailSubjectLine = "ERROR - " + sMailSubjectLine;
                sMailbody = sMailbody + "\n\nProcess terminated. See 1og for details";
                retCode = -1; // at fatal error
            }
            #endregion 
            finally
            {
                // Runs after success and failure alike, so timing, mail and exit happen however
                // the try block ended.
                TimeSpan tspanTotalProcessing = DateTime.Now.Subtract(dtProcessingStarted);

                // Hours are floored from the total, with minutes and seconds as components: 3725
                // seconds gives 1 hrs 2 min 5 sec.
                string sTotalProcessingText = string.Format("Tota1 processing time - {0} hrs {1} min {2} sec\n"
                                            , Math.Floor(tspanTotalProcessing.TotalHours), tspanTotalProcessing.Minutes, tspanTotalProcessing.Seconds);
                // Any exception from building or sending the mail is caught and ignored, so the
                // final log lines and the exit with retCode still follow.
                try
                {
                    if (!string.IsNullOrEmpty(AppConfiguration.MailToList))
                    {
                        // Details are added to the body only when mail is sent; the log lines
                        // below always record the timing.
                        sMailbody = sMailbody + "\n\nLog File name: \"file://" + AppConfiguration.LogFileName+"\"";
                        sMailbody = sMailbody + "\n\n" + sTotalProcessingText;
                        Mailer.SendMailMessage("DataSourceLoader@mailer.example", AppConfiguration.MailToList
                                    , sMailSubjectLine, sMailbody, null, AppConfiguration.Log);
                    }
                }
                catch { }
                AppConfiguration.Log.Info(sTotalProcessingText);
                AppConfiguration.Log.Info("*** END ***************************************");
                // The process exit code the caller sees is 0 on success and -1 after any caught
                // failure.
                Environment.Exit(retCode);
                Process.GetCurrentProcess().Kill();
               
            }
            Environment.Exit(retCode);

            return 0;
        }



        /// <summary>
        /// Builds its own StagingDatabase from the same settings Main uses and passes true to
        /// UpdateStatisticsInStaging.
        /// </summary>
        static void RunUpdateStatisticsInStagingDB()
        {
            var stagingDB = new StagingDatabase(AppConfiguration.DestDBConnectionString, AppConfiguration.DBProviderName, AppConfiguration.Log, AppConfiguration.Debug);
            stagingDB.UpdateStatisticsInStaging(true);
        }
   }
}
