/*
 * Wraps calls into a SQL Server staging database. Each public method opens its own SqlConnection
 * and builds a command with a @Retval return-value parameter. It runs the command with no timeout
 * and throws ApplicationException when the return code is not zero. The fixed procedures (file
 * load, post-load processing, next date to load, statistics) use the constructor's connection
 * string. The ExecuteStoredProcedure family runs caller-supplied SQL against a caller-supplied
 * connection string and can write the result set to a file. InfoMessageHandler is attached to
 * every connection, so server PRINT output is either logged or collected in printText, which error
 * logs quote.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;

using log4net;
using DWJobs.Common;

namespace DWJobs.DataSourceLoader
{
    /// <summary>
    /// Holds the settings shared by every call and the PRINT-text buffer. No connection outlives a
    /// call. Because printText is instance state that is cleared at the start of each call, one
    /// instance should run one call at a time for the PRINT text in error logs to match the failing
    /// call.
    /// </summary>
    public class StagingDatabase
    {
        /// <summary>
        /// Used by every method except the ExecuteStoredProcedure family, whose own
        /// connectionString parameter hides this field inside those methods.
        /// </summary>
        private readonly string connectionString;
        private string providerName;
        private string debug;
        /// <summary>
        /// Dereferenced without a null check in every public method, so a logger is required in
        /// practice; only InfoMessageHandler tests it for null.
        /// </summary>
        private readonly ILog log;
        /// <summary>
        /// Receives server PRINT and info messages only when log is null. Each method except
        /// UpdateStatisticsInStaging resets it to empty just before running its command, and the
        /// SqlException log entries include it.
        /// </summary>
        private string printText;

        //Return values for SPs that return a result to be used by .Net (vs. output parameters)
        //Mirrors the Retval parameter used by the SPs
        private const int RESULT_SUCCESS = 0;

        /// <summary>
        /// Only stores the arguments; nothing connects here, so a bad connection string first fails
        /// when a method calls Open.
        /// </summary>
        public StagingDatabase(string connectionString, string providerName, ILog log, string debug)
        {
            this.connectionString = connectionString;
            this.providerName = providerName;
            this.log = log;
            this.debug = debug;
        }

        /// <summary>
        /// Runs [gen].[Load Data Source] once for one data file and effective date. Optional
        /// strings that are null or empty go to the procedure as SQL NULL, and a missing
        /// effectiveDate also becomes NULL. Schema, table name and debug are passed as given, and
        /// both booleans are sent as 1 or 0. A zero return code makes the method return an empty
        /// string; any other code, or a SqlException, ends in an exception.
        /// </summary>
        public string ProcessFile(string dataFilePath, string insertStatements, string dataFileColumnList, string dataFileFieldTerminator, string dataFileRowTerminator, DateTime? effectiveDate, string effectiveDateColumnName, string destTableSchema, string destTableName, bool isTruncateDestTable, bool isUseBulkInsert, string postEffDateLoadProcessingSQL, string effectiveDatePlaceHolderString, string processedBy)
        {
            // The initial -1 is always overwritten by the parsed @Retval before the comparison, so
            // it never decides the outcome.
            int retVal = -1;

            log.InfoFormat("Processing file {0}", dataFilePath);

            //Create the load data source procedure command.  Note it does not actually invoke the proc
            const string loadDataSourceProcedureName = "[gen].[Load Data Source]";
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                // Subscribing before Open means PRINT messages raised while the procedure runs
                // reach InfoMessageHandler for this connection only; the subscription ends with
                // the using block.
                connection.InfoMessage += new SqlInfoMessageEventHandler(InfoMessageHandler);
                SqlCommand command = new SqlCommand(loadDataSourceProcedureName, connection);
                command.CommandType = CommandType.StoredProcedure;
                // Zero disables the command timeout, so a long load waits as long as the server
                // takes instead of failing after the default interval.
                command.CommandTimeout = 0;

                //Add Retval parameter
                SqlParameter retValParameter = new SqlParameter("@Retval", SqlDbType.Int);
                // ReturnValue direction captures the procedure's RETURN code, which is read after
                // execution and compared with RESULT_SUCCESS.
                retValParameter.Direction = ParameterDirection.ReturnValue;
                command.Parameters.Add(retValParameter);

                //Add input params
                SqlParameter paramToAdd;
                paramToAdd = new SqlParameter("@DataFilePath", SqlDbType.Char);
                // IsNullOrEmpty means an empty path is sent as NULL rather than an empty string;
                // the same rule holds for the other optional string inputs that follow.
                if (String.IsNullOrEmpty(dataFilePath)) paramToAdd.Value = DBNull.Value; else paramToAdd.Value = dataFilePath;
                paramToAdd.Direction = ParameterDirection.Input;
                command.Parameters.Add(paramToAdd);

                paramToAdd = new SqlParameter("@InsertStatements", SqlDbType.NVarChar);
                if (String.IsNullOrEmpty(insertStatements)) paramToAdd.Value = DBNull.Value; else paramToAdd.Value = insertStatements;
                paramToAdd.Direction = ParameterDirection.Input;
                command.Parameters.Add(paramToAdd);

                paramToAdd = new SqlParameter("@DataFileColumnList", SqlDbType.Char);
                if (String.IsNullOrEmpty(dataFileColumnList)) paramToAdd.Value = DBNull.Value; else paramToAdd.Value = dataFileColumnList;
                paramToAdd.Direction = ParameterDirection.Input;
                command.Parameters.Add(paramToAdd);

                paramToAdd = new SqlParameter("@DataFileFieldTerminator", SqlDbType.Char);
                if (String.IsNullOrEmpty(dataFileFieldTerminator)) paramToAdd.Value = DBNull.Value; else paramToAdd.Value = dataFileFieldTerminator;
                paramToAdd.Direction = ParameterDirection.Input;
                command.Parameters.Add(paramToAdd);

                paramToAdd = new SqlParameter("@DataFileRowTerminator", SqlDbType.Char);
                if (String.IsNullOrEmpty(dataFileRowTerminator)) paramToAdd.Value = DBNull.Value; else paramToAdd.Value = dataFileRowTerminator;
                paramToAdd.Direction = ParameterDirection.Input;
                command.Parameters.Add(paramToAdd);

                paramToAdd = new SqlParameter("@EffectiveDate", SqlDbType.Date);
                // A null effectiveDate becomes SQL NULL; a value is sent as SqlDbType.Date, so
                // only its date part reaches the server.
                if (!effectiveDate.HasValue) paramToAdd.Value = DBNull.Value; else paramToAdd.Value = effectiveDate.Value;
                paramToAdd.Direction = ParameterDirection.Input;
                command.Parameters.Add(paramToAdd);

                paramToAdd = new SqlParameter("@EffectiveDateColumnName", SqlDbType.Char);
                if (String.IsNullOrEmpty(effectiveDateColumnName)) paramToAdd.Value = DBNull.Value; else paramToAdd.Value = effectiveDateColumnName;
                paramToAdd.Direction = ParameterDirection.Input;
                command.Parameters.Add(paramToAdd);

                paramToAdd = new SqlParameter("@DestTableSchema", SqlDbType.Char);
                // Schema and table name get no null-to-NULL mapping, unlike the optional inputs
                // above, so callers are expected to supply both.
                paramToAdd.Value = destTableSchema;
                paramToAdd.Direction = ParameterDirection.Input;
                command.Parameters.Add(paramToAdd);

                paramToAdd = new SqlParameter("@DestTableName", SqlDbType.Char);
                paramToAdd.Value = destTableName;
                paramToAdd.Direction = ParameterDirection.Input;
                command.Parameters.Add(paramToAdd);

                paramToAdd = new SqlParameter("@IsTruncateDestTable", SqlDbType.Bit);
                // The boolean is turned into 1 or 0 before assignment; the same conversion is used
                // for @IsUseBulkInsert below.
                paramToAdd.Value = (isTruncateDestTable ? 1 : 0);
                paramToAdd.Direction = ParameterDirection.Input;
                command.Parameters.Add(paramToAdd);

                paramToAdd = new SqlParameter("@IsUseBulkInsert", SqlDbType.Char);
                paramToAdd.Value = (isUseBulkInsert ? 1 : 0);
                paramToAdd.Direction = ParameterDirection.Input;
                command.Parameters.Add(paramToAdd);

                paramToAdd = new SqlParameter("@PostEffDateLoadProcessingSQL", SqlDbType.Char);
                if (String.IsNullOrEmpty(postEffDateLoadProcessingSQL)) paramToAdd.Value = DBNull.Value; else paramToAdd.Value = postEffDateLoadProcessingSQL;
                paramToAdd.Direction = ParameterDirection.Input;
                command.Parameters.Add(paramToAdd);

                paramToAdd = new SqlParameter("@EffectiveDatePlaceHolderString", SqlDbType.Char);
                if (String.IsNullOrEmpty(effectiveDatePlaceHolderString)) paramToAdd.Value = DBNull.Value; else paramToAdd.Value = effectiveDatePlaceHolderString;
                paramToAdd.Direction = ParameterDirection.Input;
                command.Parameters.Add(paramToAdd);
                
                paramToAdd = new SqlParameter("@ProcessedBy", SqlDbType.Char);
                // Only null maps to NULL here; an empty processedBy is sent as an empty string.
                if (processedBy == null) paramToAdd.Value = DBNull.Value; else paramToAdd.Value = processedBy;
                paramToAdd.Direction = ParameterDirection.Input;
                command.Parameters.Add(paramToAdd);

                paramToAdd = new SqlParameter("@Debug", SqlDbType.Char);
                paramToAdd.Value = debug;
                paramToAdd.Direction = ParameterDirection.Input;
                command.Parameters.Add(paramToAdd);

                try
                {
                    connection.Open();
                    // Cleared right before execution so the PRINT text quoted by the catch block
                    // comes from this call only.
                    printText = "";
                    // The scalar result is discarded; the call only runs the procedure so that
                    // @Retval holds its return code afterwards.
                    command.ExecuteScalar();
                    // The value is converted with ToString and Int32.Parse. For example, a return
                    // code of 0 equals RESULT_SUCCESS and the method returns an empty string. A
                    // code of 1 throws ApplicationException with a fixed message that does not
                    // include the code.
                    retVal = Int32.Parse(command.Parameters["@Retval"].Value.ToString());
                    if (retVal != RESULT_SUCCESS)
                        throw new ApplicationException(string.Format("Error processing file"));

                    log.InfoFormat("Finished processing file {0}", dataFilePath);
                    log.InfoFormat("");

                    return "";
                }
                catch (SqlException ex)
                {
                    // Logs message, number, procedure (or none), line and captured PRINT text.
                    // Error numbers 64 and 3624 are then replaced by an ApplicationException with
                    // no message and no inner exception. All other numbers are rethrown with a
                    // bare throw, which keeps the original exception and stack trace.
                    log.ErrorFormat("SQL Exception Message: {0} Number: {1} Procedure: {2} Line Number {3} Text from PRINT: {4} ", ex.Message, ex.Number, ex.Procedure ?? "none", ex.LineNumber, printText);

                    //catch already in use exception and rethrow properly so can be handled upstream
                    if (ex.Number == 64 || ex.Number == 3624)
                        throw new ApplicationException();
                    else
                        throw;
                }
                finally
                {
                    try
                    {
                        // Close is wrapped so an error while closing cannot replace the result or
                        // the exception already in flight; the using block disposes the connection
                        // afterwards as well.
                        connection.Close();
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Runs [gen].[Do Post Data Source Load Processing] once after a range of effective dates
        /// has been loaded. It passes the first and last dates, the SQL text and its two
        /// placeholder strings. Unlike ProcessFile, only null strings become SQL NULL and empty
        /// strings are sent as they are. Result checking, logging and exception translation match
        /// ProcessFile.
        /// </summary>
        public string DoPostLoadProcessing(DateTime? firstEffectiveDateProcessed, DateTime? lastEffectiveDateProcessed, string postLoadProcessingSQL, string firstEffectiveDatePlaceHolderString, string lastEffectiveDatePlaceHolderString, string processedBy)
        {
            int retVal = -1;

            log.InfoFormat("Running post Load processing");

            //Create the post load processing procedure command.  Note it does not actually invoke the proc
            const string doPostDataSourceLoadProcessingName = "[gen].[Do Post Data Source Load Processing]";
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                connection.InfoMessage += new SqlInfoMessageEventHandler(InfoMessageHandler);
                SqlCommand command = new SqlCommand(doPostDataSourceLoadProcessingName, connection);
                command.CommandType = CommandType.StoredProcedure;
                command.CommandTimeout = 0;

                //Add Retval parameter
                SqlParameter retValParameter = new SqlParameter("@Retval", SqlDbType.Int);
                retValParameter.Direction = ParameterDirection.ReturnValue;
                command.Parameters.Add(retValParameter);

                //Add input params
                SqlParameter paramToAdd;
                paramToAdd = new SqlParameter("@FirstEffectiveDateProcessed", SqlDbType.Date);
                // Each date is mapped independently, so first set and last null sends one date and
                // one NULL.
                if (!firstEffectiveDateProcessed.HasValue) paramToAdd.Value = DBNull.Value; else paramToAdd.Value = firstEffectiveDateProcessed.Value;
                paramToAdd.Direction = ParameterDirection.Input;
                command.Parameters.Add(paramToAdd);

                paramToAdd = new SqlParameter("@LastEffectiveDateProcessed", SqlDbType.Date);
                if (!lastEffectiveDateProcessed.HasValue) paramToAdd.Value = DBNull.Value; else paramToAdd.Value = lastEffectiveDateProcessed.Value;
                paramToAdd.Direction = ParameterDirection.Input;
                command.Parameters.Add(paramToAdd);

                //Only a null string is sent as a database NULL here
                paramToAdd = new SqlParameter("@PostLoadProcessingSQL", SqlDbType.Char);
                if (postLoadProcessingSQL == null) paramToAdd.Value = DBNull.Value; else paramToAdd.Value = postLoadProcessingSQL;
                paramToAdd.Direction = ParameterDirection.Input;
                command.Parameters.Add(paramToAdd);

                paramToAdd = new SqlParameter("@FirstEffectiveDatePlaceHolderString", SqlDbType.Char);
                // Placeholder strings accompany the SQL above; an empty placeholder is sent as an
                // empty string, not NULL.
                if (firstEffectiveDatePlaceHolderString == null) paramToAdd.Value = DBNull.Value; else paramToAdd.Value = firstEffectiveDatePlaceHolderString;
                paramToAdd.Direction = ParameterDirection.Input;
                command.Parameters.Add(paramToAdd);

                paramToAdd = new SqlParameter("@LastEffectiveDatePlaceHolderString", SqlDbType.Char);
                if (lastEffectiveDatePlaceHolderString == null) paramToAdd.Value = DBNull.Value; else paramToAdd.Value = lastEffectiveDatePlaceHolderString;
                paramToAdd.Direction = ParameterDirection.Input;
                command.Parameters.Add(paramToAdd);

                paramToAdd = new SqlParameter("@ProcessedBy", SqlDbType.Char);
                if (processedBy == null) paramToAdd.Value = DBNull.Value; else paramToAdd.Value = processedBy;
                paramToAdd.Direction = ParameterDirection.Input;
                command.Parameters.Add(paramToAdd);

                paramToAdd = new SqlParameter("@Debug", SqlDbType.Char);
                paramToAdd.Value = debug;
                paramToAdd.Direction = ParameterDirection.Input;
                command.Parameters.Add(paramToAdd);

                try
                {
                    connection.Open();
                    printText = "";
                    // Executed as in ProcessFile: the scalar result is ignored and only the
                    // @Retval code decides success.
                    command.ExecuteScalar();
                    retVal = Int32.Parse(command.Parameters["@Retval"].Value.ToString());
                    if (retVal != RESULT_SUCCESS)
                        throw new ApplicationException(string.Format("Error running post processing file"));

                    log.InfoFormat("Finished post load processing");
                    log.InfoFormat("");

                    return "";
                }
                catch (SqlException ex)
                {
                    //catch already in use exception and rethrow properly so can be handled upstream
                    log.ErrorFormat("SQL Exception Message: {0} Number: {1} Procedure: {2} Line Number {3} Text from PRINT: {4} ", ex.Message, ex.Number, ex.Procedure ?? "none", ex.LineNumber, printText);

                    // Same translation as the other methods: 64 and 3624 become an
                    // ApplicationException without message, and all other SqlExceptions are
                    // rethrown unchanged.
                    if (ex.Number == 64 || ex.Number == 3624)
                        throw new ApplicationException();
                    else
                        throw;
                }
                finally
                {
                    try
                    {
                        connection.Close();
                    }
                    catch { }
                }
            }
        }

        public string TruncateTable(string destTableSchema, string destTableName)
        {
            int retVal = -1;

            log.InfoFormat("Truncating table {0}.{1}", destTableSchema, destTableName);

            //Need to do this dynamically as this can get called in one of two different stored procs
            string sql = string.Format("TRUNCATE TABLE [{0}].[{1}]", (destTableSchema ?? "").Replace("]", "]]"), (destTableName ?? "").Replace("]", "]]"));

            // The statement built above bracket-quotes both name parts and doubles every ], so
            // schema stg and name a]b give TRUNCATE TABLE [stg].[a]]b]; a null part becomes an
            // empty name between the brackets.
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                connection.InfoMessage += new SqlInfoMessageEventHandler(InfoMessageHandler);
                // CommandType.Text runs the statement as a batch; it has no input parameters, only
                // the return-value parameter.
                SqlCommand command = new SqlCommand(sql, connection);
                command.CommandType = CommandType.Text;
                command.CommandTimeout = 0;

                //Add Retval parameter
                SqlParameter retValParameter = new SqlParameter("@Retval", SqlDbType.Int);
                retValParameter.Direction = ParameterDirection.ReturnValue;
                command.Parameters.Add(retValParameter);

                try
                {
                    connection.Open();
                    printText = "";
                    // The statement returns no rows, so ExecuteScalar just runs it and only the
                    // return-value parameter is inspected afterwards.
                    command.ExecuteScalar();
                    retVal = Int32.Parse(command.Parameters["@Retval"].Value.ToString());
                    if (retVal != RESULT_SUCCESS)
                        throw new ApplicationException(string.Format("Error truncating table"));

                    log.InfoFormat("Finished truncating table {0}.{1}", destTableSchema, destTableName);
                    log.InfoFormat("");

                    return "";
                }
                catch (SqlException ex)
                {
                    log.ErrorFormat("SQL Exception Message: {0} Number: {1} Procedure: {2} Line Number {3} Text from PRINT: {4} ", ex.Message, ex.Number, ex.Procedure ?? "none", ex.LineNumber, printText);

                    //catch already in use exception and rethrow properly so can be handled upstream
                    if (ex.Number == 64 || ex.Number == 3624)
                        throw new ApplicationException();
                    else
                        throw;
                }
                finally
                {
                    try
                    {
                        connection.Close();
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Asks [gen].[Get Next Date To Load Data Source] for the next effective date of one
        /// destination table and hands it back through nextEffectiveDate. A NULL output becomes
        /// null. The method returns an empty string on success; on a nonzero return code or
        /// SqlException it throws, so the caller never uses the out value in those cases.
        /// </summary>
        public string GetNextDateToLoad(string effectiveDateColumnName, string destTableSchema, string destTableName, out DateTime? nextEffectiveDate)
        {
            int retVal = -1;

            log.InfoFormat("Determining next date to Load for {0}.{1}", destTableSchema, destTableName);

            //Create the get next date procedure command.  Note it does not actually invoke the proc
            const string getNextDateToLoadProcedureName = "[gen].[Get Next Date To Load Data Source]";
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                connection.InfoMessage += new SqlInfoMessageEventHandler(InfoMessageHandler);
                SqlCommand command = new SqlCommand(getNextDateToLoadProcedureName, connection);
                command.CommandType = CommandType.StoredProcedure;
                command.CommandTimeout = 0;

                //Add Retval parameter
                SqlParameter retValParameter = new SqlParameter("@Retval", SqlDbType.Int);
                retValParameter.Direction = ParameterDirection.ReturnValue;
                command.Parameters.Add(retValParameter);

                //Add input and output params
                SqlParameter paramToAdd;
                paramToAdd = new SqlParameter("@NextEffectiveDate", SqlDbType.Date);
                // The output parameter gets no value here; the procedure fills it, and it is read
                // after ExecuteScalar returns.
                paramToAdd.Direction = ParameterDirection.Output;
                command.Parameters.Add(paramToAdd);

                paramToAdd = new SqlParameter("@EffectiveDateColumnName", SqlDbType.Char);
                // As in DoPostLoadProcessing, only null strings become NULL; empty strings are
                // passed through.
                if (effectiveDateColumnName == null) paramToAdd.Value = DBNull.Value; else paramToAdd.Value = effectiveDateColumnName;
                paramToAdd.Direction = ParameterDirection.Input;
                command.Parameters.Add(paramToAdd);

                paramToAdd = new SqlParameter("@DestTableSchema", SqlDbType.Char);
                if (destTableSchema == null) paramToAdd.Value = DBNull.Value; else paramToAdd.Value = destTableSchema;
                paramToAdd.Direction = ParameterDirection.Input;
                command.Parameters.Add(paramToAdd);

                paramToAdd = new SqlParameter("@DestTableName", SqlDbType.Char);
                if (destTableName == null) paramToAdd.Value = DBNull.Value; else paramToAdd.Value = destTableName;
                paramToAdd.Direction = ParameterDirection.Input;
                command.Parameters.Add(paramToAdd);

                paramToAdd = new SqlParameter("@Debug", SqlDbType.Char);
                paramToAdd.Value = debug;
                paramToAdd.Direction = ParameterDirection.Input;
                command.Parameters.Add(paramToAdd);

                try
                {
                    connection.Open();
                    printText = "";
                    command.ExecuteScalar();
                    // Read before the return code is checked. DBNull maps to null; otherwise the
                    // boxed value is unboxed as DateTime, so an output of 2015-09-21 arrives as
                    // that date at midnight.
                    nextEffectiveDate = (command.Parameters["@NextEffectiveDate"].Value != DBNull.Value ? (DateTime)command.Parameters["@NextEffectiveDate"].Value : (DateTime?)null);
                    retVal = Int32.Parse(command.Parameters["@Retval"].Value.ToString());
                    if (retVal != RESULT_SUCCESS)
                        throw new ApplicationException(string.Format("Error determining next effective date to load"));

                    // ToShortDateString follows the current culture, so the logged date format
                    // depends on the machine settings.
                    log.InfoFormat("Finished determining next effective date to load. It is - {0}", (!nextEffectiveDate.HasValue ? "null" : nextEffectiveDate.Value.ToShortDateString()));
                    log.InfoFormat("");

                    return "";
                }
                catch (SqlException ex)
                {
                    log.ErrorFormat("SQL Exception Message: {0} Number: {1} Procedure: {2} Line Number {3} Text from PRINT: {4} ", ex.Message, ex.Number, ex.Procedure ?? "none", ex.LineNumber, printText);

                    //catch already in use exception and rethrow properly so can be handled upstream
                    if (ex.Number == 64 || ex.Number == 3624)
                        throw new ApplicationException();
                    else
                        throw;
                }
                finally
                {
                    try
                    {
                        connection.Close();
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Runs SQL or a procedure without saving any rows. With no file path,
        /// ExecuteStoredProcedureSaveResult takes the ExecuteNonQuery branch.
        /// </summary>
        public string ExecuteStoredProcedure(string connectionString, string sql, bool isStoredProcedure, System.Collections.Generic.List<ProcParameter> procedureParameters)
        {
            // No Target File, false output to csv, Connection, SQL, is Stored Procedure, procedureParameters
            return ExecuteStoredProcedureSaveResult(null, false, connectionString, sql, isStoredProcedure, procedureParameters, null, null);
        }
        /// <summary>
        /// Writes the result set as CSV through DatabaseHelper.DumpSelectResultToCSVFile;
        /// delimiters are null because the CSV branch does not pass them on.
        /// </summary>
        public string ExecuteStoredProcedureSaveResultToCsv(string resultFileNamePath, string connectionString, string sql, bool isStoredProcedure, System.Collections.Generic.List<ProcParameter> procedureParameters)
        {
            // Target File, true output to csv, Connection, SQL, is Stored Procedure, procedureParameters
            return ExecuteStoredProcedureSaveResult(resultFileNamePath, true, connectionString, sql, isStoredProcedure, procedureParameters, null, null);
        }
        /// <summary>
        /// Writes the result set with caller-chosen field and row delimiters; isSaveToCsv is false,
        /// so DatabaseHelper.DumpSelectResultToDelimitedFile receives fieldDelim and rowDelim.
        /// </summary>
        public string ExecuteStoredProcedureSaveResultToDelimitedFile(string resultFileNamePath, string connectionString, string sql, bool isStoredProcedure, System.Collections.Generic.List<ProcParameter> procedureParameters, string fieldDelim, string rowDelim)
        {
            // Target File, false output to csv, Connection, SQL, is Stored Procedure, procedureParameters, delimiters
            return ExecuteStoredProcedureSaveResult(resultFileNamePath, false, connectionString, sql, isStoredProcedure, procedureParameters, fieldDelim, rowDelim);
        }

        //resultFileName can be null
        public string ExecuteStoredProcedureSaveResult(string resultFileNamePath, bool isSaveToCsv, string connectionString, string sql, bool isStoredProcedure, System.Collections.Generic.List<ProcParameter> procedureParameters, string fieldDelim, string rowDelim)
        {
            // Common worker for the three wrappers above. It runs sql either as a stored procedure
            // name or as command text on the given connectionString, not the constructor's. Only
            // for procedures are procedureParameters converted from their string form. A non-empty
            // resultFileNamePath hands the command to a DatabaseHelper dump routine; otherwise the
            // command runs without reading rows.
            int retVal = -1;

            // The full SQL text or procedure name is written to the Info log before anything runs.
            log.InfoFormat("Processing sql {0}", sql);

            //Create the command.  Note it does not actually invoke it
            string actionToExecute = sql;
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                connection.InfoMessage += new SqlInfoMessageEventHandler(InfoMessageHandler);
                SqlCommand command = new SqlCommand(actionToExecute, connection);
                // For text commands the parameter list is not read at all; only @Retval is
                // attached.
                command.CommandType = (isStoredProcedure) ? CommandType.StoredProcedure : CommandType.Text;
                command.CommandTimeout = 0;

                //Add Retval parameter
                SqlParameter retValParameter = new SqlParameter("@Retval", SqlDbType.Int);
                retValParameter.Direction = ParameterDirection.ReturnValue;
                command.Parameters.Add(retValParameter);

                // procedureParameters must be non-null when isStoredProcedure is true, because it
                // is enumerated without a check; an empty list adds no inputs.
                if (isStoredProcedure)
                {
                    //Add input params.  Note only INPUT parameters are added at this time
                    foreach (ProcParameter actionProcParam in procedureParameters)
                    {
                        SqlDbType paramType;
                        // Type names are matched exactly and case-sensitively against seven
                        // supported names. Any other text, including lowercase such as date,
                        // throws ArgumentOutOfRangeException before a connection is opened.
                        switch(actionProcParam.ParamType)
                        {
                            case ("DATE"):
                                paramType = SqlDbType.Date;
                                break;
                            case ("DATETIME"):
                                paramType = SqlDbType.DateTime;
                                break;
                            case ("VARCHAR"):
                                paramType = SqlDbType.VarChar;
                                break;
                            case ("NVARCHAR"):
                                paramType = SqlDbType.NVarChar;
                                break;
                            case ("INT"):
                                paramType = SqlDbType.Int;
                                break;
                            case ("SMALLINT"):
                                paramType = SqlDbType.SmallInt;
                                break;
                            case ("BIGINT"):
                                paramType = SqlDbType.BigInt;
                                break;
                            default:
                                throw new ArgumentOutOfRangeException("Procedure parameter type " + actionProcParam.ParamType + " is not currently supported. Modify TableActionDefinitlons.xsd and code here to add new types");
                        }
                        // ParamName is used unchanged as the parameter name, and the SqlDbType
                        // chosen above fixes how the value is sent.
                        SqlParameter paramToAdd = new SqlParameter(actionProcParam.ParamName, paramType);
                        // The value is chosen in order. The exact text NULL, an empty string or
                        // null becomes DBNull for any type. Otherwise VARCHAR and NVARCHAR values
                        // pass as strings, dates are parsed, and integers are parsed as Int64.
                        // Each of the seven supported types reaches one branch, so this initial
                        // null is always replaced. Lowercase null is not the NULL marker and is
                        // treated as data.
                        paramToAdd.Value = null;
                        //A NULL parameter value is sent as DBNull.Value
                        if (actionProcParam.ParamValue == "NULL" || String.IsNullOrEmpty(actionProcParam.ParamValue)) paramToAdd.Value = DBNull.Value;
                        else if ( (actionProcParam.ParamType == "VARCHAR") || (actionProcParam.ParamType == "NVARCHAR") ) paramToAdd.Value = actionProcParam.ParamValue;
                        else if ((actionProcParam.ParamType == "DATE") || (actionProcParam.ParamType == "DATETIME"))
                        {
                            // Parse the date based on rules - that will accept date/datetimes in multiple formats
                            // This is to make able to accept a date in formats like 9/21/2015 (mm/dd/yyyy) or 2015-09-15 (yyyy-mm-dd) without having to do the correct conversion in TableActionDefinitions.xml
                            // Trying to be close to the SQL standard formats - https://msdn.microsoft.com/en-us/library/ms180878.aspx
                            string[] expectedDateFormats1 = { "yyyyMMdd",                        // ISO - unseparated
                                                              "yyyy-MM-dd",                      // ISO8601 (as per https://en.wikipedia.org/wiki/ISO_8601#Calendar_dates)
                                                              "M/d/yyyy",                        // USA mm/dd/yyyy
                                                              "yyyyMMdd hh:mm:ss tt",            // ISO   12 hour
                                                              "yyyy-MM-dd hh:mm:ss tt",          // ISO8601   12 hour
                                                              "M/d/yyyy hh:mm:ss tt",            // USA   12 hour
                                                              "yyyyMMdd HH:mm:ss",               // ISO   24 hour
                                                              "yyyy-MM-dd HH:mm:ss",             // ISO8601   24 hour
                                                              "M/d/yyyy HH:mm:ss"                // USA   24 hour
                                                             };
 
                            // Parsing is exact with the invariant culture. 9/21/2015 matches
                            // M/d/yyyy and gives 21 September 2015 at midnight, 20150915 matches
                            // yyyyMMdd, and 2015-09-15 14:30:00 matches the 24-hour form. Formats
                            // with hh need an AM or PM marker. A day-first value such as
                            // 31/12/2015 fails because 31 is read as the month.
                            DateTime parsedDateTime;
                            if (DateTime.TryParseExact(actionProcParam.ParamValue, expectedDateFormats1, CultureInfo.InvariantCulture, DateTimeStyles.None, out parsedDateTime))
                            {
                                paramToAdd.Value = parsedDateTime;
                            }
                            else
                            {
                                // An unparseable date stops the whole call with
                                // ApplicationException naming the command, parameter, value and
                                // type; no connection has been opened yet.
                                throw new ApplicationException(string.Format("Error loading from {0} stored procedure. Could not convert parameter {1} date value {2} to a {3}",
                                                               actionToExecute, actionProcParam.ParamName, actionProcParam.ParamValue, actionProcParam.ParamType));
                            }
                        }
                        else if ((actionProcParam.ParamType == "INT") || (actionProcParam.ParamType == "SMALLINT") || (actionProcParam.ParamType == "BIGINT")) paramToAdd.Value = Int64.Parse(actionProcParam.ParamValue);

                        // Integer types arrive here holding an Int64 from Int64.Parse. It throws
                        // FormatException for text such as 12a and OverflowException beyond the
                        // Int64 range. The same long is used for INT, SMALLINT and BIGINT.
                        paramToAdd.Direction = ParameterDirection.Input;
                        command.Parameters.Add(paramToAdd);
                    }
                }

                try
                {
                    connection.Open();
                    // Cleared just before execution so error logs quote only this call's PRINT
                    // text.
                    printText = "";

                    // A file path switches from ExecuteNonQuery to a DatabaseHelper routine that
                    // runs the command and writes its rows. With isSaveToCsv the CSV writer is
                    // used; otherwise the delimited writer gets fieldDelim, rowDelim and a false
                    // flag.
                    if (!String.IsNullOrEmpty(resultFileNamePath))
                    {
                        if (isSaveToCsv) DatabaseHelper.DumpSelectResultToCSVFile(command, resultFileNamePath);
                        else DatabaseHelper.DumpSelectResultToDelimitedFile(command, resultFileNamePath, fieldDelim, rowDelim, false);
                    }
                    else
                        command.ExecuteNonQuery();
                    // The return code is read only after the rows are written or the command
                    // completes; any nonzero value throws ApplicationException with a fixed
                    // message.
                    retVal = Int32.Parse(command.Parameters["@Retval"].Value.ToString());
                    if (retVal != RESULT_SUCCESS)
                        throw new ApplicationException(string.Format("Error determining next effective date to load"));

                    // Only file-producing calls log a completion line with the path; every
                    // successful call then logs an empty line.
                    if (!String.IsNullOrEmpty(resultFileNamePath))
                        log.InfoFormat("Finished creating file {0}", resultFileNamePath);
                    log.InfoFormat("");

                    return "";
                }
                catch (SqlException ex)
                {
                    // Same translation as the other methods: 64 and 3624 become an
                    // ApplicationException with no message; other SqlExceptions are rethrown
                    // unchanged.
                    log.ErrorFormat("SQL Exception Message: {0} Number: {1} Procedure: {2} Line Number {3} Text from PRINT: {4} ", ex.Message, ex.Number, ex.Procedure ?? "none", ex.LineNumber, printText);

                    //catch already in use exception and rethrow properly so can be handled upstream
                    if (ex.Number == 64 || ex.Number == 3624)
                        throw new ApplicationException();
                    else
                        throw;
                }
                finally
                {
                    try
                    {
                        connection.Close();
                    }
                    catch { }
                }
            }
        }

        //Have to have this logic since cannot get the print statements from the stored procedures into the log file
        //without this.
        //Used as delegate called when stored proc runs a print command
        private void InfoMessageHandler(object mySender, SqlInfoMessageEventArgs myEvent)
        {
            //just write all the errors regardless of type
            for (int i = 0; i < myEvent.Errors.Count; i++)
            {
                // Each SqlError is turned into text with the literal prefix
                // System.Data.SqlClient.SqlError: removed wherever it occurs. With a logger the
                // text goes to the Info log. Without one it is appended to printText with CRLF, so
                // a procedure that prints two lines leaves two CRLF-terminated lines there.
                if (log != null)
                    log.Info(myEvent.Errors[i].ToString().Replace("System.Data.SqlClient.SqlError:", ""));
                else
                    printText += myEvent.Errors[i].ToString().Replace("System.Data.SqlClient.SqlError:", "") + "\r\n";
            }
            return;
        }

        /// <summary>
        /// Runs the stored procedure that updates statistics in the staging database.
        /// </summary>
        /// <param name="recompile">Whether to recompile plans</param>
        /// <returns></returns>
        public string UpdateStatisticsInStaging(bool recompile)
        {
            // Runs [stg].[Update Statistics In Staging DB] with @Recompile and the shared @Debug
            // value. It differs from the other methods in three ways. printText is not cleared
            // first, and success returns done. Every SqlException, including numbers 64 and 3624,
            // is logged with the exception object and wrapped in an ApplicationException that
            // keeps the original as inner exception.
            int retVal = -1;

            log.Info("Running update statistics");

            //Create the update statistics procedure command.  Note it does not actually invoke the proc
            const string updateStatsInStagingProcedureName = "[stg].[Update Statistics In Staging DB]";
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                connection.InfoMessage += new SqlInfoMessageEventHandler(InfoMessageHandler);
                SqlCommand command = new SqlCommand(updateStatsInStagingProcedureName, connection);
                command.CommandType = CommandType.StoredProcedure;
                command.CommandTimeout = 0;

                //Add parameter of if to recompile plans or not
                SqlParameter paramToAdd = new SqlParameter("@Recompile", SqlDbType.Bit);
                // true is sent as bit 1 and false as 0.
                paramToAdd.Value = (recompile ? 1 : 0);
                paramToAdd.Direction = ParameterDirection.Input;
                command.Parameters.Add(paramToAdd);

                //Add Retval parameter
                SqlParameter retValParameter = new SqlParameter("@Retval", SqlDbType.Int);
                // The parameters are added in a different order than in the other methods; for a
                // stored procedure command SqlClient binds them by name, so order does not matter.
                retValParameter.Direction = ParameterDirection.ReturnValue;
                command.Parameters.Add(retValParameter);

                paramToAdd = new SqlParameter("@Debug", SqlDbType.Char);
                paramToAdd.Value = debug;
                paramToAdd.Direction = ParameterDirection.Input;
                command.Parameters.Add(paramToAdd);

                try
                {
                    connection.Open();
                    // No printText reset precedes this execution, so messages collected without a
                    // logger can carry over from earlier calls on the instance.
                    command.ExecuteScalar();
                    string ret = "done";
                    retVal = Int32.Parse(command.Parameters["@Retval"].Value.ToString());
                    if (retVal != RESULT_SUCCESS)
                        throw new ApplicationException(string.Format("Error ruuning Update Statistics In Staging DB"));
                    log.InfoFormat("Finished running Update Statistics In Staging DB");
                    log.InfoFormat("");
                    return ret;
                }
                catch (SqlException ex)
                {
                    log.Error("SQL Exception", ex);
                    // The new exception's message is printText, which stays empty whenever a
                    // logger is present, because the handler then logs instead of appending; the
                    // original SqlException is preserved as the inner exception.
                    throw new ApplicationException(printText, ex);
                }
                finally
                {
                    try
                    {
                        // As elsewhere, a failure while closing is swallowed so it cannot mask the
                        // outcome already produced.
                        connection.Close();
                    }
                    catch { }
                }
            }
        }
    }
}
