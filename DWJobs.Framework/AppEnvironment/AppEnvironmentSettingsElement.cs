/*
 * Reads one set of job settings from the attributes of a configuration XML element, exposing each
 * attribute as a string property whose getter returns the configured value or the declared
 * DefaultValue. Properties that have setters keep overrides in the private explicitValue
 * dictionary, keyed by attribute name. Their getters check that dictionary before the element
 * itself, so client code can replace values at run time without touching the loaded configuration.
 * GetConfigurationProperty applies the same lookup to any attribute by name. ToString uses it to
 * report the name, plus each attribute whose effective value is non-empty and differs from its
 * default.
 */
using System;
using System.Configuration;
using System.Collections.Generic;

namespace DWJobs.Common.AppEnvironment
{
    /// <summary>
    /// All values are strings; numbers, dates and flags are returned unparsed, so converting and
    /// validating them is left to the code that reads them.
    /// </summary>
    internal class AppEnvironmentSettingsElement : ConfigurationElement
    {
        /// <summary>
        /// Read-only and not overridable; ToString prints it in the report header rather than in
        /// the aligned list.
        /// </summary>
        [ConfigurationProperty("name", IsRequired = true, DefaultValue = "No description.")]
        public string Name
        {
            get { return (string)this["name"]; }
        }

        [ConfigurationProperty("jobType", IsRequired = true, DefaultValue = "Error. No jobType specified.")]
        public string JobType
        {
            // An override wins whenever its key exists, even if it was set to null or an empty
            // string. Entries are never removed, so the configured value cannot be restored on
            // this instance once a setter has run.
            get { return explicitValue.ContainsKey("jobType") ? explicitValue["jobType"] : (string)this["jobType"]; }
            // Writes only to explicitValue and leaves the element's own attribute value unchanged;
            // the key must equal the attribute name so GetConfigurationProperty and ToString also
            // see the override.
            set { explicitValue["jobType"] = value; }
        }

        [ConfigurationProperty("description", IsRequired = true, DefaultValue = "No description.")]
        public string Description
        {
            get { return (string)this["description"]; }
        }

        [ConfigurationProperty("mailToList", IsRequired = false, DefaultValue = "")]
        public string MailToList
        {
            // Overridable like JobType; setting it to "" keeps an override in place, and ToString
            // then omits this entry because the value is empty.
            get { return explicitValue.ContainsKey("mailToList") ? explicitValue["mailToList"] : (string)this["mailToList"]; }
            set { explicitValue["mailToList"] = value; }
        }

        /// <summary>
        /// Properties without a setter can never gain an explicitValue entry, so their getters read
        /// the element directly and GetConfigurationProperty returns the same result for them.
        /// </summary>
        [ConfigurationProperty("logFileDir", IsRequired = false, DefaultValue = "No description.")]
        public string LogFileDir
        {
            get { return (string)this["logFileDir"]; }
        }

        [ConfigurationProperty("dimServerName", IsRequired = false, DefaultValue = "")]
        public string DimServerName
        {
            get { return (string)this["dimServerName"]; }
        }

        /// <summary>
        /// The default is returned exactly as declared, leading space included, and ToString's
        /// default comparison is an exact string match.
        /// </summary>
        [ConfigurationProperty("dimDBName", IsRequired = false, DefaultValue = " Dimension Authority Prod")]
        public string DimDBName
        {
            get { return (string)this["dimDBName"]; }
        }

        [ConfigurationProperty("sourceServerName", IsRequired = false, DefaultValue = "")]
        public string SourceServerName
        {
            get { return (string)this["sourceServerName"]; }
        }

        [ConfigurationProperty("sourceDBName", IsRequired = false, DefaultValue = "")]
        public string SourceDBName
        {
            get { return (string)this["sourceDBName"]; }
        }

        [ConfigurationProperty("dimAuthorityServerName", IsRequired = false, DefaultValue = "")]
        public string DimAuthorityServerName
        {
            get { return (string)this["dimAuthorityServerName"]; }
        }

        [ConfigurationProperty("dimAuthorityDBName", IsRequired = false, DefaultValue = "")]
        public string DimAuthorityDBName
        {
            get { return (string)this["dimAuthorityDBName"]; }
        }

