/*
 * Reads an XML configuration file and turns each TableAction element into a TableLoadAction,
 * returning only the entries marked active. LoadConfigurationDocument loads the whole document,
 * takes the namespace from the root element, and hands each TableAction element to
 * ElementToTableLoadAction. That method first sets defaults, then overrides them from whichever
 * child elements are present. The DataSource section is applied after most other settings, so
 * file-source values replace any top-level CsvFile, HasHeaderRow, delimiter and header-skip values
 * read earlier.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using DWJobs.Common;

namespace DWJobs.DataSourceLoader
{
    public static class TableActionsParser
    {
        public static IEnumerable<TableLoadAction> LoadConfigurationDocument(string strFilePath)
        {
            // DTDs are parsed, but the null resolver means external DTDs and entities are never
            // fetched. Whitespace-only nodes are dropped.
            XmlReaderSettings settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Parse,
                XmlResolver = null,
                IgnoreWhitespace = true
            };
            XDocument xmlDoc;
            // The reader is disposed once loading finishes; after that, all work runs on the
            // in-memory XDocument.
            using (XmlReader reader = XmlReader.Create(strFilePath, settings))
                xmlDoc = XDocument.Load(reader);
            // The root's namespace is reused for every element lookup, so names match whatever
            // default namespace the file declares. A document with no namespace gives the empty
            // namespace, and plain names match.
            XNamespace ns = xmlDoc.Root.Name.Namespace;

            // Descendants finds TableActions containers at any depth, and all of them are
            // combined.
            IEnumerable<XElement> xelTableActions = xmlDoc.Root.Descendants(ns + "TableActions");

            // Only direct TableAction children of those containers are taken, in document order.
            IEnumerable<XElement> xelTableActionsList = xelTableActions.Elements(ns + "TableAction");

            // Foreach element item in XELement
            IEnumerable<TableLoadAction> tableActions = from xel in xelTableActionsList select ElementToTableLoadAction(ns, xel);

            // The query is deferred, so nothing is converted until the caller enumerates it, and
            // each new enumeration builds fresh objects. Filtering happens after conversion, so a
            // malformed but inactive TableAction still throws.
            return tableActions.Where(
                  tla => tla.Active
               );
        }

        /// <summary>
        /// Active, SchemaName, TableName and DataSource are required: a missing element makes the
        /// Element(...) call return null and the next member access throw NullReferenceException.
        /// Each bool.Parse accepts only "true" or "false", ignoring case, and throws
        /// FormatException on anything else.
        /// </summary>
        private static TableLoadAction ElementToTableLoadAction(XNamespace ns, XElement xel)
        {
            // Defaults are set here and overridden below. The list properties start empty, but
            // FieldTransformations and ProcedureParameters stay null unless their sections exist.
            // The default delimiters are "|" for fields and CR LF for rows.
            TableLoadAction tla = new TableLoadAction
            {
                Active = bool.Parse(xel.Element(ns + "Active").Attribute("value").Value),
                PreLoadAction = new List<string>(),
                DateKeyColumn = (xel.Element(ns + "DateKeyColumn") != null ? xel.Element(ns + "DateKeyColumn").Attribute("value").Value : string.Empty),
                SchemaName = xel.Element(ns + "SchemaName").Attribute("value").Value,
                TableName = xel.Element(ns + "TableName").Attribute("value").Value,
                FieldTransformations = null,
                IgnoredInputColumns = new List<string>(),
                IncludedInputColumns = new List<string>(),
                PostEffDateLoadAction = new List<string>(),
                PostLoadAction = new List<string>(),
                ProcedureParameters = null,
                ReplaceExisting = false,
                TruncateExisting = false,
                SourceHasAllTargetTableColumnsInTheSameOrder = false,
                IsStoredProcedure = false,
                HeaderLinesToSkip = 0,
                UseSqlBulkLoad = false,
                UseDirectSql = false,
                PrependRowNumberColumn = false,
                DataSourceType = TableLoadAction.LoaderDataSourceType.FileDataSource,
                NumberOfParallelProcesses = 0,                

                FieldDelimiters = "|",
                RowDelimiters = "\r\n"
            };

            // Each ExecuteSQL value attribute is appended in document order. A present but empty
            // container leaves the list empty.
            if (xel.Element(ns + "PreLoadAction") != null)
            {
                var exelExecuteSQLs = from xelExecutesSQL in xel.Element(ns + "PreLoadAction").Elements(ns + "ExecuteSQL")
                                      select xelExecutesSQL.Attribute("value").Value;

                tla.PreLoadAction.AddRange(exelExecuteSQLs);
            }
            // StartDate and EndDate are stored as raw strings; no date parsing happens here.
            if (xel.Element(ns + "StartDate") != null)
                tla.StartDate = xel.Element(ns + "StartDate").Attribute("value").Value;
            if (xel.Element(ns + "EndDate") != null)
                tla.EndDate = xel.Element(ns + "EndDate").Attribute("value").Value;
            if (xel.Element(ns + "EffectiveDateField") != null)
                tla.EffectiveDateField = xel.Element(ns + "EffectiveDateField").Attribute("value").Value;
            if (xel.Element(ns + "FieldDelimiters") != null)
                tla.FieldDelimiters = xel.Element(ns + "FieldDelimiters").Attribute("value").Value;
            if (xel.Element(ns + "RowDelimiters") != null)
                tla.RowDelimiters = xel.Element(ns + "RowDelimiters").Attribute("value").Value;
            // CsvFile must be read before HeaderLinesToSkip below, because it decides the default
            // header skip.
            if (xel.Element(ns + "CsvFile") != null)
                tla.CsvFile = bool.Parse(xel.Element(ns + "CsvFile").Attribute("value").Value);
            if (xel.Element(ns + "HasHeaderRow") != null)
                tla.HasHeaderRow = bool.Parse(xel.Element(ns + "HasHeaderRow").Attribute("value").Value); 
            // An explicit HeaderLinesToSkip wins. Otherwise a CSV file skips 1 line, and a non-CSV
            // file keeps 0.
            if (xel.Element(ns + "HeaderLinesToSkip") != null)
                tla.HeaderLinesToSkip = int.Parse(xel.Element(ns + "HeaderLinesToSkip").Attribute("value").Value);
            else if (tla.CsvFile)
                tla.HeaderLinesToSkip = 1;

            if (xel.Element(ns + "DropFolderPath") != null)
                tla.DropFolderPath = xel.Element(ns + "DropFolderPath").Attribute("value").Value;
            if (xel.Element(ns + "ProcessedFolderPath") != null)
                tla.ProcessedFolderPath = xel.Element(ns + "ProcessedFolderPath").Attribute("value").Value;
            if (xel.Element(ns + "SsasConnectionString") != null)
                tla.SsasConnectionString = xel.Element(ns + "SsasConnectionString").Attribute("value").Value;            
            // int.Parse throws on non-numeric text. When the element is absent, the value stays 0.
            if (xel.Element(ns + "NumberOfParallelProcesses") != null)
                tla.NumberOfParallelProcesses = int.Parse(xel.Element(ns + "NumberOfParallelProcesses").Attribute("value").Value);

            if (xel.Element(ns + "ReplaceExisting") != null)
                tla.ReplaceExisting = bool.Parse(xel.Element(ns + "ReplaceExisting").Attribute("value").Value);
            if (xel.Element(ns + "TruncateExisting") != null)
                tla.TruncateExisting = bool.Parse(xel.Element(ns + "TruncateExisting").Attribute("value").Value);
            // Each FieldTransformation needs all four attributes, or building it throws. A present
            // but empty container gives an empty list rather than null.
            if (xel.Element(ns + "FieldTransformations") != null)
            {
                var fieldTransformations = from fieldTransformation in xel.Element(ns + "FieldTransformations").Elements(ns + "FieldTransformation")
                                           select new FieldTransformation(fieldTransformation.Attribute("FieldName").Value, fieldTransformation.Attribute("TransformType").Value, fieldTransformation.Attribute("TransformFrom").Value, fieldTransformation.Attribute("TransformTo").Value);
                tla.FieldTransformations = new List<FieldTransformation>(fieldTransformations);
            }
            if (xel.Element(ns + "IgnoredInputColumns") != null)
            {
                var exelIgnoredCols = from xelIgnored in xel.Element(ns + "IgnoredInputColumns").Elements(ns + "IgnoredColumn")
                                      select xelIgnored.Attribute("value").Value;
                tla.IgnoredInputColumns.AddRange(exelIgnoredCols);
            }
            if (xel.Element(ns + "IncludedInputColumns") != null)
            {
                var exelIncludeCols = from xelIncluded in xel.Element(ns + "IncludedInputColumns").Elements(ns + "IncludedColumn")
                                      select xelIncluded.Attribute("value").Value;
                tla.IncludedInputColumns.AddRange(exelIncludeCols);
            }
            if (xel.Element(ns + "PostEffDateLoadAction") != null)
            {
                var exelEffDateExecuteSQLs = from xelExecuteEffDatesSQL in xel.Element(ns + "PostEffDateLoadAction").Elements(ns + "ExecuteSQL")
                                             select xelExecuteEffDatesSQL.Attribute("value").Value;
                tla.PostEffDateLoadAction.AddRange(exelEffDateExecuteSQLs);
            }
            if (xel.Element(ns + "PostLoadAction") != null)
            {
                var exelExecuteSQLs = from xelExecutesSQL in xel.Element(ns + "PostLoadAction").Elements(ns + "ExecuteSQL")
                                      select xelExecutesSQL.Attribute("value").Value;
                tla.PostLoadAction.AddRange(exelExecuteSQLs);
            }

            // The three source kinds are tested in order, and the first one present wins. If none
            // matches, DataSourceType keeps its FileDataSource default, but none of the file
            // settings are read.
            XElement xelDataSource = xel.Element(ns + "DataSource");
            if (xelDataSource.Element(ns + "FileDataSource") != null)
            {
                tla.DataSourceType = TableLoadAction.LoaderDataSourceType.FileDataSource;

                XElement xelFileDataSourceConfiguration = xelDataSource.Element(ns + "FileDataSource");
                // CsvFile, FileNameTemplate, InputFolderPath and HasHeaderRow are mandatory here,
                // and they overwrite any top-level CsvFile and HasHeaderRow values.
                tla.CsvFile = bool.Parse(xelFileDataSourceConfiguration.Element(ns + "CsvFile").Attribute("value").Value);
                tla.FileNameTemplate = xelFileDataSourceConfiguration.Element(ns + "FileNameTemplate").Attribute("value").Value;
                tla.InputFolderPath = xelFileDataSourceConfiguration.Element(ns + "InputFolderPath").Attribute("value").Value;
                tla.HasHeaderRow = bool.Parse(xelFileDataSourceConfiguration.Element(ns + "HasHeaderRow").Attribute("value").Value);

                // Delimiters given inside FileDataSource replace top-level or default ones; absent
                // ones keep the earlier value.
                if (xelFileDataSourceConfiguration.Element(ns + "FieldDelimiters") != null)
                    tla.FieldDelimiters = xelFileDataSourceConfiguration.Element(ns + "FieldDelimiters").Attribute("value").Value;

                if (xelFileDataSourceConfiguration.Element(ns + "RowDelimiters") != null)
                    tla.RowDelimiters = xelFileDataSourceConfiguration.Element(ns + "RowDelimiters").Attribute("value").Value;

                // This recomputes the header skip. For example, a top-level HeaderLinesToSkip of 3
                // with CsvFile true here and no inner HeaderLinesToSkip ends up as 1; with CsvFile
                // false it stays 3.
                if (xelFileDataSourceConfiguration.Element(ns + "HeaderLinesToSkip") != null)
                    tla.HeaderLinesToSkip = int.Parse(xelFileDataSourceConfiguration.Element(ns + "HeaderLinesToSkip").Attribute("value").Value);
                else if (tla.CsvFile)
                    tla.HeaderLinesToSkip = 1;
            }
            else if (xelDataSource.Element(ns + "SqlDataSource") != null)
            {
                // Every SQL setting is optional; absent ones keep null or false.
                tla.DataSourceType = TableLoadAction.LoaderDataSourceType.SqlDataSource;
                XElement xelSqlDataSourceConfiguration = xelDataSource.Element(ns + "SqlDataSource");
                if (xelSqlDataSourceConfiguration.Element(ns + "ConnectionString") != null)
                    tla.ConnectionString = xelSqlDataSourceConfiguration.Element(ns + "ConnectionString").Attribute("value").Value;
                if (xelSqlDataSourceConfiguration.Element(ns + "Sql") != null)
                    tla.Sql = xelSqlDataSourceConfiguration.Element(ns + "Sql").Attribute("value").Value;
                if (xelSqlDataSourceConfiguration.Element(ns + "IsStoredProcedure") != null)
                    tla.IsStoredProcedure = bool.Parse(xelSqlDataSourceConfiguration.Element(ns + "IsStoredProcedure").Attribute("value").Value);
                if (xelSqlDataSourceConfiguration.Element(ns + "ProcParameters") != null)
                {
                    // Each ProcParameter needs Name, Type and Value attributes (capital V, unlike
                    // the lowercase value used elsewhere), or building it throws.
                    var exelProcParams = from procParam in xelSqlDataSourceConfiguration.Element(ns + "ProcParameters").Elements(ns + "ProcParameter")
                                         select new ProcParameter(procParam.Attribute("Name").Value, procParam.Attribute("Type").Value, procParam.Attribute("Value").Value);

                    tla.ProcedureParameters = new List<ProcParameter>(exelProcParams);
                }
            }
            else if (xelDataSource.Element(ns + "SourceLoaderDataSource") != null)
            {
                // Only the type is recorded; no further configuration is read for this source
                // kind.
                tla.DataSourceType = TableLoadAction.LoaderDataSourceType.SourceLoaderDataSource;
            }
            // These settings are read after the data source section, so the chosen source kind
            // never overrides them.
            if (xel.Element(ns + "HeaderRowReplacement") != null)
                tla.HeaderRowReplacement = xel.Element(ns + "HeaderRowReplacement").Attribute("value").Value;
            if (xel.Element(ns + "SourceHasAllTargetTableColumnsInTheSameOrder") != null)
                tla.SourceHasAllTargetTableColumnsInTheSameOrder = bool.Parse(xel.Element(ns + "SourceHasAllTargetTableColumnsInTheSameOrder").Attribute("value").Value);
            if (xel.Element(ns + "UseSqlBulkLoad") != null)
                tla.UseSqlBulkLoad = bool.Parse(xel.Element(ns + "UseSqlBulkLoad").Attribute("value").Value);
            if (xel.Element(ns + "UseDirectSql") != null)
                tla.UseDirectSql = bool.Parse(xel.Element(ns + "UseDirectSql").Attribute("value").Value);
            if (xel.Element(ns + "PrependRowNumberColumn") != null)
                tla.PrependRowNumberColumn = bool.Parse(xel.Element(ns + "PrependRowNumberColumn").Attribute("value").Value);

            return tla;
        }

    }
}
