/*
 * Exposes typed, static access to the settings of one named environment, taken from a
 * per-environment configuration section. Each property calls GetEnvironmentSettings, which looks
 * up the element for the current Environment name on every access, so switching Environment
 * redirects every later read and write. The static constructor configures log4net and selects the
 * default environment. SetOverrides then applies command-line arguments: a bare environment name,
 * a bare job name, and key=value pairs written into the chosen environment's element. Each change
 * of environment or job renames the log4net file.
 */
#region Namespaces

using System;
using System.Data.SqlClient;
using System.Resources;
using log4net;
using log4net.Repository;
using log4net.Appender;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Principal;
using System.IO;
using log4net.Config;

#endregion

namespace DWJobs.Common.AppEnvironment
{
    public class AppConfiguration
    {
        /// <summary>
        /// Job matches configured text against these names case-insensitively. Text that matches no
        /// name yields NotSpecified rather than an exception.
        /// </summary>
        public enum JobType {
            NotSpecified, LoadDims, LoadFacts, LoadDimsFacts, LoadSsas, LoadFactsSsas, LoadDimsFactsSsas,
            UpdateStatisticsInDW, CleanUpAllSessionsInDW, CleanUpAllSessionsInDimAuth, LoadAdj, LoadAdjSsas,
            LoadSsasAdj, LoadSsasAdjSsas, LoadFactsSsasAdj, LoadFactsSsasAdjSsas, LoadDimsFactsSsasAdj,
            LoadDimsFactsSsasAdjSsas, LoadDimsFactsAdjSsas, LoadDimsFactsAdj, LoadFactsAdjSsas,
            LoadFactsAdj, MaintenanceFacts, LoadSourceData, ExecuteXMLA, ExecuteMDX, UpdateStatisticsInStagingDB,
        }

        /// <summary>
        /// Assigned once in the static constructor before anything else runs, because
        /// GetEnvironmentSettings logs through Log when a lookup fails.
        /// </summary>
        private static readonly ILog log;
        /// <summary>
        /// The static constructor replaces "DEFAULT" at once through the Environment setter, so
        /// this initial value is only seen during type initialization.
        /// </summary>
        private static string environment = "DEFAULT";
        /// <summary>
        /// Set only by SetJob. When it is non-empty it takes precedence over the JobType stored in
        /// the settings element.
        /// </summary>
        private static string jobExplicit = null;

        /// <summary>
        /// Directory that SetLogFile combines with the generated log file name.
        /// </summary>
        private static string LogFileDir { get { return GetEnvironmentSettings().LogFileDir; } }


        /// <summary>
        /// Gets or sets the mail list. 
        /// </summary>
        /// <value>The mail to list.</value>
        public static string MailToList { get { return GetEnvironmentSettings().MailToList; } set { GetEnvironmentSettings().MailToList = value; } }

