/*
 * Splits a CRLF-separated text report into string-typed DataTables. Each table starts with a
 * header line followed by a line beginning with two dashes, whose dash runs mark the column
 * boundaries; in Blue Cherry mode columns are instead fixed at 12 characters. The constructor
 * moves a shared cursor through the lines: GetTable calls ParseHeader to fix column positions and
 * names, then reads rows until the table ends. The column positions and the current table are
 * fields reset for each table, so every row is cut with its own header's layout. The parsed tables
 * can then be searched by column names.
 */
using System.Data;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System;

namespace BraraTix
{
    public class ResultTables
    {
        public List<DataTable> Value = new List<DataTable>();
        private static Regex rgxLineSeparater = new Regex("\r\n");
        /// <summary>
        /// Line cursor into FormattedData, shared by every parsing method; it only moves forward.
        /// </summary>
        int RecordIndex;
        string[] FormattedData;
        DataTable CurrentTable;
        /// <summary>
        /// Per-table (start, end) character positions. End is inclusive in dash mode; in Blue
        /// Cherry mode it is exclusive and not used for cutting.
        /// </summary>
        List<Tuple<int, int>> ColumnPositioning;
        bool _isBlueCherry;

        public ResultTables(string formattedData, bool isBlueCherry = false)
        {
            _isBlueCherry = isBlueCherry;
            // Outer CR/LF characters are trimmed so the data does not begin or end with an empty
            // line. Because only "\r\n" splits, a lone "\n" stays inside a line.
            FormattedData = rgxLineSeparater.Split(formattedData.Trim(new char[] { '\n', '\r' }));
            DataTable table = GetTable();
            // Lines that do not begin a header, such as a blank line between two tables, are
            // skipped; parsing stops when no further header is found.
            while (RecordIndex <= FormattedData.Length)
            {
                if (table == null) return;
                Value.Add(table);
                table = GetTable();
            }

        }
        private DataTable GetTable()
        {
            ColumnPositioning = new List<Tuple<int, int>>();
            CurrentTable = new DataTable();
            while (RecordIndex < FormattedData.Length && !IsHeaderLine(RecordIndex)) RecordIndex++;
            if (!ParseHeader()) return null;
            // A table ends at a blank line, at the end of the data, or at a line that itself
            // starts a new header; that header stays at the cursor for the next GetTable.
            while (IsTableLine(RecordIndex) && !IsHeaderLine(RecordIndex))
            {
                string[] res = SplitTableLine();
                // SplitTableLine never returns null, so every table line becomes a row. Rows
                // shorter than the header's column extents get shortened or empty cells.
                if (res != null)
                {
                    CurrentTable.Rows.Add(res);
                }
                RecordIndex++; 
            }
            return CurrentTable;
        }
        private bool ParseHeader()
        {
            if (IsHeaderLine(RecordIndex))
            {
                //Build Column positions from the '-' dashed index line. NB .trim() trims col ends
                string header2 = FormattedData[RecordIndex + 1];

                // If Blue Cherry, each column takes up 12 spaces
                if(_isBlueCherry)
                {
                    // Integer division drops a trailing partial column. For example, a
                    // 30-character dashed line gives columns 0–12 and 12–24, and the last 6
                    // characters are ignored.
                    for(int i = 0; i < header2.Length / 12; i++)
                    {
                        int ColumnStart = i * 12;
                        int ColumnEnd = (i + 1) * 12;
                        ColumnPositioning.Add(Tuple.Create(ColumnStart, ColumnEnd));
                    }
                }
                else
                {
                    int pos = 0;
                    while (pos < header2.Length)
                    {
                        // With "-----  ---", the first pass finds start 0 and end 4 (a dash
                        // followed by two spaces), then resumes at 5. The second pass finds start
                        // 7 and no end, so end becomes 9. Dash runs separated by only one space
                        // merge into one column.
                        int ColumnStart = header2.IndexOf('-', pos);//First single '-' in run of '--'
                        int ColumnEnd = header2.IndexOf("-  ", pos);//Find last '-' in run of '--'
                        if (ColumnStart == -1) { break; } //no more tokens.
                        if (ColumnEnd == -1) { ColumnEnd = header2.Length - 1; } //last columns
                        ColumnPositioning.Add(Tuple.Create(ColumnStart, ColumnEnd)); //Add Column Character Index Positions
                        pos = ColumnEnd + 1; //next
                    }
                }
                

                //Build Columns
                foreach (string name in SplitTableLine())
                {
                    // Repeated header names get a suffix, so a second "FEV1" becomes "FEV1-1".
                    string colName = name;
                    if (CurrentTable.Columns.Contains(colName)) 
                        colName = NewColumnName(colName);
                    CurrentTable.Columns.Add(colName, typeof(string));
                }
                // Skips past the header line and the dashed line.
                RecordIndex += 2;
                return true;
            }
            return false;
        }
        private string[] SplitTableLine()
        {
            string dataBlock = FormattedData[RecordIndex];
            string[] splitCells = new string[ColumnPositioning.Count];
            for (int i = 0; i < ColumnPositioning.Count; i++)
            {
                Tuple<int, int> span = ColumnPositioning[i];
                string cell = null;
                // Blue Cherry cells are always 12 characters from the start. Otherwise the span is
                // inclusive, so a 0..4 column takes 5 characters.
                if (span.Item1 >= dataBlock.Length)
                    cell = string.Empty;
                else if(_isBlueCherry)
                    cell = dataBlock.Substring(span.Item1, Math.Min(12, dataBlock.Length - span.Item1)).Trim();
                else
                    cell = dataBlock.Substring(span.Item1, Math.Min((span.Item2 - span.Item1) + 1, dataBlock.Length - span.Item1)).Trim();
                splitCells[i] = cell;
            }
            return splitCells;
        }
        private string NewColumnName(string name)
        {
            // Tries suffixes -1 through -99. If all are taken, the name is returned unchanged and
            // Columns.Add then throws DuplicateNameException.
            for (int i = 1; i < 100; i++)
            {
                string nn = name + "-" + i.ToString();
                if (!CurrentTable.Columns.Contains(nn))
                    return nn;
            }
            return name;
        }
        private bool IsHeaderLine(int index)
        {
            // A single leading dash on the following line is not enough; it must start with "--".
            return IsTableLine(index) && IsTableLine(index + 1) && IsHeaderDelimiterRow(index + 1);
        }
        private bool IsHeaderDelimiterRow(int index)
        {
            if (index < FormattedData.Length)
            {
                string s = FormattedData[index];
                return (s.Length > 1 && s[0] == '-'&& s[1] == '-');
            }
            return false;
        }
        private bool IsTableLine(int index)
        {
            return ((index < FormattedData.Length) && !string.IsNullOrWhiteSpace((FormattedData[index])));
        }

