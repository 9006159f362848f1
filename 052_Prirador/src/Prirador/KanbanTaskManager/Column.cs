/*
 * Holds one board column's title, WIP limit, position and visibility, plus a list type that XML
 * serialization reads and writes under a Columns root element.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Prirador.KanbanTaskManager
{
    public class Column
    {
        #region Properties

        #region Public Properties

        public string Title { get; set; }

        public int WipLimit { get; set; }

        /// <summary>
        /// One-based position on the board, taken from choice order or from the row's position
        /// dropdown.
        /// </summary>
        public int Index { get; set; }

        public bool Display { get; set; }

        #endregion Public Properties

        #endregion Properties
    }

    [XmlRoot("Columns")]
    public class Columns : List<Column>
    {
    }
}
