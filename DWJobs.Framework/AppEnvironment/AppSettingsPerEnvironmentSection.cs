/*
 * Defines the configuration section, obtained through Current from the application configuration
 * under the name appSettingsPerEnvironment, that holds a defaultEnvironment string and a
 * collection of per-environment settings entries.
 */
using System.Configuration;

namespace DWJobs.Common.AppEnvironment
{
    internal class AppSettingsPerEnvironmentSection : ConfigurationSection
    {
        public AppSettingsPerEnvironmentSection()
        {
            // Registers the shared static defaultEnvironment property, required and defaulting to
            // "DEFAULT", so the indexer can read and write it.
            Properties.Add(defaultEnvironment);
        }

        private static ConfigurationProperty defaultEnvironment = new ConfigurationProperty("defaultEnvironment", typeof(string), "DEFAULT", ConfigurationPropertyOptions.IsRequired);
        [StringValidator(MaxLength = 30, MinLength = 1, InvalidCharacters = @"!@#$%^&*()_-=+\|/?<>")]
        public string DefaultEnvironment
        {
            get {return (string)this["defaultEnvironment"]; }
            set { this["defaultEnvironment"] = value; }
        }

        public static AppSettingsPerEnvironmentSection Current
        {
            get
            {
                // GetSection yields null when no such section is declared, and the cast then
                // passes null through.
                return (AppSettingsPerEnvironmentSection)ConfigurationManager.GetSection("appSettingsPerEnvironment");
            }
        }

        /// <summary>
        /// Sets the XML element names used to add, clear and remove entries in this collection.
        /// </summary>
        [ConfigurationProperty("appEnvironments", IsDefaultCollection=false)]
        [ConfigurationCollection(typeof(AppEnvironmentSettingsCollection), AddItemName = "addEnvironmentSettings", ClearItemsName = "clearEnvironmentSettings", RemoveItemName = "removeEnvironmentSettings")]
        public AppEnvironmentSettingsCollection AppEnvironmentSettings
        {
            get { return this["appEnvironments"] as AppEnvironmentSettingsCollection; }
        }
    }
}