        /// <summary>
        /// Returns the first table in parse order that contains every name; extra columns are
        /// allowed. Passing no names matches the first table.
        /// </summary>
        public DataTable FindTableByColumnNames(params string[] colNames)
        {
            if (Value != null)
            {
                foreach (DataTable t in Value)
                {
                    bool match = true;
                    for (int i = 0; i < colNames.Length && match; i++)
                        match = match && t.Columns.Contains(colNames[i]);
                    if (match)
                        return t;
                }

            }
            return null;
        }
        /// <summary>
        /// Requires the column count to equal the number of names, so a table matches only with
        /// exactly these columns in any order. Returns an empty list when nothing matches.
        /// </summary>
        public List<DataTable> FindTablesByColumnNames(params string[] colNames)
        {
            if (Value != null)
            {
                List<DataTable> matchingTables = new List<DataTable>();
                foreach (DataTable t in Value)
                {
                    bool match = true;
                    if (colNames.Length == t.Columns.Count)
                    {
                        for (int i = 0; i < colNames.Length && match; i++)
                            match = match && t.Columns.Contains(colNames[i]);
                        if (match)
                            matchingTables.Add(t);
                    }
                }
                return matchingTables;
            }
            return null;
        }
        public string[] RetrieveSpiroParameters()
        {
            // Slots 0–1 hold pre FEV1/FVC, 2–3 hold post FEV1/FVC, and 4–5 hold base/post PEF. A
            // slot stays empty when its value is not found.
            string[] pft = { string.Empty, string.Empty, string.Empty, string.Empty,  string.Empty, string.Empty  };
            DataTable stageTable = FindTableByColumnNames("Stage", "FEV1", "PEF", "FVC");
            if (stageTable != null)
            {
                // "Test" is not among the searched names, so a matching table without that column
                // makes Field throw. Only the first row marked "+" in table order is used.
                List<DataRow> rowsPre = stageTable.AsEnumerable().Where(row => row.Field<string>("Stage") == "Base" && row.Field<string>("Test") == "+").ToList();
                List<DataRow> rowsPost = stageTable.AsEnumerable().Where(row => row.Field<string>("Stage") == "Post1" && row.Field<string>("Test") == "+").ToList();
                if (rowsPre.Count > 0)
                {
                    DataRow r = rowsPre[0];
                    pft[0] = r["FEV1"] as string;
                    pft[1] = r["FVC"] as string;
                }
                if (rowsPost.Count > 0)
                {
                    DataRow r = rowsPost[0];
                    pft[2] = r["FEV1"] as string;
                    pft[3] = r["FVC"] as string;
                }
            }
            DataTable indexTable = FindTableByColumnNames("Index", "Base", "Post1");
            if (indexTable != null)
            {
                DataRow pefRow = indexTable.AsEnumerable().Where(row => row.Field<string>("Index") == "PEF").FirstOrDefault();
                if (pefRow != null)
                {
                    pft[4] = ExtractValue(pefRow["Base"] as string);
                    pft[5] = ExtractValue(pefRow["Post1"] as string);
                }
            }
            return pft;
        }
        private static Regex rgxWhiteSpace = new Regex(@"\s+");
        private static string ExtractValue(string s)
        {
            if (!string.IsNullOrEmpty(s))
            {
                // Whitespace is removed before the unit, so " 412 l/min" becomes "412l/min" and
                // then "412". Null or empty input is returned unchanged.
                s = rgxWhiteSpace.Replace(s, string.Empty);
                s = s.Replace("l/min", string.Empty);
            }
            return s;
        }
    }
}
