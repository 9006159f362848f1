// Written from its one caller (ImportCSVFile, through ListItemHelper.ImportRows): a CSV reader over a TextReader
// with a header row, delimiter, quote, escape and comment characters, read as an IDataReader (Read, the
// row's values by header name; GetOrdinal gives -1 for an unknown header).
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;

namespace Prirador.Sharepoint.Activities.Net.Csv
{
    /// <summary>
    /// All is UnquotedOnly | QuotedOnly, so each bit decides trimming for one kind of field.
    /// </summary>
    [Flags]
    public enum ValueTrimmingOptions { None = 0, UnquotedOnly = 1, QuotedOnly = 2, All = 3 }

    public class CsvReader : IDataReader
    {
        private readonly TextReader reader;
        private readonly char delimiter, quote, escape, comment;
        private readonly ValueTrimmingOptions trimming;
        private readonly string[] headers;
        /// <summary>
        /// The current record; it is null before the first Read and after the last one.
        /// </summary>
        private string[] row;

        public CsvReader(TextReader reader, bool hasHeaders, char delimiter, char quote, char escape, char comment, ValueTrimmingOptions trimmingOptions)
        {
            this.reader = reader;
            this.delimiter = delimiter;
            this.quote = quote;
            this.escape = escape;
            this.comment = comment;
            trimming = trimmingOptions;
            // With headers, the first record is taken as the column names; an empty input leaves
            // no headers.
            var first = hasHeaders ? ReadRecord() : null;
            headers = first ?? new string[0];
        }

        public string[] GetFieldHeaders() { return headers; }

        /// <summary>
        /// Returns false at end of input, and row is then null.
        /// </summary>
        public bool Read() { row = ReadRecord(); return row != null; }

        /// <summary>The next record's fields; a quoted field may hold delimiters, doubled (escaped) quotes and line breaks.</summary>
        private string[] ReadRecord()
        {
            string line;
            // Empty lines and lines starting with the comment character are skipped between
            // records, never inside a quoted field.
            do { line = reader.ReadLine(); } while (line != null && (line.Length == 0 || line[0] == comment));
            if (line == null) return null;
            var fields = new List<string>();
            var field = new StringBuilder();
            bool quoted = false, wasQuoted = false;
            for (var i = 0; ; i++)
            {
                // At the end of a line inside quotes, the record continues on the next line,
                // joined with '\n'. If the input ends inside quotes, the field closes with what
                // was read.
                if (i == line.Length)
                {
                    if (!quoted) break;
                    var next = reader.ReadLine();
                    if (next == null) break;
                    field.Append('\n');
                    line = next;
                    i = -1;
                    continue;
                }
                var c = line[i];
                if (quoted)
                {
                    // Inside quotes, escape followed by quote gives a literal quote, so with
                    // escape equal to quote "" reads as one ". Any other quote ends the quoted
                    // part.
                    if (c == escape && i + 1 < line.Length && line[i + 1] == quote) { field.Append(quote); i++; }
                    else if (c == quote) quoted = false;
                    else field.Append(c);
                }
                else if (c == quote && field.ToString().Trim().Length == 0) { field.Clear(); quoted = wasQuoted = true; }
                else if (c == delimiter) { fields.Add(Trim(field.ToString(), wasQuoted)); field.Clear(); wasQuoted = false; }
                else field.Append(c);
            }
            // The last field is always added, so "a," gives "a" and an empty field.
            fields.Add(Trim(field.ToString(), wasQuoted));
            return fields.ToArray();
        }

        private string Trim(string value, bool wasQuoted)
        {
            // Trimming depends on the field's kind: with QuotedOnly, a quoted " x " becomes "x"
            // while an unquoted one keeps its spaces.
            var trim = wasQuoted ? (trimming & ValueTrimmingOptions.QuotedOnly) != 0 : (trimming & ValueTrimmingOptions.UnquotedOnly) != 0;
            return trim ? value.Trim() : value;
        }

        /// <summary>
        /// Matching ignores case, and with duplicate headers the first wins; -1 means no header
        /// matches.
        /// </summary>
        public int GetOrdinal(string name) { return Array.FindIndex(headers, h => string.Equals(h, name, StringComparison.OrdinalIgnoreCase)); }
        /// <summary>
        /// Null for an unknown header or for a record shorter than the header row.
        /// </summary>
        public object this[string name] { get { var i = GetOrdinal(name); return i < 0 || i >= row.Length ? null : row[i]; } }
        public object this[int i] { get { return row[i]; } }
        public int FieldCount { get { return headers.Length; } }
        public string GetName(int i) { return headers[i]; }
        public object GetValue(int i) { return row[i]; }
        public string GetString(int i) { return row[i]; }
        /// <summary>
        /// A field the current record lacks counts as DB null; an empty string does not.
        /// </summary>
        public bool IsDBNull(int i) { return i >= row.Length; }
        /// <summary>
        /// Copies as many fields as both the array and the record hold, and returns that count.
        /// </summary>
        public int GetValues(object[] values) { var n = Math.Min(values.Length, row.Length); Array.Copy(row, values, n); return n; }
        public Type GetFieldType(int i) { return typeof(string); }
        public string GetDataTypeName(int i) { return "String"; }
        public int Depth { get { return 0; } }
        public bool IsClosed { get; private set; }
        public int RecordsAffected { get { return -1; } }
        /// <summary>
        /// Closing also disposes the underlying TextReader.
        /// </summary>
        public void Close() { IsClosed = true; reader.Dispose(); }
        public void Dispose() { Close(); }
        public DataTable GetSchemaTable() { throw new NotSupportedException(); }
        public bool NextResult() { return false; }
        /// <summary>
        /// The typed getters parse the field text, numbers and dates with the current culture, and
        /// throw on text that does not parse.
        /// </summary>
        public bool GetBoolean(int i) { return bool.Parse(row[i]); }
        public byte GetByte(int i) { return byte.Parse(row[i]); }
        public long GetBytes(int i, long fieldOffset, byte[] buffer, int bufferoffset, int length) { throw new NotSupportedException(); }
        public char GetChar(int i) { return row[i][0]; }
        public long GetChars(int i, long fieldoffset, char[] buffer, int bufferoffset, int length) { throw new NotSupportedException(); }
        public IDataReader GetData(int i) { throw new NotSupportedException(); }
        public DateTime GetDateTime(int i) { return DateTime.Parse(row[i]); }
        public decimal GetDecimal(int i) { return decimal.Parse(row[i]); }
        public double GetDouble(int i) { return double.Parse(row[i]); }
        public float GetFloat(int i) { return float.Parse(row[i]); }
        public Guid GetGuid(int i) { return new Guid(row[i]); }
        public short GetInt16(int i) { return short.Parse(row[i]); }
        public int GetInt32(int i) { return int.Parse(row[i]); }
        public long GetInt64(int i) { return long.Parse(row[i]); }
    }
}