        /// <summary>
        /// Gets the name of the dim server.
        /// </summary>
        /// <value>The name of the dim server.</value>
        public static string DimServerName { get { return GetEnvironmentSettings().DimServerName; } }
        public static string DimDBName { get { return GetEnvironmentSettings().DimDBName; } }
        public static string SourceServerName { get { return GetEnvironmentSettings().SourceServerName; } }
        public static string SourceDBName { get { return GetEnvironmentSettings().SourceDBName; } }
        public static string DimAuthorityServerName { get { return GetEnvironmentSettings().DimAuthorityServerName; } }
        public static string DimAuthorityDBName { get { return GetEnvironmentSettings().DimAuthorityDBName; } }
        /// <summary>
        /// An empty or missing value gives 0, and so does text that int.Parse rejects, because the
        /// catch swallows the exception. For example, "4" gives 4 and "four" gives 0.
        /// </summary>
        public static int NumberOfParallelProcesses {
            get {
                try {
                    if (String.IsNullOrEmpty(GetEnvironmentSettings().NumberOfParallelProcesses)) return 0;
                    return int.Parse(GetEnvironmentSettings().NumberOfParallelProcesses);
                } catch {
                    return 0;
                }
            }
        }
        public static int SSASGoBackDaysForStartDateToLoad {
            get {
                try {
                    if (String.IsNullOrEmpty(GetEnvironmentSettings().SSASGoBackDaysForStartDateToLoad)) return 0;
                    return int.Parse(GetEnvironmentSettings().SSASGoBackDaysForStartDateToLoad);
                } catch {
                    return 0;
                }
            }
            // Stores the number as text in the current environment's element, so later reads
            // through the getter see the new value.
            set { GetEnvironmentSettings().SSASGoBackDaysForStartDateToLoad = value.ToString(); }
        }
        public static int SSASMaxParallel {
            get {
                try {
                    if (String.IsNullOrEmpty(GetEnvironmentSettings().SSASMaxParallel)) return 0;
                    return int.Parse(GetEnvironmentSettings().SSASMaxParallel);
                } catch {
                    return 0;
                }
            }
            set { GetEnvironmentSettings().SSASMaxParallel = value.ToString(); }
        }
        public static int TimeoutMinutesOnParallelProcesses {
            get {
                try {
                    if (String.IsNullOrEmpty(GetEnvironmentSettings().TimeoutMinutesOnParallelProcesses)) return 0;
                    return int.Parse(GetEnvironmentSettings().TimeoutMinutesOnParallelProcesses);
                } catch {
                    return 0;
                }
            }
            set { GetEnvironmentSettings().TimeoutMinutesOnParallelProcesses = value.ToString(); }
        }
        /// <summary>
        /// double.Parse and ToString are called without a culture here, so both use the current
        /// culture. A value written in one culture's decimal format may read as 0 under another.
        /// </summary>
        public static double FloatCompareTheshold {
            get {
                try {
                    if (String.IsNullOrEmpty(GetEnvironmentSettings().FloatCompareTheshold)) return 0;
                    return double.Parse(GetEnvironmentSettings().FloatCompareTheshold);
                } catch {
                    return 0;
                }
            }
            set { GetEnvironmentSettings().FloatCompareTheshold = value.ToString(); }
        }
        public static int GoBackDaysForStartDateToLoad {
            get {
                try {
                    if (String.IsNullOrEmpty(GetEnvironmentSettings().GoBackDaysForStartDateToLoad)) return 0;
                    return int.Parse(GetEnvironmentSettings().GoBackDaysForStartDateToLoad);
                } catch {
                    return 0;
                }
            }
            set { GetEnvironmentSettings().GoBackDaysForStartDateToLoad=value.ToString(); }
        }
        /// <summary>
        /// Reads the raw "initialLoad" property. Only an exact "Y" counts as true, so "y" or "Yes"
        /// give false.
        /// </summary>
        public static bool IsInitialLoad { get { return GetEnvironmentSettings().GetConfigurationProperty("initialLoad") == "Y"; } }
        public static bool IsNonInitialFullLoad { 
            get { return GetEnvironmentSettings().IsNonInitialFullLoad == "Y"; } 
            set { GetEnvironmentSettings().IsNonInitialFullLoad=value ? "Y" : "N"; } 
        }

        /// <summary>
        /// Unlike the numeric getters, a malformed date is not defaulted. It is logged and turned
        /// into an ApplicationException. Empty text gives null. The "d" pattern of the invariant
        /// culture is MM/dd/yyyy, which matches what the setter writes.
        /// </summary>
        public static DateTime? StartDateToLoad {
            get {
                try {
                    if (String.IsNullOrEmpty(GetEnvironmentSettings().StartDateToLoad))
                        return null;
                    var provider = CultureInfo.InvariantCulture;
                    return DateTime.ParseExact(GetEnvironmentSettings().StartDateToLoad, "d", provider);
                } catch {
                    Log.ErrorFormat("StartDateToLoad must be in MM/DD/YYYY format. The value is {0} ",
                                    GetEnvironmentSettings().StartDateToLoad);
                    throw new ApplicationException("Error getting StartDateToLoad");
                }
            }
            // The setter reads value.Value, so it needs a non-null date. It stores the text form
            // that the getter parses back.
            set { GetEnvironmentSettings().StartDateToLoad = value.Value.ToString("MM/dd/yyyy"); }
        }
        
