using System.Collections.Generic;
using System.Web.Script.Serialization;
using System.Text.RegularExpressions;
using System;

namespace Prirador.SharePoint.GridView
{
    [Serializable]
    public class GridJsonData
    {
        /// <summary>
        /// Lower-case member names are the JSON keys the browser grid reads; renaming a property
        /// renames the key.
        /// </summary>
        public int page { get; set; }

        public int total { get; set; }

        public int records { get; set; }

        /// <summary>
        /// Left null by the three-argument constructor, so it serializes as null rather than an
        /// empty array.
        /// </summary>
        public List<GridJsonDataRow> rows { get; set; }

        public GridJsonData() { }

        public GridJsonData(int page, int total, int records)
            : this()
        {
            this.page = page;
            this.total = total;
            this.records = records;
        }

        public GridJsonData(int page, int total, int records, List<GridJsonDataRow> rows)
            : this(page, total, records)
        {
            this.rows = rows;
        }

        public override string ToString()
        {
            // JavaScriptSerializer escapes angle brackets as unicode sequences; the browser
            // turns them back into angle brackets when it parses the JSON.
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            string res = serializer.Serialize(this);

            // Collapses an escaped backslash run of exactly three to one, so an escape sequence placed in
            // a cell survives serialization as a single backslash before its code.
            return Regex.Replace(res, @"(?<!\\)\\\\\\(?!\\)", @"\");
        }
    }

    //rows:[{id: 1, cell: []}]
    [Serializable]
    public class GridJsonDataRow
    {
        /// <summary>
        /// Shape per row is {id, cell}, with cell values in column order.
        /// </summary>
        public string id { get; set; }
        public List<string> cell { get; set; }

        public GridJsonDataRow() { }

        public GridJsonDataRow(string id)
            : this()
        {
            this.id = id;
        }

        public GridJsonDataRow(string id, List<string> cell)
            : this(id)
        {
            this.cell = cell;
        }
    }
}