        /// <summary>
        /// The empty default means an unset count reaches callers as an empty string rather than as
        /// a number.
        /// </summary>
        [ConfigurationProperty("numberOfParallelProcesses", IsRequired = false, DefaultValue = "")]
        public string NumberOfParallelProcesses
        {
            get { return explicitValue.ContainsKey("numberOfParallelProcesses") ? explicitValue["numberOfParallelProcesses"] : (string)this["numberOfParallelProcesses"]; }
            set { explicitValue["numberOfParallelProcesses"] = value; }
        }

        [ConfigurationProperty("ssasGoBackDaysForStartDateToLoad", IsRequired = false, DefaultValue = "0")]
        public string SSASGoBackDaysForStartDateToLoad
        {
            get { return explicitValue.ContainsKey("ssasGoBackDaysForStartDateToLoad") ? explicitValue["ssasGoBackDaysForStartDateToLoad"] : (string)this["ssasGoBackDaysForStartDateToLoad"]; }
            set { explicitValue["ssasGoBackDaysForStartDateToLoad"] = value; }
        }

        [ConfigurationProperty("ssasMaxParallel", IsRequired = false, DefaultValue = "0")]
        public string SSASMaxParallel
        {
            get { return explicitValue.ContainsKey("ssasMaxParallel") ? explicitValue["ssasMaxParallel"] : (string)this["ssasMaxParallel"]; }
            set { explicitValue["ssasMaxParallel"] = value; }
        }

        /// <summary>
        /// The timeout default is the string "60", and callers receive it as text to convert
        /// themselves.
        /// </summary>
        [ConfigurationProperty("timeoutMinutesOnParallelProcesses", IsRequired = false, DefaultValue = "60")]
        public string TimeoutMinutesOnParallelProcesses
        {
            get { return explicitValue.ContainsKey("timeoutMinutesOnParallelProcesses") ? explicitValue["timeoutMinutesOnParallelProcesses"] : (string)this["timeoutMinutesOnParallelProcesses"]; }
            set { explicitValue["timeoutMinutesOnParallelProcesses"] = value; }
        }

        /// <summary>
        /// For example, "0.01" equals the default and is not printed by ToString, while "0.010" is
        /// printed even though it is numerically the same.
        /// </summary>
        [ConfigurationProperty("floatCompareTheshold", IsRequired = false, DefaultValue = "0.01")]
        public string FloatCompareTheshold
        {
            get { return explicitValue.ContainsKey("floatCompareTheshold") ? explicitValue["floatCompareTheshold"] : (string)this["floatCompareTheshold"]; }
            set { explicitValue["floatCompareTheshold"] = value; }
        }

        [ConfigurationProperty("goBackDaysForStartDateToLoad", IsRequired = false, DefaultValue = "0")]
        public string GoBackDaysForStartDateToLoad
        {
            get { return explicitValue.ContainsKey("goBackDaysForStartDateToLoad") ? explicitValue["goBackDaysForStartDateToLoad"] : (string)this["goBackDaysForStartDateToLoad"]; }
            set { explicitValue["goBackDaysForStartDateToLoad"] = value; }
        }

        /// <summary>
        /// The C# name IsInitialLoad differs from the attribute name; the explicitValue key and
        /// GetConfigurationProperty both use "initialLoad", not the property name.
        /// </summary>
        [ConfigurationProperty("initialLoad", IsRequired = false, DefaultValue = "")]
        public string IsInitialLoad
        {
            get { return explicitValue.ContainsKey("initialLoad") ? explicitValue["initialLoad"] : (string)this["initialLoad"]; }
            set { explicitValue["initialLoad"] = value; }
        }

        [ConfigurationProperty("nonInitialFullLoad", IsRequired = false, DefaultValue = "")]
        public string IsNonInitialFullLoad
        {
            get { return explicitValue.ContainsKey("nonInitialFullLoad") ? explicitValue["nonInitialFullLoad"] : (string)this["nonInitialFullLoad"]; }
            set { explicitValue["nonInitialFullLoad"] = value; }
        }