        /// <summary>
        /// Same parsing rules as StartDateToLoad: empty gives null, and bad text logs an error and
        /// throws.
        /// </summary>
        public static DateTime? SSASStartDateToLoad {
            get {
                try {
                    if (String.IsNullOrEmpty(GetEnvironmentSettings().SSASStartDateToLoad))
                        return null;
                    var provider = CultureInfo.InvariantCulture;
                    return DateTime.ParseExact(GetEnvironmentSettings().SSASStartDateToLoad, "d", provider);
                } catch {
                    Log.ErrorFormat("SSASStartDateToLoad must be in MM/DD/YYYY format. The value is {0} ",
                                    GetEnvironmentSettings().SSASStartDateToLoad);
                    throw new ApplicationException("Error getting SSASStartDateToLoad");
                }
            }
            set { GetEnvironmentSettings().SSASStartDateToLoad = value.Value.ToString("MM/dd/yyyy"); }
        }
        /// <summary>
        /// Same parsing rules as StartDateToLoad, applied to the dimension start date.
        /// </summary>
        public static DateTime? DIMStartDateToLoad {
            get {
                try {
                    if (String.IsNullOrEmpty(GetEnvironmentSettings().DIMStartDateToLoad))
                        return null;
                    var provider = CultureInfo.InvariantCulture;
                    return DateTime.ParseExact(GetEnvironmentSettings().DIMStartDateToLoad, "d", provider);
                } catch {
                    Log.ErrorFormat("DIMStartDateToLoad must be in MM/DD/YYYY format. The value is {0} ",
                                    GetEnvironmentSettings().DIMStartDateToLoad);
                    throw new ApplicationException("Error getting DIMStartDateToLoad");
                }
            }
            set { GetEnvironmentSettings().DIMStartDateToLoad = value.Value.ToString("MM/dd/yyyy"); }
        }
        
        /// <summary>
        /// Same parsing rules as StartDateToLoad, applied to the end of the load range.
        /// </summary>
        public static DateTime? EndDateToLoad {
            get {
                try {
                    if (String.IsNullOrEmpty(GetEnvironmentSettings().EndDateToLoad))
                        return null;
                    var provider = CultureInfo.InvariantCulture;
                    return DateTime.ParseExact(GetEnvironmentSettings().EndDateToLoad, "d", provider);
                } catch {
                    Log.ErrorFormat("EndDateToLoad must be in MM/DD/YYYY format. The value is {0} ", GetEnvironmentSettings().EndDateToLoad);
                    throw new ApplicationException("Error getting EndDateToLoad");
                }
            }
            set { GetEnvironmentSettings().EndDateToLoad = value.Value.ToString("MM/dd/yyyy"); }
        }

        /// <summary>
        /// These connection strings and names are passed through unchanged, with no null or empty
        /// check.
        /// </summary>
        public static string DimensionAuthorityDBConnectionString{get { return GetEnvironmentSettings().DimensionAuthorityDBConnectionString; }}
        public static string ReportingDBConnectionString{get { return GetEnvironmentSettings().ReportingDBConnectionString; }}
        public static string DestDBConnectionString{get { return GetEnvironmentSettings().DestDBConnectionString; }}
        public static string Debug {get { return GetEnvironmentSettings().Debug; }}
        public static string DWDBConnectionString {get { return GetEnvironmentSettings().DWDBConnectionString; }}
        public static string SSASSourceDBConnectionString {get { return GetEnvironmentSettings().SSASSourceDBConnectionString; }}
        public static string SSASDestDBConnectionString {get { return GetEnvironmentSettings().ssasDestDBConnectionString; }}


        public static string DBProviderName {get { return GetEnvironmentSettings().DBProviderName; }}




        public static string SSASServerName {
            get { return GetEnvironmentSettings().SSASServerName; } 
            set { GetEnvironmentSettings().SSASServerName = value; }
        }
        public static string SSASProcessingServerName { get { return GetEnvironmentSettings().SSASProcessingServerName; } }
        public static string SourceSSASServerName { get { return GetEnvironmentSettings().SourceSSASServerName; } }
        public static string TargetSSASServerName { get { return GetEnvironmentSettings().TargetSSASServerName; } }

