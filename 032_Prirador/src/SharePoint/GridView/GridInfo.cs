/*
 * Holds the settings of a client-side grid and renders them through ToString as one JSON-like
 * object text. Most properties serialize as ordinary JSON values. Six properties (pager,
 * gridComplete, postData, serializeSubGridData, subGridModel, resizeStop) instead return their
 * value wrapped in a divider marker. ToString strips that marker together with the enclosing
 * double quotes, so those values appear in the output as raw script rather than as strings. Each
 * grid column is described by a GridColumnInfo entry in colModel.
 */
using System.Collections.Generic;
using System.Web.Script.Serialization;
using System;

namespace Prirador.SharePoint.GridView
{
    [Serializable]
    public class GridInfo
    {
        /// <summary>
        /// Marker placed on both sides of raw-script values. It must not occur in any other
        /// serialized value, because ToString removes every occurrence that sits next to a double
        /// quote.
        /// </summary>
        private string _quotDivider = "%%qout::";
        private string _pager;
        private string _gridComplete;

        private string _mtype;
        private string _postData;

        private bool _subGrid;
        private string _subgridtype;
        private string _serializeSubGridData;
        private string _subGridUrl;
        private string _subGridModel;
        
        private string _sortname = string.Empty;
        private string _sortorder = "asc";

        private string _width;
        private string _height;

        private string _resizeStop;

        /// <summary>
        /// Reads null or empty as an empty string, so the serialized sortname is never null.
        /// </summary>
        public string sortname 
        { 
            get
            {
                if (!string.IsNullOrEmpty(_sortname))
                {
                    return _sortname;
                }

                return string.Empty;
            }

            set
            {
                _sortname = value;
            }
        }

        /// <summary>
        /// Defaults to "asc"; setting null or empty makes it read as an empty string.
        /// </summary>
        public string sortorder 
        { 
            get
            {
                if (!string.IsNullOrEmpty(_sortorder))
                {
                    return _sortorder;
                }

                return string.Empty;
            }
            set
            {
                _sortorder = value;
            }
        }

        public string url { get; set; }

        public string datatype { get; set; }

        public List<string> colName { get; set; }

        public int rowNum { get; set; }

        public List<int> rowList { get; set; }

        public List<GridColumnInfo> colModel { get; set; }


        public string pager 
        {
            get
            {
                // Wrapped in the divider so ToString emits the value unquoted, as a script
                // expression; a null value is emitted as the script literal null.
                return string.Format( "{0}{1}{0}", _quotDivider, _pager ?? "null" );
            }

            set
            {
                _pager = value;
            }
        }

        public bool viewrecords { get; set; }

        public string gridComplete 
        { 
            get
            {
                return string.Format("{0}{1}{0}", _quotDivider, _gridComplete ?? "null");
            }
            set
            {
                _gridComplete = value;
            }
        }

        public string mtype
        { 
            get
            {
                return _mtype;
            }

            set
            {
                _mtype = value;
            }
        }

        public string postData 
        { 
            get
            {
                return string.Format("{0}{1}{0}", _quotDivider, _postData ?? "null");;
            }
            set
            {
                _postData = value;
            }
        }

        public bool subGrid 
        {
            get
            {
                return this._subGrid;
            }
            set
            {
                this._subGrid = value;
            }
        }
        public string subgridtype 
        { 
            get
            {
                return this._subgridtype;
            }

            set
            {
                this._subgridtype = value;
            }
        }

        public string serializeSubGridData 
        { 
            get
            {
                return string.Format("{0}{1}{0}", _quotDivider, _serializeSubGridData ?? "null");
            }
            set
            {
                _serializeSubGridData = value;
            }
        }
        public string subGridUrl 
        { 
            get
            {
                return _subGridUrl;
            }

            set
            {
                _subGridUrl = value;
            }
        }

        public string subGridModel 
        { 
            get
            {
                return string.Format("{0}{1}{0}", _quotDivider, _subGridModel ?? "null");
            }
            set
            {
                _subGridModel = value;
            }
        }

        /// <summary>
        /// Always reads as "100%", whatever value was set, so the serialized width and autowidth
        /// never depend on the stored value.
        /// </summary>
        public string width 
        { 
            get
            {
                return "100%";
            }
            set
            {
                _width = value;
            }
        }

        public string height 
        { 
            get
            {
                return _height;
            }
            set
            {
                _height = value;
            }
        }

        /// <summary>
        /// Since width always reads "100%", this is always true, and it is emitted as a read-only
        /// serialized property.
        /// </summary>
        public bool autowidth 
        {
            get
            {
                return this.width == "100%";
            }
        }

        public string resizeStop
        {
            get
            {
                return string.Format("{0}{1}{0}", _quotDivider, _resizeStop ?? "null");
            }
            set
            {
                _resizeStop = value;
            }
        }        

        public override string ToString()
        {
            // Values wrapped in the divider are emitted as raw script: the divider and its
            // surrounding double quotes are stripped after serialization.
            JavaScriptSerializer serializer = new JavaScriptSerializer();            
            // Example: pager set to "#pager" serializes as "pager":"%%qout::#pager%%qout::".
            // Removing the quote-then-divider and divider-then-quote pairs gives "pager":#pager.
            // An unset pager gives "pager":null.
            string qoutDivStr = string.Format("\"{0}", _quotDivider);
            string divqoutStr = string.Format("{0}\"", _quotDivider);

            string result = serializer.Serialize(this);

            return result
                .Replace(qoutDivStr, string.Empty)
                .Replace(divqoutStr, string.Empty)
                .Replace(@"\u0027", "'")
                .Replace("'", @"\'");
        }
    }    


    /// <summary>
    /// Describes one grid column for colModel. The constructors chain, so fields that are not
    /// passed keep their defaults: width 0 and sortable false.
    /// </summary>
    [Serializable]
    public class GridColumnInfo
    {
        public string name { get; set; }
        public string index { get; set; }
        public int width { get; set; }
        public bool sortable { get; set; }

        public GridColumnInfo() { }

        public GridColumnInfo(string name, string index)
            : this()
        {
            this.name = name;
            this.index = index;
        }

        public GridColumnInfo(string name, string index, int width)
            : this(name, index)
        {
            this.width = width;
        }

        public GridColumnInfo(string name, string index, int width, bool sortable)
            : this(name, index, width)
        {
            this.sortable = sortable;
        }
    }
}