        [ConfigurationProperty("startDateToLoad", IsRequired = false, DefaultValue = "")]
        public string StartDateToLoad
        {
            // Dates are kept as unparsed strings with an empty default. The start and end
            // overrides are independent, so nothing here checks that one comes before the other.
            get { return explicitValue.ContainsKey("startDateToLoad") ? explicitValue["startDateToLoad"] : (string)this["startDateToLoad"]; }
            set { explicitValue["startDateToLoad"] = value; }
        }

        [ConfigurationProperty("ssasStartDateToLoad", IsRequired = false, DefaultValue = "")]
        public string SSASStartDateToLoad
        {
            get { return explicitValue.ContainsKey("ssasStartDateToLoad") ? explicitValue["ssasStartDateToLoad"] : (string)this["ssasStartDateToLoad"]; }
            set { explicitValue["ssasStartDateToLoad"] = value; }
        }

        [ConfigurationProperty("dimStartDateToLoad", IsRequired = false, DefaultValue = "")]
        public string DIMStartDateToLoad
        {
            get { return explicitValue.ContainsKey("dimStartDateToLoad") ? explicitValue["dimStartDateToLoad"] : (string)this["dimStartDateToLoad"]; }
            set { explicitValue["dimStartDateToLoad"] = value; }
        }

        [ConfigurationProperty("endDateToLoad", IsRequired = false, DefaultValue = "")]
        public string EndDateToLoad
        {
            get { return explicitValue.ContainsKey("endDateToLoad") ? explicitValue["endDateToLoad"] : (string)this["endDateToLoad"]; }
            set { explicitValue["endDateToLoad"] = value; }
        }

        [ConfigurationProperty("cubeXmla", IsRequired = false, DefaultValue = "")]
        public string CubeXmla
        {
            get { return (string)this["cubeXmla"]; }
        }

        /// <summary>
        /// Defaults to "N", so ToString lists it only when it is configured to something else.
        /// </summary>
        [ConfigurationProperty("factAdjustmentsLoad", IsRequired = false, DefaultValue = "N")]
        public string FactAdjustmentsLoad
        {
            get { return (string)this["factAdjustmentsLoad"]; }
        }

        /// <summary>
        /// A null DefaultValue makes the getter return null when the attribute is absent; ToString
        /// compares a null default as an empty string and skips null values anyway.
        /// </summary>
        [ConfigurationProperty("dimensionAuthorityDBConnectionString", IsRequired = false, DefaultValue = null)]
        public string DimensionAuthorityDBConnectionString
        {
            get { return (string)this["dimensionAuthorityDBConnectionString"]; }
        }

        [ConfigurationProperty("reportingDBConnectionString", IsRequired = false, DefaultValue = null)]
        public string ReportingDBConnectionString
        {
            get { return (string)this["reportingDBConnectionString"]; }
        }

        [ConfigurationProperty("destDBConnectionString", IsRequired = false, DefaultValue = null)]
        public string DestDBConnectionString
        {
            get { return (string)this["destDBConnectionString"]; }
        }

        [ConfigurationProperty("debug", IsRequired = false, DefaultValue = "N")]
        public string Debug
        {
            // Keeps only the first character: "Yes" gives "Y", and Math.Min lets an empty value
            // yield "" instead of making Substring throw. GetConfigurationProperty("debug") and
            // ToString bypass this trimming and see the full configured text.
            get { return ((string)this["debug"]).Substring(0, Math.Min(1, ((string)this["debug"]).Length)); }
        }

        [ConfigurationProperty("dwDBConnectionString", IsRequired = false, DefaultValue = null)]
        public string DWDBConnectionString
        {
            get { return (string)this["dwDBConnectionString"]; }
        }

        [ConfigurationProperty("ssasSourceDBConnectionString", IsRequired = false, DefaultValue = null)]
        public string SSASSourceDBConnectionString
        {
            get { return (string)this["ssasSourceDBConnectionString"]; }
        }

        [ConfigurationProperty("ssasDestDBConnectionString", IsRequired = false, DefaultValue = null)]
        public string ssasDestDBConnectionString
        {
            get { return (string)this["ssasDestDBConnectionString"]; }
        }