        public static string SSASDBName { 
            get { return GetEnvironmentSettings().SSASDBName; } 
            set { GetEnvironmentSettings().SSASDBName=value; } 
        }
        public static string SourceSSASDBName { get { return GetEnvironmentSettings().SourceSSASDBName; } }
        public static string TargetSSASDBName { get { return GetEnvironmentSettings().TargetSSASDBName; } }
        public static string SourceSSASCubeName { get { return GetEnvironmentSettings().SourceSSASCubeName; } }
        public static string TargetSSASCubeName { get { return GetEnvironmentSettings().TargetSSASCubeName; } }


        /// <summary>
        /// Only "Y" reads as true. The setter stores "Y" or "N", so the value round-trips.
        /// </summary>
        public static bool IsSSASFullLoad { 
            get { return GetEnvironmentSettings().IsSSASFullLoad == "Y"; } 
            set { GetEnvironmentSettings().IsSSASFullLoad=value ? "Y" : "N"; } 
        }
        /// <summary>
        /// Read by raw property name, like IsInitialLoad. Only an exact "Y" is true.
        /// </summary>
        public static bool IsSSASLoadCalculations { get { return GetEnvironmentSettings().GetConfigurationProperty("ssasLoadCalculations") == "Y"; } }

        public static string ProcessedFilesDir {get { return GetEnvironmentSettings().ProcessedFilesDir; }}
        public static string OutputDir {get { return GetEnvironmentSettings().OutputDir; }}

        public static string SourceFilesDir {get { return GetEnvironmentSettings().SourceFilesDir; }}

        /// <summary>
        /// Gets the input file.
        /// </summary>
        /// <value>The input file.</value>
        public static string InputFile { get { return GetEnvironmentSettings().InputFile; } }
        public static string InputConfigFile { get { return GetEnvironmentSettings().InputConfigFile; } }
        public static string DbImportFilesDir { get { return GetEnvironmentSettings().DbImportFilesDir; } }
        public static string DbImportFilesShareOrExternalDir { get { return GetEnvironmentSettings().DbImportFilesShareOrExternalDir; } }
        
        /// <summary>
        /// Explicit job text from SetJob wins over the configured JobType. The loop confirms that
        /// the text is a valid name before Enum.Parse runs, so null, empty or unknown text returns
        /// NotSpecified instead of throwing. For example, "loaddims" parses to LoadDims.
        /// </summary>
        public static JobType Job {
            get {
                var jobstr = string.IsNullOrEmpty(jobExplicit) ? GetEnvironmentSettings().JobType : jobExplicit;
                var names = Enum.GetNames(typeof(JobType));
                foreach (var s in names) {
                    if (string.Compare(s, jobstr, true) == 0)
                        return (JobType)Enum.Parse(typeof(JobType), jobstr, true);
                }
                return JobType.NotSpecified;
            }
            // Writes the enum name into the settings element. It does not touch jobExplicit, so an
            // earlier SetJob still takes precedence in the getter.
            set { GetEnvironmentSettings().JobType = value.ToString(); }
        }

        public static string CubeXmla { get { return GetEnvironmentSettings().CubeXmla; } }


        public static bool IsFactAdjustmentsLoad { get { return GetEnvironmentSettings().FactAdjustmentsLoad == "Y"; } }

        /// <summary>
        /// Unlike the other numeric getters, a missing or non-numeric value gives -1 rather than 0.
        /// "30" gives 30, and "" gives -1.
        /// </summary>
        public static int MaxDatesToLoad {
            get {
                int res = -1;
                if (int.TryParse(GetEnvironmentSettings().MaxDatesToLoad, out res)) return res;
                return -1;
            }
        }

        public static String CubePermissionsConfiguration {get { return GetEnvironmentSettings().CubePermissionsConfiguration; }}

