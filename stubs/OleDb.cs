// Stand-in for the Jet/ACE OLE DB providers, which Mono lacks: only the System.Data.OleDb members
// that Form1 calls. The workbook (.xls or .xlsx) is read by ExcelDataReader. Built off Windows only.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Text.RegularExpressions;
using ExcelDataReader;

namespace System.Data.OleDb
{
    public static class OleDbSchemaGuid
    {
        public static readonly Guid Tables = new Guid("c8b52229-5cf3-11ce-ade5-00aa0044773d");
    }

    public class OleDbConnection
    {
        private readonly string connectionString;
        // One raw table per worksheet, named "<sheet>$", the header row included.
        internal DataSet Sheets;

        public OleDbConnection(string connectionString)
        {
            this.connectionString = connectionString;
        }

        public ConnectionState State { get; private set; }

        public void Open()
        {
            var builder = new DbConnectionStringBuilder();
            builder.ConnectionString = connectionString;
            var sheets = new DataSet();
            using (var stream = File.OpenRead((string)builder["Data Source"]))
            using (var reader = ExcelReaderFactory.CreateReader(stream))
            {
                do
                {
                    var sheet = sheets.Tables.Add(reader.Name + "$");
                    while (reader.Read())
                    {
                        while (sheet.Columns.Count < reader.FieldCount)
                        {
                            sheet.Columns.Add(null, typeof(object));
                        }
                        var values = new object[reader.FieldCount];
                        for (var i = 0; i < values.Length; i++)
                        {
                            values[i] = reader.GetValue(i) ?? DBNull.Value;
                        }
                        sheet.Rows.Add(values);
                    }
                } while (reader.NextResult());
            }
            Sheets = sheets;
            State = ConnectionState.Open;
        }

        /// <summary>
        /// Lists each worksheet in a TABLE_NAME column. The restrictions are not used.
        /// </summary>
        public DataTable GetOleDbSchemaTable(Guid schema, object[] restrictions)
        {
            var schemaTable = new DataTable();
            schemaTable.Columns.Add("TABLE_NAME", typeof(string));
            foreach (DataTable sheet in Sheets.Tables)
            {
                schemaTable.Rows.Add(sheet.TableName);
            }
            return schemaTable;
        }

        public void Close()
        {
            Sheets = null;
            State = ConnectionState.Closed;
        }

        public void Dispose()
        {
            Close();
        }
    }

    public class OleDbCommand
    {
        public OleDbCommand(string commandText, OleDbConnection connection)
        {
            CommandText = commandText;
            Connection = connection;
        }

        public string CommandText { get; private set; }

        public OleDbConnection Connection { get; private set; }
    }

    public class OleDbDataAdapter
    {
        public OleDbCommand SelectCommand { get; set; }

        /// <summary>
        /// Runs "Select a,b,... FROM[sheet$]": the sheet's first row is its header (HDR=YES), and
        /// the named columns are taken by their header text in the order asked.
        /// </summary>
        public int Fill(DataSet dataSet, string srcTable)
        {
            // A command of another form matches nothing, and then no sheet is found either.
            var match = Regex.Match(SelectCommand.CommandText, @"^\s*select\s+(.+?)\s+from\s*\[(.+)\]\s*$", RegexOptions.IgnoreCase);
            var sheet = SelectCommand.Connection.Sheets.Tables[match.Groups[2].Value];
            if (sheet == null)
                throw new InvalidOperationException("No such sheet: " + match.Groups[2].Value);

            var header = sheet.Rows.Count > 0 ? sheet.Rows[0].ItemArray : new object[0];
            var table = new DataTable(srcTable);
            var indexes = new List<int>();
            foreach (var name in match.Groups[1].Value.Split(','))
            {
                var index = Array.FindIndex(header, cell => cell.ToString().Trim() == name.Trim());
                if (index < 0)
                    throw new InvalidOperationException("No such column: " + name.Trim());
                indexes.Add(index);
                table.Columns.Add(name.Trim(), typeof(object));
            }

            // Blank rows stay: Form1 closes a table on them.
            for (var i = 1; i < sheet.Rows.Count; i++)
            {
                var row = table.NewRow();
                for (var j = 0; j < indexes.Count; j++)
                {
                    row[j] = sheet.Rows[i][indexes[j]];
                }
                table.Rows.Add(row);
            }
            dataSet.Tables.Add(table);
            return table.Rows.Count;
        }

        public void Dispose()
        {
        }
    }
}