        [ConfigurationProperty("ssasServerName", IsRequired = false, DefaultValue = "")]
        public string SSASServerName
        {
            // Among the SSAS settings, this one can be overridden, while the processing, source
            // and target server names below are read-only.
            get { return explicitValue.ContainsKey("ssasServerName") ? explicitValue["ssasServerName"] : (string)this["ssasServerName"]; }
            set { explicitValue["ssasServerName"] = value; }
        }

        [ConfigurationProperty("ssasProcessingServerName", IsRequired = false, DefaultValue = "")]
        public string SSASProcessingServerName
        {
            get { return (string)this["ssasProcessingServerName"]; }
        }

        [ConfigurationProperty("sourceSsasServerName", IsRequired = false, DefaultValue = "")]
        public string SourceSSASServerName
        {
            get { return (string)this["sourceSsasServerName"]; }
        }

        [ConfigurationProperty("targetSsasServerName", IsRequired = false, DefaultValue = "")]
        public string TargetSSASServerName
        {
            get { return (string)this["targetSsasServerName"]; }
        }

        [ConfigurationProperty("ssasDBName", IsRequired = false, DefaultValue = "")]
        public string SSASDBName
        {
            get { return explicitValue.ContainsKey("ssasDBName") ? explicitValue["ssasDBName"] : (string)this["ssasDBName"]; }
            set { explicitValue["ssasDBName"] = value; }
        }

        [ConfigurationProperty("maxDatesToLoad", IsRequired = false, DefaultValue = "")]
        public string MaxDatesToLoad
        {
            get { return (string)this["maxDatesToLoad"]; }
        }

        [ConfigurationProperty("cubePermissionsConfiguration", IsRequired = false, DefaultValue = "")]
        public string CubePermissionsConfiguration
        {
            get { return (string)this["cubePermissionsConfiguration"]; }
        }

        [ConfigurationProperty("sourceSsasDBName", IsRequired = false, DefaultValue = "")]
        public string SourceSSASDBName
        {
            get { return (string)this["sourceSsasDBName"]; }
        }

        [ConfigurationProperty("targetSsasDBName", IsRequired = false, DefaultValue = "")]
        public string TargetSSASDBName
        {
            get { return (string)this["targetSsasDBName"]; }
        }

        [ConfigurationProperty("sourceSsasCubeName", IsRequired = false, DefaultValue = "")]
        public string SourceSSASCubeName
        {
            get { return (string)this["sourceSsasCubeName"]; }
        }

        [ConfigurationProperty("targetSsasCubeName", IsRequired = false, DefaultValue = "")]
        public string TargetSSASCubeName
        {
            get { return (string)this["targetSsasCubeName"]; }
        }

        /// <summary>
        /// Keyed as "ssasFullLoad" in explicitValue, matching the attribute rather than the
        /// IsSSASFullLoad property name.
        /// </summary>
        [ConfigurationProperty("ssasFullLoad", IsRequired = false, DefaultValue = "")]
        public string IsSSASFullLoad
        {
            get { return explicitValue.ContainsKey("ssasFullLoad") ? explicitValue["ssasFullLoad"] : (string)this["ssasFullLoad"]; }
            set { explicitValue["ssasFullLoad"] = value; }
        }

        [ConfigurationProperty("ssasLoadCalculations", IsRequired = false, DefaultValue = "")]
        public string IsSSASLoadCalculations
        {
            get { return (string)this["ssasLoadCalculations"]; }
        }

        /// <summary>
        /// Several provider, directory and connection settings default to the placeholder text
        /// shown; ToString treats a value equal to it as a default and omits it.
        /// </summary>
        [ConfigurationProperty("dbProviderName", IsRequired = false, DefaultValue = "No description.")]
        public string DBProviderName
        {
            get { return (string)this["dbProviderName"]; }
        }

        [ConfigurationProperty("processedFilesDir", IsRequired = false, DefaultValue = "No description.")]
        public string ProcessedFilesDir
        {
            get { return (string)this["processedFilesDir"]; }
        }

        [ConfigurationProperty("sparDBConnectionString", IsRequired = false, DefaultValue = "No description.")]
        public string SparDBConnectionString
        {
            get { return (string)this["sparDBConnectionString"]; }
        }