        /// <summary>
        /// The order matters. The logger must exist before any settings lookup can fail, and
        /// log4net must be configured from the application config before SetLogFile searches its
        /// appenders. The Environment assignment triggers SetLogFile, which reads Job and
        /// LogFileDir. If the default environment has no settings element, type initialization
        /// therefore fails.
        /// </summary>
        static AppConfiguration()
        {
            log = LogManager.GetLogger("DWJobs.Common");
            log4net.Config.XmlConfigurator.Configure();
            Environment = AppSettingsPerEnvironmentSection.Current.DefaultEnvironment;
        }
        /// <summary>
        /// Enum.Parse is case-insensitive and throws for names outside JobType. The Job setter also
        /// records the job in the settings element. The log file is then renamed so that its name
        /// carries the new job.
        /// </summary>
        public static void SetJob(string job) {
            jobExplicit = job;
            Job = (AppConfiguration.JobType)Enum.Parse(typeof(AppConfiguration.JobType), job, true);
            SetLogFile();
        }

        /// <summary>
        /// Only position decides what a bare argument means. Index 0 without '=' selects the
        /// environment, and index 1 without '=' selects the job. A bare argument at any later index
        /// is ignored. Key=value pairs are written into whichever environment is current at that
        /// point, so they must follow the environment argument to affect it. For example, {"PROD",
        /// "LoadDims", "ssasMaxParallel=4"} selects PROD, sets the job, then sets SSASMaxParallel
        /// to 4.
        /// </summary>
        public static void SetOverrides(string[] args){
            var l = new List<string>();
            l.AddRange(args);
            for (int i = 0; i < l.Count; i++) {
                var a = l[i];
                // When the first argument holds '=', no environment switch happens and the default
                // environment stays in effect.
                if (i == 0 && !a.Contains("=")) {
                    Environment = a;
                    continue;
                }
                if (i == 1 && !a.Contains("=")) {
                    SetJob(a);
                    continue;
                }
                if (a.Contains("=")) {
                    // The split happens at the first '=', so a value may itself contain '='
                    // characters.
                    var key = a.Substring(0, a.IndexOf('='));
                    var val = a.Substring(a.IndexOf('=') + 1);
                    // Keys are matched case-sensitively. Numeric and date values are parsed
                    // strictly here, so malformed text throws FormatException instead of
                    // defaulting to 0 as the getters do. A key not listed below throws
                    // ApplicationException.
                    if (key == "mailToList") MailToList = val;
                    else if (key == "ssasGoBackDaysForStartDateToLoad") SSASGoBackDaysForStartDateToLoad = int.Parse(val);
                    else if (key == "ssasMaxParallel") SSASMaxParallel = int.Parse(val);
                    else if (key == "timeoutMinutesOnParallelProcesses") TimeoutMinutesOnParallelProcesses = int.Parse(val);
                    else if (key == "floatCompareTheshold") FloatCompareTheshold = double.Parse(val);
                    else if (key == "goBackDaysForStartDateToLoad") GoBackDaysForStartDateToLoad = int.Parse(val);
                    else if (key == "startDateToLoad") StartDateToLoad = DateTime.ParseExact(val, "d", CultureInfo.InvariantCulture);
                    else if (key == "ssasStartDateToLoad") SSASStartDateToLoad = DateTime.ParseExact(val, "d", CultureInfo.InvariantCulture);
                    else if (key == "dimStartDateToLoad") DIMStartDateToLoad = DateTime.ParseExact(val, "d", CultureInfo.InvariantCulture);
                    else if (key == "endDateToLoad") EndDateToLoad = DateTime.ParseExact(val, "d", CultureInfo.InvariantCulture);
                    else if (key == "ssasServerName") SSASServerName = val;
                    else if (key == "ssasDBName") SSASDBName = val;
                    else if (key == "ssasFullLoad") IsSSASFullLoad = val == "Y";
                    else if (key == "nonInitialFullLoad") IsNonInitialFullLoad = val == "Y";
                    else throw new ApplicationException("Unsupported command line attribute - " + key);
                }


            }
        }

