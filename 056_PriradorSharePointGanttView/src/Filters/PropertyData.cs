/*
 * Describes one filterable field: the text shown to the user, the property or column name and, for
 * list columns, the column info. Ordering, equality and hash code all use Description alone, so
 * two entries with the same text count as equal.
 */
using System;

namespace Prirador.SharePoint.GanttView.Filters
{
    public class PropertyData : IComparable
    {
        private string description;
        private string propertyName;
        private TaskColumnInfo columnInfo;

        #region Properties
        public string Description
        {
            get { return description; }
            set { description = value; }
        }

        public string PropertyName
        {
            get { return propertyName; }
            set { propertyName = value; }
        }

        public TaskColumnInfo ColumnInfo
        {
            get { return columnInfo; }
            set { columnInfo = value; }
        }
        #endregion
        #region IComparable Members

        int IComparable.CompareTo(object obj)
        {
            // Culture-sensitive comparison that places a null Description before any text.
            return string.Compare(Description, ((PropertyData)obj).Description);
        }

        public override bool Equals(object obj)
        {
            return string.Equals(Description, ((PropertyData)obj).Description);
        }

        public override int GetHashCode()
        {
            return Description.GetHashCode();
        }

        #endregion

    }
}
