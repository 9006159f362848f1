/*
 * Describes one field placed in a section's grid: its row and cell position, spans, border type,
 * label settings, tab index, unique id, localized labels and the control that renders it.
 * XmlSerializer writes the scalar values as attributes of an Item element and writes Labels as a
 * Labels element holding Label children. FormController.CreateFormItemPrimitive fills every value
 * except BorderType and HandlerName.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI.WebControls;
using System.Xml.Serialization;

namespace Prirador.BusinessFoundation.MetaForm
{
    [XmlRoot(Namespace = "TableLayout", ElementName = "Item")]
    [Serializable]
    public class FormItem
    {
        private int _rowIndex;

        [XmlAttribute("rowIndex")]
        public int RowIndex
        {
            get { return _rowIndex; }
            set { _rowIndex = value; }
        }

        private int _cellIndex;

        [XmlAttribute("cellIndex")]
        public int CellIndex
        {
            get { return _cellIndex; }
            set { _cellIndex = value; }
        }

        private int _rowSpan;

        [XmlAttribute("rowSpan")]
        public int RowSpan
        {
            get { return _rowSpan; }
            set { _rowSpan = value; }
        }

        private int _colSpan;

        [XmlAttribute("colSpan")]
        public int ColSpan
        {
            get { return _colSpan; }
            set { _colSpan = value; }
        }

        private int _borderType;
        [XmlAttribute("borderType")]
        public int BorderType
        {
            get { return _borderType; }
            set { _borderType = value; }
        }

        private bool _showLabel;

        [XmlAttribute("showLabel")]
        public bool ShowLabel
        {
            get { return _showLabel; }
            set { _showLabel = value; }
        }

        private string _labelWidth;

        /// <summary>
        /// Kept as text. CreateFormItemPrimitive stores the output of Unit.ToString, for example
        /// Unit.Pixel(120) becomes "120px".
        /// </summary>
        [XmlAttribute("labelWidth")]
        public string LabelWidth
        {
            get { return _labelWidth; }
            set { _labelWidth = value; }
        }

        private string _uid;

        /// <summary>
        /// CreateFormItemPrimitive sets this to a new Guid in "N" format: 32 hex digits with no
        /// dashes.
        /// </summary>
        [XmlAttribute("uid")]
        public string Uid
        {
            get { return _uid; }
            set { _uid = value; }
        }
        /// <summary>
        /// List of labels
        /// </summary>
        private List<FormLabel> _labels = new List<FormLabel>();

        [XmlArray("Labels")]
        [XmlArrayItem("Label")]
        public List<FormLabel> Labels
        {
            get { return _labels; }
            set { _labels = value; }
        }

        private short _tabIndex;
        [XmlAttribute("tabIndex")]
        public short TabIndex
        {
            get { return _tabIndex; }
            set { _tabIndex = value; }
        }

        private FormControl _control;
        /// <summary>
        /// With no XML attribute, this is written as a Control child element whose content
        /// FormControl writes itself. FormControl's ReadXml stops at that same Control end tag.
        /// </summary>
        public FormControl Control
        {
            get { return _control; }
            set { _control = value; }
        }

        [XmlAttribute("handler")]
        public string HandlerName { get; set; }

    }
}
