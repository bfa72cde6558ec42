/*
 * Loads a feed into a staging table one effective date at a time.
 * GetDatesToProcessFromListOfAvailableFiles matches file names against the template and fills a
 * date-to-file map, which GetFileNameToProcess reads back, so the map must be filled first.
 * ProcessEffectiveDates runs the pre-load SQL, then loads each date either in sequence or on
 * worker threads, and finally runs the post-load SQL. Each worker thread uses a fresh processor
 * from FeedProcessorFactory that shares the parent's map. LoadCsvFile rewrites an input file into
 * a UTF-16 delimited file or an INSERT-statement file before handing it to the staging database;
 * LoadDelimitedFile passes the file through unchanged.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.VisualBasic.FileIO;
using DWJobs.Common;

namespace DWJobs.DataSourceLoader
{
    /// <summary>
    /// Base for all feed loaders. Subclasses decide how dates are found and how one date is loaded,
    /// while this class supplies the date orchestration, the parallel scheduler and the file
    /// rewriting.
    /// </summary>
    public abstract class ProcessFeed : IProcessFeed
    {
        #region Private members

        private TableLoadAction feedTableLoadAction = null;
        private StagingDatabase feedStagingDB = null;

        /// <summary>
        /// The accepted formats for StartDate, EndDate and effective-date values read from a data
        /// column, tried in this order by TryParseExact with the invariant culture.
        /// </summary>
        protected static string[] DATE_FORMATS = new string[] { "yyyyMMdd", "yyyy-MM-dd", "MM/dd/yyyy" };
        /// <summary>
        /// Marks the date part of a file-name template, written as {EFF_DATE=format}. The same text
        /// is passed to ProcessFile, where it names the token used in post-date SQL.
        /// </summary>
        protected static string EFFECTIVE_DATE_PLACEHOLDER_STRING = "EFF_DATE";
        /// <summary>
        /// Token names passed to DoPostLoadProcessing alongside the first and last dates of the
        /// run.
        /// </summary>
        protected static string FIRST_EFFECTIVE_DATE_PLACEHOLDER_STRING = "FIRST_EFF_DATE";
        protected static string LAST_EFFECTIVE_DATE_PLACEHOLDER_STRING = "LAST_EFF_DATE";
        /// <summary>
        /// Passed as the last argument of every ProcessFile and DoPostLoadProcessing call in this
        /// class; its value is null.
        /// </summary>
        protected static string PROCESSED_BY_DEFAULT = null;

        private log4net.ILog log = null;

        /// <summary>
        /// Filled by GetDatesToProcessFromListOfAvailableFiles and read by GetFileNameToProcess.
        /// DoFeedLoad copies this reference into each worker's instance, so the workers read the
        /// same dictionary.
        /// </summary>
        private Dictionary<DateTime, string> filesForEffectiveDates = null;
        /// <summary>
        /// The matched file used when the template has no date. It stays null if nothing matched.
        /// </summary>
        private string fileWithoutEffectiveDate = null;

        #endregion

        #region Constructors and Destructor

        protected ProcessFeed(TableLoadAction tableLoadAction, StagingDatabase stagingDB, log4net.ILog log)
        {
            this.feedTableLoadAction = tableLoadAction;
            this.feedStagingDB = stagingDB;
            this.log = log;
        }
        #endregion

        #region Public member functions
        /// <summary>
        /// Loads the whole feed and reports overall success.
        /// </summary>
        public abstract bool Process();

        /// <summary>
        /// Loads a single date, or the one undated file when effDate is null. Returning false
        /// counts as a failure both in the sequential loop and in DoFeedLoad.
        /// </summary>
        public abstract bool ProcessEffectiveDate(DateTime? effDate);
        #endregion


        /// <summary>
        /// Returns dates from a list of files that are associated with them and match the file name pattern 
        /// specified for the input directory. Also, populates a dictionary of files that are associated with each date
        /// </summary>
        /// <param name="fullFileNamesOrJustFileNames">A list files containing files that match the specified base file name</param>
        /// <returns>A list of dates</returns>
        protected List<DateTime?> GetDatesToProcessFromListOfAvailableFiles(List<string> fullFileNamesOrJustFileNames)
        {
            // Stays null when the template has no date placeholder. The null tells
            // ProcessEffectiveDates to make a single undated call.
            List<DateTime?> dates = null;
            DateTime dt;
            string availableFilesRegExp;
            string dateFormatForRegExp = null;

            // The template may contain one {EFF_DATE=format} placeholder. Only the first
            // occurrence is converted.
            if (this.FeedTableLoadAction.FileNameTemplate.Contains(EFFECTIVE_DATE_PLACEHOLDER_STRING))
            {
                this.filesForEffectiveDates = new Dictionary<DateTime, string>();
                dates = new List<DateTime?>();
                //strip '{EFF_DATE=' and '}' and convert to regular expression
                int indStartOfEffDate = this.FeedTableLoadAction.FileNameTemplate.IndexOf("{" + EFFECTIVE_DATE_PLACEHOLDER_STRING); 
                // The search for the closing brace starts at the placeholder, so braces earlier in
                // the template are not taken as its end.
                int indEndOfEffDate = this.FeedTableLoadAction.FileNameTemplate.IndexOf("}", indStartOfEffDate);
                // For a template "SALES_{EFF_DATE=yyyyMMdd}.CSV", this takes
                // "{EFF_DATE=yyyyMMdd}"; the two replacements below leave "yyyyMMdd", which is
                // kept for parsing.
                string dateFormat = this.FeedTableLoadAction.FileNameTemplate.Substring(indStartOfEffDate, indEndOfEffDate - indStartOfEffDate + 1);
                dateFormat = dateFormat.Replace("{" + EFFECTIVE_DATE_PLACEHOLDER_STRING + "=", "");
                dateFormat = dateFormat.Replace("}", "");
                dateFormatForRegExp = dateFormat;
                // Date tokens become digit classes, so "yyyyMMdd" becomes
                // "20[0-9][0-9][0-1][0-9][0-3][0-9]". "yyyy" is replaced before "yy" so that the
                // four-digit year is not split. Only years starting with 20 match.
                dateFormat = dateFormat.Replace("yyyy", "20[0-9][0-9]");
                dateFormat = dateFormat.Replace("yy", "[0-9][0-9]");
                dateFormat = dateFormat.Replace("MM", "[0-1][0-9]");
                dateFormat = dateFormat.Replace("dd", "[0-3][0-9]");


                // A named group lets the matched date text be read back out of each file name.
                dateFormat = "(?<EFF_DATE>" + dateFormat + ")";
                // The template text around the placeholder is used as regular-expression syntax as
                // it stands, so characters such as '.' keep their regex meaning.
                availableFilesRegExp = this.FeedTableLoadAction.FileNameTemplate.Substring(0, indStartOfEffDate) + dateFormat + this.FeedTableLoadAction.FileNameTemplate.Substring(indEndOfEffDate + 1);                
            }
            else
                availableFilesRegExp = this.FeedTableLoadAction.FileNameTemplate;
            // Upper-casing both the pattern and the file names makes the match case-insensitive.
            // The ^ and $ anchors require the whole file name to match.
            Regex regexForFileMask = new Regex("^" + availableFilesRegExp.ToUpper() + "$");
            foreach (var fileName in fullFileNamesOrJustFileNames)
            {
                // Only the name part is tested, so the folder part of a full path does not affect
                // the match.
                Match m = regexForFileMask.Match(Path.GetFileName(fileName).ToUpper());
                if (m.Success)
                {
                    Log.InfoFormat("Adding file for processing {0}", fileName);
                    // Without a placeholder, each match overwrites the single undated slot, so the
                    // last match in list order is the one loaded.
                    if (this.FeedTableLoadAction.FileNameTemplate.Contains(EFFECTIVE_DATE_PLACEHOLDER_STRING))
                    {
                        string sDt = m.Groups["EFF_DATE"].Value;
                        // Names whose date text is not a real date in the captured format, such as
                        // month 19, are skipped.
                        if (DateTime.TryParseExact(sDt, dateFormatForRegExp, CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
                        {
                            // Dictionary.Add throws ArgumentException if two files resolve to the
                            // same date.
                            this.filesForEffectiveDates.Add(dt, fileName);
                            dates.Add(dt);
                        }
                    }
                    else
                        this.fileWithoutEffectiveDate = fileName;
                }
            }

            return dates;
        }

        /// <summary>
        /// Returns name of file that needs to be processed for a given date
        /// </summary>
        /// <param name="effDate">Date for which file needs to be loaded</param>
        /// <returns>File name</returns>
        protected string GetFileNameToProcess(DateTime? effDate)
        {
            string fname;
            // The dictionary indexer throws KeyNotFoundException for a date that was not collected
            // from a file name. A null date returns the undated file, which may itself be null.
            if (effDate != null)
                fname = this.filesForEffectiveDates[(DateTime)effDate];
            else
                fname = this.fileWithoutEffectiveDate;
            return fname;
        }


        /// <summary>
        /// Resolves the configured date range. It returns false, with both dates set to
        /// DateTime.MinValue, only when StartDate and EndDate are both null. Otherwise it returns
        /// true with both dates set or throws.
        /// </summary>
        protected bool GetStartEndDatesToProcess(out DateTime startDate, out DateTime endDate)
        {
            // An empty-string StartDate or EndDate still counts as configured here; the
            // IsNullOrEmpty checks below then apply the defaults.
            if (this.FeedTableLoadAction.StartDate != null || this.FeedTableLoadAction.EndDate != null)
            {
                if (string.IsNullOrEmpty(this.FeedTableLoadAction.StartDate))
                {
                    DateTime? lastDateLoaded = null;

                    // The staging database supplies the next date to load only when the date key
                    // column, schema and table are all configured. Otherwise lastDateLoaded stays
                    // null and the start falls back to today.
                    if (!string.IsNullOrEmpty(this.FeedTableLoadAction.DateKeyColumn)
                        && !string.IsNullOrEmpty(this.FeedTableLoadAction.SchemaName)
                        && !string.IsNullOrEmpty(this.FeedTableLoadAction.TableName))
                        this.FeedStagingDB.GetNextDateToLoad(this.FeedTableLoadAction.DateKeyColumn,
                                                        this.FeedTableLoadAction.SchemaName,
                                                        this.FeedTableLoadAction.TableName,
                                                        out lastDateLoaded);

                    if (lastDateLoaded == null)
                        startDate = DateTime.Now.Date;

                    else
                        startDate = (DateTime)lastDateLoaded;

                    // A next date that lies after today is pulled back to today, so the range
                    // never starts in the future.
                    if (startDate.Date > DateTime.Now.Date)
                    {
                        startDate = DateTime.Now.Date;
                        Log.InfoFormat("Adjusted future start date to today - {0}.", startDate.ToShortDateString());
                    }

                }
                else
                {
                    DateTime d;
                    // An exact date in one of the DATE_FORMATS wins. For example, "20240115" is
                    // read as a date, while "-3" fails every format and is tried as an offset.
                    if (DateTime.TryParseExact(this.FeedTableLoadAction.StartDate, DATE_FORMATS, CultureInfo.InvariantCulture, DateTimeStyles.None, out d))
                        startDate = d;
                    else
                    {
                        int offset;
                        // An integer is a day offset from now, truncated to midnight; "-3" gives
                        // three days before today. Text that is neither a date nor an offset
                        // throws.
                        if (int.TryParse(this.FeedTableLoadAction.StartDate, out offset))
                        {
                            startDate = DateTime.Now;
                            startDate = startDate.AddDays(offset);
                            startDate = startDate.Date;
                        }
                        else
                            throw new ApplicationException(string.Format("Error processing {0} tabte. Could not convert start date value {1} from xml file to a date or date offset", this.FeedTableLoadAction.TableName, FeedTableLoadAction.StartDate));
                    }
                }

                // A missing end date means today. Otherwise the end follows the same
                // date-then-offset rules as the start.
                if (string.IsNullOrEmpty(this.FeedTableLoadAction.EndDate))
                    endDate = DateTime.Now.Date;
                else
                {
                    DateTime d;
                    if (DateTime.TryParseExact(this.FeedTableLoadAction.EndDate, DATE_FORMATS, CultureInfo.InvariantCulture, DateTimeStyles.None, out d))
                        endDate = d;
                    else
                    {
                        int offset;
                        if (int.TryParse(this.FeedTableLoadAction.EndDate, out offset))
                        {
                            endDate = DateTime.Now;
                            endDate = endDate.AddDays(offset);
                            endDate = endDate.Date;
                        }
                        else
                            throw new ApplicationException(string.Format("Error processing {0} tabte. Could not convert end date value {1} from xml file to a date or date offset", this.FeedTableLoadAction.TableName, FeedTableLoadAction.EndDate));
                    }
                }
                return true;
            }
            else
            {
                startDate = DateTime.MinValue;
                endDate = DateTime.MinValue;
                return false;
            }
        }

        /// <summary>
        /// Routine that decides if feed processing for multiple dates should be done in parralel
        /// </summary>
        /// <param name="datesToProcess"></param>
        /// <returns></returns>
        protected bool ProcessEffectiveDates(List<DateTime?> datesToProcess)
        {
            bool wasSuccessful = true;

            // The pre-load SQL goes through DoPostLoadProcessing with the first and last dates.
            // FirstOrDefault gives null for an empty date list, and null is also passed when the
            // run is undated.
            if (this.FeedTableLoadAction.PreLoadAction.Count > 0 && wasSuccessful == true)
            {
                this.FeedStagingDB.DoPostLoadProcessing(datesToProcess == null ? null : datesToProcess.FirstOrDefault(), datesToProcess == null ? null : datesToProcess.LastOrDefault(), string.Join(" ", this.FeedTableLoadAction.PreLoadAction.ToArray()), ProcessFeed.FIRST_EFFECTIVE_DATE_PLACEHOLDER_STRING, ProcessFeed.LAST_EFFECTIVE_DATE_PLACEHOLDER_STRING, PROCESSED_BY_DEFAULT);
            }

            // A null list means one undated load. An empty list means the template had a date but
            // no file matched, which counts as failure. A parallel-process setting of 0 means
            // sequential loading; any other value uses threads.
            if (datesToProcess == null)
                wasSuccessful = ProcessEffectiveDate(null);
            else if (datesToProcess.Count == 0)
                wasSuccessful = false;
            else if (this.FeedTableLoadAction.NumberOfParallelProcesses == 0)
            {
                // After the first failure, the remaining dates are skipped rather than attempted.
                foreach (DateTime dt in datesToProcess)
                    if (wasSuccessful)
                        wasSuccessful = ProcessEffectiveDate(dt);
            }
            else
            {
                wasSuccessful = LoadFeedEffectiveDatesInParallel(datesToProcess);
            }

            // Post-load SQL runs only on success. At this point a non-null list is non-empty,
            // because an empty list set wasSuccessful to false, so First and Last cannot throw.
            if (this.FeedTableLoadAction.PostLoadAction.Count > 0 && wasSuccessful == true)
            {
                this.FeedStagingDB.DoPostLoadProcessing(datesToProcess == null ? null : datesToProcess.First(), datesToProcess == null ? null : datesToProcess.Last(), string.Join(" ", this.FeedTableLoadAction.PostLoadAction.ToArray()), ProcessFeed.FIRST_EFFECTIVE_DATE_PLACEHOLDER_STRING, ProcessFeed.LAST_EFFECTIVE_DATE_PLACEHOLDER_STRING, PROCESSED_BY_DEFAULT);
            }

            return wasSuccessful;
        }

        /// <summary>
        /// Caps the number of workers; 50 keeps the event array passed to WaitHandle.WaitAny under
        /// its 64-handle limit.
        /// </summary>
        private static int MAX_THREADS = 50;
        /// <summary>
        /// Only the length of each wait slice. A timeout makes the scheduler wait again; it does
        /// not stop or fail a running thread.
        /// </summary>
        private static int TIMEOUT_MINUTES_ON_PARALLEL_PROCESSES = 7;
        /// <summary>
        /// With a value of 1, the first failure is retried on the same slot, and the second failure
        /// before the next thread reduction drops a slot or, with one thread left, aborts.
        /// </summary>
        private static int MAX_FAILURES_WHEN_USING_ROUND_ROBIN = 1;
        /// <summary>
        /// Rows per INSERT ... VALUES statement, which matches SQL Server's limit of 1000 rows in
        /// one VALUES list.
        /// </summary>
        private static int MAX_ROWS_FOR_SINGLE_INSERT = 1000;

        /// <summary>
        /// Carries one worker's inputs and result. The worker writes ErrorMessage and then sets
        /// ManualEvent, and the scheduler reads ErrorMessage only after the event is signalled.
        /// </summary>
        internal class LoadState
        {
            public LoadState(ProcessFeed processFeed, DateTime dateToProcessInThread, int threadSeqNum, ManualResetEvent manualEvent, log4net.ILog log)
            {
                ErrorMessage = "";
                ThisFeed = processFeed;
                DateToProcessInThread = dateToProcessInThread;
                ThreadSeqNum = threadSeqNum;
                ManualEvent = manualEvent;
                this.Log = log;
            }

            public log4net.ILog Log { get; set; }
            public ManualResetEvent ManualEvent { get; set; }
            public ProcessFeed ThisFeed { get; set; }
            public DateTime DateToProcessInThread { get; set; }
            /// <summary>
            /// An empty string means success. DoFeedLoad sets a non-empty message on any exception
            /// or false result.
            /// </summary>
            public string ErrorMessage { get; set; }
            public int ThreadSeqNum { get; set; }
        }

        /// <summary>
        /// Runs dates on a fixed pool of slots, starting a new thread per date in the slot that
        /// just finished. It returns true once every slot has retired after the last date. It
        /// throws if a repeated failure occurs when only one thread is left.
        /// </summary>
        private bool LoadFeedEffectiveDatesInParallel(List<DateTime?> datesToProcess)
        {
            // The slot count is the smallest of MAX_THREADS, the configured count and the number
            // of dates. For example, a setting of 4 with 10 dates starts 4 threads on dates 0 to
            // 3.
            int numberOfThreads = Math.Min(MAX_THREADS, FeedTableLoadAction.NumberOfParallelProcesses);
            numberOfThreads = Math.Min(datesToProcess.Count, numberOfThreads);
            Log.InfoFormat("Running the feed load on {0} threads.", numberOfThreads);
            // The three lists stay index-aligned, so the index returned by WaitAny selects the
            // matching LoadState and Thread. Every removal below removes the same index from all
            // three lists.
            List<ManualResetEvent> manualResetEventList = new List<ManualResetEvent>();
            List<LoadState> loadStates = new List<LoadState>();
            List<Thread> threadList = new List<Thread>();

            DateTime thisDate;

            //Start the first iteration of the threads
            int dateIndex;
            int failureControl;
            for (int index = 0; index < numberOfThreads; index++)
            {
                ManualResetEvent manualEvent = new ManualResetEvent(false);
                Thread aThread = null;
                thisDate = (DateTime)datesToProcess[index];
                LoadState loadState = new LoadState(this, thisDate, index, manualEvent, this.Log);

                manualResetEventList.Add(manualEvent);
                loadStates.Add(loadState);
                aThread = new Thread(DoFeedLoad);
                threadList.Add(aThread);
                aThread.Start(loadState);

                //wait just sometime before starting off a thread because all of them attempt to get a SQL connection
                //from the pool concurrently, which results in an exclusive lock held without a timeout. So, this is a very quick method of fixing this issue.
                Thread.Sleep(90);
            }

            // The next date to hand out. With 4 threads over 10 dates, this starts at 4 and
            // reaches 10 when all dates have been handed out.
            dateIndex = numberOfThreads;
            failureControl = 0;
            while (true)
            {
                //wait for all the manual events to be set - basically until all threadshave finihsed execution and signalled
                var eventsToWaitOn = manualResetEventList.ToArray();
                //wait until one of the events get signalled within some time period (determined by WaitAny)
                int signaledEventIndex = WaitHandle.WaitAny(eventsToWaitOn, new TimeSpan(0, TIMEOUT_MINUTES_ON_PARALLEL_PROCESSES, 0));
                // WaitTimeout means no event was set within the seven-minute slice.
                if (signaledEventIndex == WaitHandle.WaitTimeout)
                    continue; //no thread has finished yet - keep waiting

                log.InfoFormat("Received notification from thread processing date {0}.", loadStates[signaledEventIndex].DateToProcessInThread.ToString("yyyy-MM-dd"));

                // A failed date is either retried in the same slot, moved to the next free slot
                // after this slot is removed, or ends the run.
                if (loadStates[signaledEventIndex].ErrorMessage != "")
                {
                    thisDate = loadStates[signaledEventIndex].DateToProcessInThread;
                    //the load failed for this feed. Log that and re-fire the thread
                    log.InfoFormat("Failed processing date {0}.", thisDate.ToString("yyyy-MM-dd"));

                    // The counter is reset only when a slot is removed, not on success, so
                    // failures on different slots add up.
                    failureControl++;

                    //This load failed. Let's see if we can re-schedule it on a diff thread - by reducing# of threads by 1
                    if (failureControl > MAX_FAILURES_WHEN_USING_ROUND_ROBIN && numberOfThreads > 1)
                    {
                        Thread.Sleep(20000);
                        //We already have started off numThreads threads. The last of which processed the dateIndex - 1 dates
                        log.InfoFormat("Reducing number of threads from {0} to {1}. WiLL re-run ETL for {2}", numberOfThreads, numberOfThreads - 1, thisDate.ToString("yyyy-MM-dd"));
                        numberOfThreads--;

                        failureControl = 0;
                        //Remove the state related to this thread (which obvioulsy drins since its trhead failed
                        manualResetEventList[signaledEventIndex].Dispose();
                        // The failed slot is retired without starting a thread. Inserting its date
                        // at dateIndex makes it the next date handed to whichever slot finishes
                        // next.
                        manualResetEventList.RemoveAt(signaledEventIndex);
                        loadStates.RemoveAt(signaledEventIndex);
                        threadList.RemoveAt(signaledEventIndex);

                        //re-add date that failed. Lets save this fact in the exception mesage that we return
                        datesToProcess.Insert(dateIndex, thisDate);
                        continue;
                    }
                    else if (failureControl > MAX_FAILURES_WHEN_USING_ROUND_ROBIN && numberOfThreads == 1)
                    {                        
                        // With a single slot left there is nowhere to move the date, so a repeated
                        // failure ends the whole run.
                        throw new ApplicationException("The ETL process failed.");
                    }
                    else
                    {
                        // On the first failure the same date is rerun in the same slot. The code
                        // falls through to the thread creation below with thisDate still set to
                        // the failed date.
                        Thread.Sleep(2000);
                        log.InfoFormat("Re-running feed load for {0}", thisDate.ToString("yyyy-MM-dd"));
                    }

                    // The old state object is replaced below anyway; this clears its error before
                    // the new LoadState is built.
                    loadStates[signaledEventIndex].ErrorMessage = "";

                }
                else
                {
                    // When every date has been handed out, a finishing slot is retired instead of
                    // reused, and the loop ends when the last slot is gone.
                    if (dateIndex == datesToProcess.Count)
                    {
                        //signaled thread reported the load for the last date successful. we are done.
                        log.InfoFormat("Date {0} processed successfully. Done with all dates, wait until connections ane done. Reducing numben of threads fnom {1} to {2}.",
                                         loadStates[signaledEventIndex].DateToProcessInThread.ToString("yyyy-MM-dd"), numberOfThreads, numberOfThreads - 1);
                        numberOfThreads--;

                        //Remove the state related to this thread (which obvioulsy drins since its done with the dates)
                        manualResetEventList[signaledEventIndex].Dispose();
                        manualResetEventList.RemoveAt(signaledEventIndex);
                        loadStates.RemoveAt(signaledEventIndex);
                        threadList.RemoveAt(signaledEventIndex);

                        if (manualResetEventList.Count == 0)
                            break;
                        else
                            continue;
                    }

                    log.InfoFormat("Date {0} processed successfully. Next date to process is {1} .",
                                        loadStates[signaledEventIndex].DateToProcessInThread.ToString("yyyy-MM-dd"), ((DateTime)datesToProcess[dateIndex]).ToString("yyyy-MM-dd"));

                    // Signaled thread reported the load for the curreet date successful. Get the next date to be loaded in
                    // this thread
                    thisDate = (DateTime)datesToProcess[dateIndex];
                    // Advances past the date just given to this slot, so each date in the list is
                    // handed out once, except dates reinserted after a failure.
                    dateIndex++;
                }

                //Create event that indicates next thread to be done.
                manualResetEventList[signaledEventIndex].Dispose();
                // The signalled event stays set, so it must be replaced with an unset one;
                // otherwise the next WaitAny would return this index again at once.
                manualResetEventList[signaledEventIndex] = new ManualResetEvent(false);

                //Create thread that will pick up processing the next available date.
                Thread newThread = new Thread(DoFeedLoad);
                // The new LoadState takes the current slot index as its sequence number and reuses
                // the slot's new event. Only index positions matter to the scheduler.
                LoadState newLoadState = new LoadState(this, thisDate, signaledEventIndex, manualResetEventList[signaledEventIndex], log);
                loadStates[signaledEventIndex] = newLoadState;
                threadList[signaledEventIndex] = newThread;
                newThread.Start(newLoadState);
                Thread.Sleep(2000); // To avoid x% related lock collissions when all processes are actively attempting to insert new rows

            } //end of while loop

            // Reached only through the break after all slots have retired.
            return true;
        }

        /// <summary>
        /// Thread entry point. It loads one date on a fresh processor and reports the result
        /// through the LoadState.
        /// </summary>
        private static void DoFeedLoad(object data)
        {
            LoadState loadState = (LoadState)data;
            string msg = "";
            try
            {
                // A separate processor per thread keeps each load's work apart. Only the
                // date-to-file map is shared, and the worker only reads it.
                IProcessFeed processFeed = FeedProcessorFactory.Create(loadState.ThisFeed.FeedTableLoadAction, loadState.ThisFeed.FeedStagingDB);
                ((ProcessFeed)processFeed).filesForEffectiveDates = loadState.ThisFeed.filesForEffectiveDates;
                // A false result is turned into an exception, so it is reported the same way as a
                // thrown error.
                if (!processFeed.ProcessEffectiveDate(loadState.DateToProcessInThread))
                    throw new ApplicationException("The load reported a failure.");
            }
            catch (Exception ex)
            {
                // Setting a non-empty message is what marks the date as failed for the scheduler.
                loadState.ErrorMessage = string.Format("Thread failed while loading feed for {0}.\n" + msg, loadState.DateToProcessInThread.ToString("yyyy-MM-dd"));
                loadState.Log.Error(loadState.ErrorMessage, ex);
            }
            finally
            {
                //Signal no meter what happens - we need to free resources
                loadState.ManualEvent.Set();
            }
        }

        /// <summary>
        /// Rewrites a parsed input file into a temporary file and loads it. In bulk mode, rows are
        /// joined with the configured delimiters. Otherwise, values are quoted and batched into
        /// INSERT #NewData statements, and the file's text is sent as SQL. Header-line column names
        /// decide the transformations, the ignored columns, the effective-date column and the
        /// column list. It returns true whenever it does not throw, including when no rows were
        /// written.
        /// </summary>
        protected bool LoadCsvFile(DateTime? effDate, string filePath, string fieldDelimiter = ",", bool hasFieldsEnclosedInQuotes = true)
        {
            //In this case we are loading data that has already 
            //been delimited using some ode like FileHelpers. 
            //In this case we do not care about fixed 
            //width columns
            using TextFieldParser reader = new TextFieldParser(filePath);
            reader.TextFieldType = FieldType.Delimited;
            //set delimiters
            reader.SetDelimiters(fieldDelimiter);
            // With quoted fields enabled, delimiters inside double quotes stay part of the value.
            reader.HasFieldsEnclosedInQuotes = hasFieldsEnclosedInQuotes;

            // The output goes next to the input with a GUID in its name, so repeated or parallel
            // runs on the same file do not collide. The extension is .sql when the file will hold
            // INSERT statements.
            string delimitedFilePath = Path.Combine(Path.GetDirectoryName(filePath), Path.GetFileNameWithoutExtension(filePath) + "_delimited_" + Guid.NewGuid().ToString() + (FeedTableLoadAction.UseSqlBulkLoad ? ".txt" : ".sql"));
            string[] fields;
            List<int> ignoredFieldIndices = new List<int>();
            Dictionary<int, FieldTransformation> transformedFields = new Dictionary<int, FieldTransformation>();

            //This needs to be set to column list  for the target table
            string header = null;
            int lineNumber = 0;
            int dataLines = 0;
            string rowDeliniator = FeedTableLoadAction.RowDelimiters;
            string fieldDeliniator = FeedTableLoadAction.FieldDelimiters;
            int headerLinesToSkip = FeedTableLoadAction.HeaderLinesToSkip;

            // INSERT text is always written with commas between values and CRLF between rows,
            // whatever delimiters are configured.
            if (!FeedTableLoadAction.UseSqlBulkLoad)
            {
                rowDeliniator = "\r\n";
                fieldDeliniator = ",";
            }

            //If we are  loading data from a load using a custom script that returns data as column,delimiter, rowDelim if this 
            //loader was used, which uses headers an additonal header lines need to be skipped
            if (this.FeedTableLoadAction.DataSourceType == TableLoadAction.LoaderDataSourceType.SqlDataSource)
                headerLinesToSkip = 1;

            using (FileStream f = File.Create(delimitedFilePath))
            {
                // The output is written as UTF-16 big-endian text, and ProcessFile reads it back
                // under that encoding.
                using (StreamWriter w = new System.IO.StreamWriter(f, Encoding.BigEndianUnicode))
                {
                    int effDateIndex = -1;
                    string rowNumPlaceholder = Guid.NewGuid().ToString();// Guid to put in row number and strip it out in string replacement to deal with embedded commas
                    bool append;

                    while (true)
                    {
                        append = false;
                        if (lineNumber >= headerLinesToSkip)
                            append = true;

                        fields = reader.ReadFields();
                        if (fields == null) //see if we've read past the end or not
                        {
                            break;
                        }

                        if (append)
                        {
                            //Do all the tranalation on only the output data
                            //Handle Tranlations
                            foreach (KeyValuePair<int, FieldTransformation> fieldTransform in transformedFields)
                            {
                                // A value that does not parse in the TransformFrom format is left
                                // unchanged rather than rejected.
                                if (fieldTransform.Value.TransformType == TRANSFORMATION_BASED_ON_DATE_FORMAT)
                                {
                                    DateTime dt;
                                    if (DateTime.TryParseExact(fields[fieldTransform.Key], fieldTransform.Value.TransformFrom, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out dt))
                                        fields[fieldTransform.Key] = dt.ToString(fieldTransform.Value.TransformTo);
                                }
                                else if (fieldTransform.Value.TransformType == TRANSFORMATION_BASED_ON_REG_EXP)
                                {
                                    // TransformFrom is the regular expression, and TransformTo is
                                    // the replacement, which may use group references.
                                    fields[fieldTransform.Key] = Regex.Replace(fields[fieldTransform.Key], fieldTransform.Value.TransformFrom, fieldTransform.Value.TransformTo);
                                }
                                else
                                    throw new ApplicationException("Unhandled transformation type " + fieldTransform.Value.TransformType);
                            }

                            // Transformations run before quoting, so they see raw values. Empty
                            // values become SQL NULL, and other values are wrapped in single
                            // quotes with inner quotes doubled, so it's becomes 'it''s'.
                            if (!FeedTableLoadAction.UseSqlBulkLoad)
                                for (int i = 0; i < fields.Length; i++)
                                    if (string.IsNullOrEmpty(fields[i]))
                                        fields[i] = "NULL";
                                    else
                                        fields[i] = "'" + fields[i].Replace("'", "''") + "'";
                        }
                        // Ignored columns are overwritten after quoting, so the placeholder stays
                        // bare and matches the strip patterns below.
                        foreach (int i in ignoredFieldIndices)
                            fields[i] = rowNumPlaceholder;

                        StringBuilder sb = new StringBuilder();

                        string linePrefix = "";
                        string lineSuffix = "";
                        // Every 1000 data rows a new statement starts. Row 0 gets "INSERT #NewData
                        // VALUES   ( ", rows 1 to 999 get "   , ( ", and row 1000 gets "GO"
                        // followed by a new INSERT.
                        if (append && !FeedTableLoadAction.UseSqlBulkLoad && string.Join("", fields) != "")
                        {
                            lineSuffix = " )";
                            if (dataLines % MAX_ROWS_FOR_SINGLE_INSERT == 0)
                                linePrefix = (dataLines == 0 ? "" : "GO\r\n") + "INSERT #NewData VALUES   ( ";
                            else
                                linePrefix = "                       , ( ";
                        }

                        sb.Append(linePrefix);
                        // The row number is the physical line index, so header lines are counted.
                        // With one header line, the first data row is numbered 1.
                        if (append && FeedTableLoadAction.PrependRowNumberColumn)
                            sb.Append(lineNumber.ToString() + fieldDeliniator);
                        // Non-data lines are joined with '|', and only data rows use the output
                        // delimiter.
                        sb.Append(string.Join(append ? fieldDeliniator : "|", fields));
                        sb.Append(lineSuffix);
                        // Removing the placeholder together with one adjoining delimiter drops the
                        // column cleanly. For example, "a,G,c" with G ignored becomes "a,c", and a
                        // trailing ",G" is removed as well.
                        if (ignoredFieldIndices.Count > 0)
                        {
                            sb.Replace(rowNumPlaceholder + fieldDeliniator, "");
                            sb.Replace(fieldDeliniator + rowNumPlaceholder, "");
                        }

                        // The header is the last skipped line when the file has a header row, and
                        // otherwise the first line read. The test repeats while header is still
                        // empty.
                        if (string.IsNullOrEmpty(header) && ((FeedTableLoadAction.HasHeaderRow && lineNumber == headerLinesToSkip - 1)
                                                          || !FeedTableLoadAction.HasHeaderRow
                                                            ))
                        {
                            // Column positions are found by exact name on the header line. Later
                            // rows use these indices, so data rows must keep the same column
                            // order.
                            if (!string.IsNullOrEmpty(FeedTableLoadAction.EffectiveDateField))
                                effDateIndex = Array.IndexOf(fields, FeedTableLoadAction.EffectiveDateField);

                            //Determine field indexes in the input file that we need to transform
                            if (this.FeedTableLoadAction.FieldTransformations != null)
                                foreach (var fld in this.FeedTableLoadAction.FieldTransformations)
                                {
                                    // Names that do not appear on the header line are ignored; a
                                    // name appearing twice in the configuration makes Add throw.
                                    int j = Array.IndexOf(fields, fld.FieldName);
                                    if (j >= 0)
                                        transformedFields.Add(j, fld);
                                }

                            //Determine indices of fields that are excluded from loaded table from the input file
                            if (FeedTableLoadAction.IgnoredInputColumns.Count() != 0)
                            {
                                // An ignore list takes precedence over an include list. In both
                                // cases, if the effective-date column is dropped, the date is no
                                // longer read from the data.
                                for (int i = 0; i < fields.GetLength(0); i++)
                                {
                                    if (fields[i] == FeedTableLoadAction.EffectiveDateField && FeedTableLoadAction.IgnoredInputColumns.Contains(fields[i]))
                                        effDateIndex = -1;
                                    if (FeedTableLoadAction.IgnoredInputColumns.Contains(fields[i]))
                                        ignoredFieldIndices.Add(i);
                                }
                            }
                            else if (FeedTableLoadAction.IncludedInputColumns.Count() != 0)
                                foreach (string colName in fields)
                                {
                                    // With an include list, every column not named in it is
                                    // ignored.
                                    if (colName == FeedTableLoadAction.EffectiveDateField && !FeedTableLoadAction.IncludedInputColumns.Contains(colName))
                                        effDateIndex = -1;
                                    if (!FeedTableLoadAction.IncludedInputColumns.Contains(colName))
                                        ignoredFieldIndices.Add(Array.IndexOf(fields, colName));
                                }

                            //Determine the list of columnsrequired to load to the target table
                            if (!string.IsNullOrEmpty(FeedTableLoadAction.HeaderRowReplacement))
                                header = FeedTableLoadAction.HeaderRowReplacement;
                            else if (!FeedTableLoadAction.SourceHasAllTargetTableColumnsInTheSameOrder)
                                if (!append)
                                    header = string.Join("|", fields.Where((f, i) => !ignoredFieldIndices.Contains(i)));
                                else
                                    throw new ApplicationException(string.Format("Error! Cannot determine column list for load (neither HeaderRowReplacement nor SourceHasAllTargetTableColumnsInTheSameOrder are defined for the source that does not have a header row) "));

                            // By now the header is the configured replacement text, the kept
                            // header names joined with '|', or still null when the source is
                            // declared to have the target's columns in the same order. A non-null
                            // header gets the row-number column name in front.
                            if (FeedTableLoadAction.PrependRowNumberColumn && !string.IsNullOrEmpty(header))
                                header = ROW_NUMBER_COLUMN_NAME + fieldDeliniator + header;

                        }


                        // Only data rows set the effective date and are written out.
                        if (append)
                        {

                            //See if we 'found' the effective date. Set the effective date to be used as part of the process
                            
                            if (effDate == null)
                                if (effDateIndex >= 0)
                                {
                                    DateTime myDt;
                                    // Without a date from the file name, the first data row with a
                                    // parsable date in the configured column fixes the effective
                                    // date for the whole file. Trim removes the quotes added in
                                    // INSERT mode; a value that cannot be parsed throws.
                                    if (DateTime.TryParseExact(fields[effDateIndex].Trim('\''), DATE_FORMATS, CultureInfo.InvariantCulture, DateTimeStyles.None, out myDt))
                                        effDate = myDt;
                                    else
                                        throw new ApplicationException(string.Format("Error processing {0} table. Cou1d not convert effectlve date value {1} to a date", FeedTableLoadAction.TableName, fields[effDateIndex]));
                                }

                            //Output the line to the new delimited file if the field delimiter is not empty 
                            string outLine = sb.ToString();
                            // Rows that are empty once delimiters are removed are not written and
                            // do not count toward dataLines.
                            if (outLine.Replace(fieldDeliniator, "").Length > 0)
                            { 
                                w.Write(outLine + rowDeliniator);
                                dataLines ++;
                            }
                        }

                        // Counts every line read, including header lines, so the log reports more
                        // input lines than data lines.
                        lineNumber ++;
                    }
                    Log.InfoFormat("Processed {0} lines of input fi1e. {1} lines written to delimited file to be loaded into the table.", lineNumber, dataLines);
                }//using StreamWriter w     
            }//using FileStream f

            //if there are no rows to load, there is no need to call the stored procedure.
            if (dataLines > 0)
            {
                // In INSERT mode, the SQL text is passed instead of a file for bulk insert.
                string sqlToLoadData = null;
                if (!FeedTableLoadAction.UseSqlBulkLoad)
                    sqlToLoadData = File.ReadAllText(delimitedFilePath);
                // The schema, table, date key, truncate flag and post-date SQL all come from the
                // table's settings. The post-date actions are joined into one space-separated
                // string, or passed as null when there are none.
                FeedStagingDB.ProcessFile(delimitedFilePath, sqlToLoadData, header, fieldDeliniator, rowDeliniator, effDate,
                                                    FeedTableLoadAction.DateKeyColumn, FeedTableLoadAction.SchemaName, FeedTableLoadAction.TableName,
                                                    FeedTableLoadAction.TruncateExisting, FeedTableLoadAction.UseSqlBulkLoad,
                                                    FeedTableLoadAction.PostEffDateLoadAction.Count == 0 ? null : string.Join(" ", FeedTableLoadAction.PostEffDateLoadAction.ToArray()),
                                                    EFFECTIVE_DATE_PLACEHOLDER_STRING, PROCESSED_BY_DEFAULT);

                

                // Only the rewritten file is moved here. The callers in FileLoader move the
                // original input file themselves.
                if (!string.IsNullOrEmpty(FeedTableLoadAction.ProcessedFolderPath))
                    FileHelper.MoveProcessedFile(delimitedFilePath, FeedTableLoadAction.ProcessedFolderPath, null, "txt", this.Log);
            }
            else
            {
                // No data rows means the database is not called at all; this still counts as
                // success.
                Log.InfoFormat("WARNING. No data to load");
                return true;
            }
            return true;
        }

        /// <summary>
        /// Loads the input file exactly as it is, using the configured header replacement and
        /// delimiters. It moves the file to the processed folder when one is set and always returns
        /// true when nothing throws.
        /// </summary>
        protected bool LoadDelimitedFile(DateTime? effDate, string filePath)
        {
            FeedStagingDB.ProcessFile(filePath, null, FeedTableLoadAction.HeaderRowReplacement, FeedTableLoadAction.FieldDelimiters, FeedTableLoadAction.RowDelimiters, effDate,
                                                    FeedTableLoadAction.DateKeyColumn, FeedTableLoadAction.SchemaName, FeedTableLoadAction.TableName,
                                                    FeedTableLoadAction.TruncateExisting, FeedTableLoadAction.UseSqlBulkLoad,
                                                    FeedTableLoadAction.PostEffDateLoadAction.Count == 0 ? null : string.Join(" ", FeedTableLoadAction.PostEffDateLoadAction.ToArray()),
                                                        EFFECTIVE_DATE_PLACEHOLDER_STRING, PROCESSED_BY_DEFAULT);

            if (!string.IsNullOrEmpty(FeedTableLoadAction.ProcessedFolderPath))
                FileHelper.MoveProcessedFile(filePath, FeedTableLoadAction.ProcessedFolderPath, null, "txt", this.Log);
            return true;
        }

        /// <summary>
        /// Column name placed before the header when row numbers are prepended. It is joined to the
        /// header with the output field delimiter.
        /// </summary>
        protected static string ROW_NUMBER_COLUMN_NAME = "Row Number";
        protected TableLoadAction FeedTableLoadAction { get { return this.feedTableLoadAction; } }

        protected StagingDatabase FeedStagingDB { get { return this.feedStagingDB; } }

        /// <summary>
        /// The only TransformType values LoadCsvFile accepts; any other type throws when the first
        /// data row is processed.
        /// </summary>
        private static string TRANSFORMATION_BASED_ON_DATE_FORMAT = "DATE_FORMAT";
        private static string TRANSFORMATION_BASED_ON_REG_EXP = "REG_EXP";

        protected log4net.ILog Log { get { return this.log; } }

    }
}