        /// <summary>
        /// Called whenever the environment or the job changes, so the log file name always reflects
        /// both. It reads Job through the current environment's settings, so that environment must
        /// already be resolvable.
        /// </summary>
        private static void SetLogFile() {
            var logFile = "etl_log.txt";
            // Built by concatenation, so the string is never null even when the parts are empty.
            var user = System.Environment.UserDomainName + "\\" + System.Environment.UserName;
            var ua = "";
            if (user != null) {
                // Takes the text after the last '.' in the name if there is one, otherwise the
                // text after the last backslash, then uppercases it and adds '_'. For example,
                // DOMAIN\svc.etl gives "ETL_", and DOMAIN\svc gives "SVC_".
                if (user.LastIndexOf('.') >= 0 && user.LastIndexOf('.') < user.Length - 1) ua = user.Substring(user.LastIndexOf('.') + 1).ToUpper() + "_";
                else if (user.LastIndexOf('\\') >= 0 && user.LastIndexOf('\\') < user.Length - 1) ua = user.Substring(user.LastIndexOf('\\') + 1).ToUpper() + "_";
                };
            
            var dt = DateTime.Now;
            // Produces environment_job_USER_yyyyMMdd_HHmmss_etl_log.txt. The numbers are
            // zero-padded to a four-digit year and two-digit month, day, hour, minute and second,
            // in local time.
            logFile = string.Format("{0}_{1}_{2}{3:D4}{4:D2}{5:D2}_{6:D2}{7:D2}{8:D2}_{9}",
                environment, Job.ToString(), ua, dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, dt.Second, logFile);

                // If no appender is named exactly "FileAppender", ChangeLogFileName returns false,
                // the result is ignored, and logging keeps its current target.
                ChangeLogFileName("FileAppender", Path.Combine(LogFileDir, logFile));
        }

        public static string Environment { 
            get {
                return environment;
            }
            // The value is not validated here. A name with no settings element fails inside
            // SetLogFile when GetEnvironmentSettings throws. Assigning the same name again still
            // creates a new timestamped log file.
            set {
                environment = value;
                SetLogFile();
            }
        }
        public static string Description { get { return GetEnvironmentSettings().Description; } }

        /// <summary>
        /// Gets the log.
        /// </summary>
        /// <value>The log.</value>
        public static ILog Log { get { return log; } }


        /// <summary>
        /// Gets the application settings value.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <returns></returns>
        private static string GetAppSettingsValue(string key)
        {
            // A missing key (null) and any other failure both end in the same logged
            // ApplicationException, so callers cannot tell the two cases apart.
            try
            {
                var css = System.Configuration.ConfigurationManager.AppSettings[key];

                if (css == null)
                    throw new ApplicationException("");

                return css;
            }
            catch
            {
                Log.ErrorFormat("Cannot find application settings for key {0} in configuration file.", key);

                throw new ApplicationException("Undefined application settings");
            }
        }


        /// <summary>
        /// The element is not cached. Every property access repeats the lookup by the current
        /// Environment name. A null result and any exception from the section are both logged and
        /// rethrown with the environment name in the message.
        /// </summary>
        internal static AppEnvironmentSettingsElement GetEnvironmentSettings() {
            try {
                var envSettings = AppSettingsPerEnvironmentSection.Current.AppEnvironmentSettings[Environment];
                if (envSettings == null)
                    throw new ApplicationException("");
                return envSettings;
            } catch {
                var m = string.Format("Cannot find settings for \"{0}\" environment.", Environment);
                Log.Error(m);
                throw new ApplicationException(m);
            }
        }

