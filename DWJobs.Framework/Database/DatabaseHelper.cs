/*
 * Writes the results of SQL Server queries out as delimited text, either to a file or to an
 * in-memory list of lines. The CSV paths load the whole result into a DataSet with a
 * SqlDataAdapter. They write a caption header from the first table, then one comma-separated line
 * per row, quoting values that contain commas, quotes or newlines. The delimited-file path instead
 * streams rows from a SqlDataReader with caller-chosen terminators and no quoting. Both file
 * writers fall back to a new temporary file when no path is given, and return the path they wrote.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using System.IO;

namespace DWJobs.Common
{
    public static class DatabaseHelper
    {
        /// <summary>
        /// Builds an adapter from the raw SQL and connection string and passes a null path, so the
        /// result always lands in a new temporary file.
        /// </summary>
        public static string DumpSelectResultToCSVFile(string sqlSelect, string connectionString)
        {
            SqlDataAdapter adapter = new SqlDataAdapter(sqlSelect, connectionString);
            return DumpSelectResultToCSVFile(adapter, null);
        }

        /// <summary>
        /// Uses ExecuteReader, so the command's connection must already be open. Rows are written
        /// as they are read rather than buffered. Values are appended as they are, with no quoting
        /// or escaping of the terminators.
        /// </summary>
        public static string DumpSelectResultToDelimitedFile(SqlCommand command, string outputFileFullName, string dataFileFieldTerminator, string dataFileRowTerminator, bool createRowHeader)
        {
            if (string.IsNullOrEmpty(outputFileFullName))
                outputFileFullName = Path.GetTempFileName();

            using (FileStream fs = File.Create(outputFileFullName))
            using (StreamWriter sw = new StreamWriter(fs))
            using (SqlDataReader reader = command.ExecuteReader())
            {
                bool firstTime = true;
                bool hasBitFields = false;
                // Marks bit columns by ordinal. It is filled once, from the first row's schema,
                // and read for every later row.
                bool[] fieldIsBit = new bool[1000];

                while (reader != null && reader.Read())
                {
                    StringBuilder row;

                    // see if any of the fields are bit. Need handling for that
                    if (firstTime)
                    {
                        for (int i = 0; i < reader.VisibleFieldCount; i++)
                        {
                            if (reader.GetDataTypeName(i) == "bit")
                            {
                                hasBitFields = true;
                                fieldIsBit[i] = true;
                            }
                        }
                    }

                    // The header is written inside the read loop, so a query that returns no rows
                    // yields an empty file even when createRowHeader is true.
                    if (firstTime && createRowHeader)
                    {
                        StringBuilder rowHeader = new StringBuilder();
                        for (int i = 0; i < reader.VisibleFieldCount; i++)
                        {
                            if (i != 0)
                                rowHeader.Append(dataFileFieldTerminator);
                            rowHeader.Append(reader.GetName(i).ToString());
                        }
                        sw.Write(rowHeader.ToString() + dataFileRowTerminator);
                    }

                    row = new StringBuilder();
                    for (int i = 0; i < reader.VisibleFieldCount; i++)
                    {
                        if (i != 0)
                            row.Append(dataFileFieldTerminator);
                        // Non-null bit values become 0 or 1: a value that prints as "False" gives
                        // "0" and anything else gives "1". Null values take the else branch and
                        // print as DBNull's empty text.
                        if (hasBitFields && fieldIsBit[i] && !reader.IsDBNull(i))
                            row.Append(reader.GetValue(i).ToString() == "False" ? "0" : "1");
                        else
                            row.Append(reader.GetValue(i).ToString());
                    }

                    sw.Write(row.ToString() + dataFileRowTerminator);
                    firstTime = false;
                }
            }
            return outputFileFullName;
        }


        /// <summary>
        /// Dump Select into CSV flat file in temporary path 
        /// </summary>
        /// <returns>Path to file created</returns>
        public static string DumpSelectResultToCSVFile(SqlCommand command, string filePath)
        {
            SqlDataAdapter adapter = new SqlDataAdapter(command);
            return DumpSelectResultToCSVFile(adapter, filePath);
        }

        /// <summary>
        /// Shared worker for both CSV overloads. Fill loads the entire result into memory before
        /// anything is written, and only the first table is output.
        /// </summary>
        private static string DumpSelectResultToCSVFile(SqlDataAdapter adapter, string filePath)
        {
            if (string.IsNullOrEmpty(filePath))
                filePath = Path.GetTempFileName();

            DataSet dataSet = new DataSet();
            adapter.Fill(dataSet);

            // With no tables the file is still created but left empty. A table with no rows gives
            // a file holding only the header line.
            if (dataSet.Tables.Count > 0)
            {
                using (FileStream fs = File.Create(filePath))
                using (StreamWriter sw = new StreamWriter(fs))
                {
                    // first line should contain columns captions
                    StringBuilder columns = new StringBuilder();
                    for (int i = 0; i < dataSet.Tables[0].Columns.Count; i++)
                    {
                        if (i != 0)
                            columns.Append(",");
                        columns.Append(dataSet.Tables[0].Columns[i].Caption);
                    }
                    sw.WriteLine(columns.ToString());

                    // populate rows
                    foreach (DataRow row in dataSet.Tables[0].Rows)
                    {
                        StringBuilder rowsStr = new StringBuilder();
                        for (int i = 0; i < row.ItemArray.GetLength(0); i++)
                        {
                            if (i != 0)
                                rowsStr.Append(",");
                            // Booleans become 1 or 0 ("True" is lowercased to "true", then
                            // replaced). Other values are quoted when they contain a comma, quote
                            // or newline, with inner quotes doubled: a"b is written as "a""b".
                            // DBNull fails the bool check and prints as an empty field.
                            if (row[i].GetType() == typeof(bool))
                                rowsStr.Append(row[i].ToString().ToLower().Replace("true", "1").Replace("false", "0"));
                            // Special case for string representation where escape \" is neccessary 
                            else if (row[i].ToString().Contains(",") || row[i].ToString().Contains("\"") || row[i].ToString().Contains("\n"))
                                rowsStr.Append("\"" + row[i].ToString().Replace("\"", "\"\"") + "\"");
                            else
                                rowsStr.Append(row[i].ToString());
                        }
                        sw.WriteLine(rowsStr.ToString());
                    }
                }
            }
            else
            {
                // empty result. Create empty file
                using (StreamWriter sw = File.CreateText(filePath))
                {
                    sw.Close();
                }
            }
            return filePath;
        }

        /// <summary>
        /// Same CSV layout and quoting as the file writer, but returned as a list with the header
        /// first. Booleans keep their "True"/"False" text. There is no empty-result branch, so it
        /// expects Fill to produce at least one table.
        /// </summary>
        public static List<string> DumpSelectResultToList(string sqlSelect, string connectionString)
        {
            SqlDataAdapter adapter = new SqlDataAdapter(sqlSelect, connectionString);
            // Lines of the select result
            List<string> csvFile = new List<string>();

            DataSet dataSet = new DataSet();
            adapter.Fill(dataSet);
            // first line should contain columns captions
            StringBuilder columns = new StringBuilder();
            for (int i = 0; i < dataSet.Tables[0].Columns.Count; i++)
            {
                if (i != 0)
                    columns.Append(",");
                columns.Append(dataSet.Tables[0].Columns[i].Caption);
            }
            csvFile.Add(columns.ToString());

            // popullate rows
            foreach (DataRow row in dataSet.Tables[0].Rows)
            {
                StringBuilder rows = new StringBuilder();
                for (int i = 0; i < row.ItemArray.GetLength(0); i++)
                {
                    if (i != 0)
                        rows.Append(",");
                    if (row[i].ToString().Contains(",") || row[i].ToString().Contains("\"") || row[i].ToString().Contains("\n"))
                        rows.Append("\"" + row[i].ToString().Replace("\"", "\"\"") + "\"");
                    else
                        rows.Append(row[i].ToString());
                }
                csvFile.Add(rows.ToString());
            }

            return csvFile;
        }
    }
}