        [ConfigurationProperty("sourceFilesDir", IsRequired = false, DefaultValue = null)]
        public string SourceFilesDir
        {
            get { return (string)this["sourceFilesDir"]; }
        }

        [ConfigurationProperty("inputFile", IsRequired = false, DefaultValue = null)]
        public string InputFile
        {
            get { return (string)this["inputFile"]; }
        }

        [ConfigurationProperty("inputConfigFile", IsRequired = false, DefaultValue = null)]
        public string InputConfigFile
        {
            get { return (string)this["inputConfigFile"]; }
        }

        [ConfigurationProperty("outputDir", IsRequired = false, DefaultValue = null)]
        public string OutputDir
        {
            get { return (string)this["outputDir"]; }
        }

        [ConfigurationProperty("dbImportFilesDir", IsRequired = false, DefaultValue = "No description.")]
        public string DbImportFilesDir
        {
            get { return (string)this["dbImportFilesDir"]; }
        }

        [ConfigurationProperty("dbImportFilesShareOrExternalDir", IsRequired = false, DefaultValue = "No description.")]
        public string DbImportFilesShareOrExternalDir
        {
            get { return (string)this["dbImportFilesShareOrExternalDir"]; }
        }

        /// <summary>
        /// Get a configuration property provided its name.
        /// Will first search for it in the "explicitValue" and then in the ConfigurationElement itself.
        /// This allow the retrieval of values overidden by the client application through the Add method.
        /// </summary>
        /// <param name="propertyName"></param>
        /// <returns>Property Value</returns>
        public string GetConfigurationProperty(string propertyName)
        {
            // Takes the attribute name (for example "jobType"), not the C# property name, because
            // both the override dictionary and the element indexer are keyed that way.
            return explicitValue.ContainsKey(propertyName) ? explicitValue[propertyName] : (string)this[propertyName];
        }

        /// <summary>
        /// Created with each element instance, so overrides are per instance. It only grows, since
        /// nothing here removes entries.
        /// </summary>
        private Dictionary<string, string> explicitValue = new Dictionary<string, string>();

        /// <summary>
        /// Returns a list of configuration values that differ from their default value, either because they were
        /// set in the application.config or overriden by the client code.
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // Starts the report with the effective name and a blank line; the loop below skips
            // "name" so it appears only once.
            string s = "Configuration name " + GetConfigurationProperty("name") + "\r\n\r\n";

            // Tracks the longest listed attribute name so that values line up in one column.
            var maxPropertyLength = 0;
            var properties = new Dictionary<string, string>();

            // Properties holds each declared ConfigurationProperty of this element, including
            // read-only ones, so the report covers all attributes.
            foreach (ConfigurationProperty p in Properties)
                if (p != null)
                {
                    if (p.Name == "name") continue; //The name is already printed.
                    // Lists a property only when its effective value, overrides included, is
                    // non-empty and differs from the default's string form, with a null default
                    // compared as "". For example, timeoutMinutesOnParallelProcesses set to "30"
                    // is listed, an unset mailToList ("") is skipped, and jobType changed through
                    // its setter shows the overridden value.
                    if (!string.IsNullOrEmpty(GetConfigurationProperty(p.Name)) && GetConfigurationProperty(p.Name) != (p.DefaultValue == null ? "" : p.DefaultValue.ToString()))
                    {
                        maxPropertyLength = Math.Max(maxPropertyLength, p.Name.Length);
                        // Property names are unique within Properties, so Add cannot hit a
                        // duplicate key.
                        properties.Add(p.Name, GetConfigurationProperty(p.Name));
                    }
                }

            // Pads each name to the widest one. With jobType (7 characters) and
            // timeoutMinutesOnParallelProcesses (33) listed, jobType gets 26 spaces, giving a tab,
            // "jobType", 26 spaces, " : ", the value and CRLF.
            foreach (var kvp in properties)
                s += string.Format("\t{0}{1} : {2}\r\n", kvp.Key, new string(' ', maxPropertyLength - kvp.Key.Length), kvp.Value);

            // When nothing differs from its default, only the header is returned.
            return s;
        }
    }
}