        /// <summary>
        /// Changes the name of the log file.
        /// </summary>
        /// <param name="appenderName">Name of the appender.</param>
        /// <param name="newFilename">The new filename.</param>
        /// <returns></returns>
        private static bool ChangeLogFileName(string appenderName, string newFilename) {
            // Only an appender whose name equals appenderName exactly and which is a FileAppender
            // is changed. The first such appender is handled, and the method then returns true.
            ILoggerRepository rep = LogManager.GetRepository();
            foreach (IAppender appender in rep.GetAppenders()) {
                if (appender.Name.CompareTo(appenderName) == 0 && appender is FileAppender) {
                    var fileAppender = (FileAppender)appender;
                    var oldFile = fileAppender.File;
                    fileAppender.File = newFilename;
                    // ActivateOptions makes log4net open the new file. Changing File alone would
                    // not redirect output.
                    fileAppender.ActivateOptions();

                    // After switching, the previous file is deleted if the name actually changed
                    // and the file is empty. This clears out files that were opened but never
                    // written to. Delete failures are ignored.
                    var f = new FileInfo(oldFile);
                    if (oldFile != fileAppender.File && f.Length == 0) {
                        try {
                            File.Delete(oldFile);
                        } catch {}
                    }
                    
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the path used by the appender named "FileAppender", or the text "Unknown" when
        /// no such FileAppender exists.
        /// </summary>
        public static string LogFileName {
            get {
                ILoggerRepository rep = LogManager.GetRepository();
                var res = "Unknown";
                foreach (IAppender appender in rep.GetAppenders()) {
                    if (appender.Name.CompareTo("FileAppender") == 0 && appender is FileAppender) {
                        var fileAppender = (FileAppender) appender;
                        res = fileAppender.File;
                        break;
                    }
                }
                return res;
            }
        }

        /// <summary>
        /// Logs the usage information.
        /// </summary>
        public static void Usage()
        {
            AppConfiguration.Log.Error("This script takes one optional parameter\n\n");
            AppConfiguration.Log.Info(
                "Usage: RunPositionsETL [env]\n        Valid environments can be found in App.config in appEnvironments section\n");
        }

        /// <summary>
        /// Static, so it is called on the type rather than an instance. It returns the current
        /// environment element's own text form.
        /// </summary>
        public static string ToString() {
            return  GetEnvironmentSettings().ToString();
        }
    }



    /// <summary>
    /// Configuration collection of per-environment elements, keyed by each element's Name.
    /// AddRemoveClearMap lets a config file use add, remove and clear entries for these elements.
    /// </summary>
    internal class AppEnvironmentSettingsCollection : System.Configuration.ConfigurationElementCollection {
        public override System.Configuration.ConfigurationElementCollectionType CollectionType { 
            get {
                return global::System.Configuration.ConfigurationElementCollectionType.AddRemoveClearMap;
            }
        }
        /// <summary>
        /// The setter removes any element already at the index before inserting the new one at that
        /// same position.
        /// </summary>
        public AppEnvironmentSettingsElement this[int index] { 
            get {
                return (AppEnvironmentSettingsElement) this.BaseGet(index);
            }
            set {
                if ((this.BaseGet(index) != null))
                    this.BaseRemoveAt(index);
                this.BaseAdd(index, value);
            }
        }
        /// <summary>
        /// A linear, case-sensitive scan on Name that returns null when nothing matches.
        /// GetEnvironmentSettings relies on that null to report an unknown environment.
        /// </summary>
        public AppEnvironmentSettingsElement this[string key] {
            get {
                for (var i=0; i < this.Count; i++) 
                    if (this[i].Name == key) 
                        return (AppEnvironmentSettingsElement)this.BaseGet(i);
                return null;
            }
        }
        public void Add(AppEnvironmentSettingsElement element) {
            BaseAdd(element);
        }
        public void Clear() {
            BaseClear();
        }
        /// <summary>
        /// The configuration system calls this to create each element it reads before filling its
        /// properties.
        /// </summary>
        protected override System.Configuration.ConfigurationElement CreateNewElement() {
            return new AppEnvironmentSettingsElement();
        }
        /// <summary>
        /// Name is the map key, and Remove(string) and Remove(element) use it to find entries.
        /// </summary>
        protected override object GetElementKey(System.Configuration.ConfigurationElement element) {
            return ((AppEnvironmentSettingsElement)element).Name;
        }
        public void Remove(AppEnvironmentSettingsElement element) {
            BaseRemove(element.Name);
        }
        public void Remove(string name) {
            BaseRemove(name);
        }
        public void RemoveAt(int index) {
            BaseRemoveAt(index);
        }
    }



}
