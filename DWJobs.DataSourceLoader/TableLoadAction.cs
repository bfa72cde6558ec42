/*
 * Holds one table load's settings as mutable properties, filled by TableActionsParser from a
 * TableAction element. DataSourceType decides which group applies: file settings, SQL connection
 * and query settings, or neither for SourceLoaderDataSource.
 */
using System;
using System.Collections.Generic;

namespace DWJobs.DataSourceLoader
{
    public class TableLoadAction
    {
        public bool Active { get; set; }
        public string DatabaseName { get; set; }
        public string SchemaName { get; set; }
        public string TableName { get; set; }
        public string InputFolderPath { get; set; }
        public bool UseSqlBulkLoad { get; set; }
        public bool UseDirectSql { get; set; }
        public bool PrependRowNumberColumn { get; set; }
        /// <summary>
        /// The start and end dates are kept as unparsed configuration text.
        /// </summary>
        public string StartDate { get; set; }
        public string EndDate { get; set; }
        public string FileNameTemplate { get; set; }
        public string DateKeyColumn { get; set; }
        public string DropFolderPath { get; set; }
        public string ProcessedFolderPath { get; set; }
        public string SsasConnectionString { get; set; }
        /// <summary>
        /// When the parser finds no setting, the value is 0.
        /// </summary>
        public Int32 NumberOfParallelProcesses { get; set; }
        public String FieldDelimiters { get; set; }
        public String RowDelimiters { get; set; }
        public Boolean CsvFile { get; set; }
        public Boolean HasHeaderRow { get; set; }
        public String HeaderRowReplacement { get; set; }
        public Boolean SourceHasAllTargetTableColumnsInTheSameOrder { get; set; }
        public LoaderDataSourceType DataSourceType { get; set; }
        public Boolean ReplaceExisting { get; set; }
        public Boolean TruncateExisting { get; set; }
        public Int32 HeaderLinesToSkip { get; set; }
        public List<FieldTransformation> FieldTransformations { get; set; }
        public List<string> IgnoredInputColumns { get; set; }
        public List<string> IncludedInputColumns { get; set; }
        public List<string> PostEffDateLoadAction { get; set; }
        public List<string> PreLoadAction { get; set; }
        public List<string> PostLoadAction { get; set; }
        public Dictionary<string, string> FieldNameMap { get; set; }
        /// <summary>
        /// Derived, not stored. Because FileDataSource is the enum's zero value, a freshly
        /// constructed instance reports true.
        /// </summary>
        public Boolean HasFlatFileDataSource
        {
            get
            {
                return this.DataSourceType == LoaderDataSourceType.FileDataSource;
            }
        }
        /// <summary>
        /// This is separate from PostLoadAction; TableActionsParser fills only PostLoadAction.
        /// </summary>
        public List<string> PostLoadActions { get; set; }
        public String ConnectionString { get; set; }
        public String Sql { get; set; }
        public Boolean IsStoredProcedure { get; set; }
        public List<ProcParameter> ProcedureParameters { get; set; }
        public String EffectiveDateField { get; set; }

        /// <summary>
        /// The explicit values make FileDataSource the zero value, so it is the default for any
        /// unset DataSourceType.
        /// </summary>
        public enum LoaderDataSourceType
        {
            FileDataSource = 0,
            SqlDataSource = 1,
            SourceLoaderDataSource = 2
        };
    }
}
