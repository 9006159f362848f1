/*
 * Holds the outer grid of a form (total width, a column width list, cell padding and the rows) and
 * serializes it by hand as a Table element in the TableLayout namespace. WriteXml writes the xsi
 * and xsd namespace declarations and the three attributes, then each row through FormRow's own
 * serialization. ReadXml reads the attributes while still positioned on the Table start tag, then
 * walks forward collecting Row elements until the Table end tag or end of input and steps past
 * that end tag. FormRenderer parses Width and each Columns entry with Unit.Parse and applies
 * CellPadding only when it is above zero.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;

namespace Prirador.BusinessFoundation.MetaForm
{
    [Serializable]
    [XmlRoot(ElementName = "Table", Namespace = "TableLayout")]
    public class FormTable : IXmlSerializable
    {
        
        private string _width;
        /// <summary>
        /// ';'-separated widths such as "200px;*", where "*" leaves that column's width unset.
        /// </summary>
        private string _columns;
        private int _cellPadding;
        private List<FormRow> _rows = new List<FormRow>();

        
        /// <summary>
        /// XmlSerializer creates the instance through this constructor before calling ReadXml.
        /// </summary>
        public FormTable()
        {
        }

        public FormTable(string width, string columns, int cellPadding)
        {
            _width = width;
            _columns = columns;
            _cellPadding = cellPadding;
        }

        [XmlAttribute("width")]
        public string Width
        {
            get
            {
                return _width;
            }
            set
            {
                _width = value;
            }
        }

        [XmlAttribute("columns")]
        public string Columns
        {
            get
            {
                return _columns;
            }
            set
            {
                _columns = value;
            }
        }

        [XmlAttribute("cellPadding")]
        public int CellPadding
        {
            get
            {
                return _cellPadding;
            }
            set
            {
                _cellPadding = value;
            }
        }

        [XmlArray("")]
        [XmlArrayItem("Row")]
        public List<FormRow> Rows
        {
            get
            {
                return _rows;
            }
            set
            {
                _rows = value;
            }
        }

        #region IXmlSerializable Members

        System.Xml.Schema.XmlSchema IXmlSerializable.GetSchema()
        {
            return null;
        }

        void IXmlSerializable.WriteXml(System.Xml.XmlWriter writer)
        {
            writer.WriteAttributeString("xmlns", "xsi", "http://www.w3.org/2000/xmlns/", "http://www.w3.org/2001/XMLSchema-instance");
            writer.WriteAttributeString("xmlns", "xsd", "http://www.w3.org/2000/xmlns/", "http://www.w3.org/2001/XMLSchema");
            writer.WriteAttributeString("width", this.Width);
            writer.WriteAttributeString("columns", this.Columns);
            // Written with ToString and read back with int.Parse, so an integer round-trips
            // exactly.
            writer.WriteAttributeString("cellPadding", this.CellPadding.ToString());

            var rs = new XmlSerializer(typeof(FormRow));
            foreach(var r in Rows)
            {
                rs.Serialize(writer, r);
            }
        }

        void IXmlSerializable.ReadXml(System.Xml.XmlReader reader)
        {
            // Captured before anything moves the reader, because an empty element has no end tag
            // to look for.
            bool wasEmpty = reader.IsEmptyElement;
            // Attributes must be read now: GetAttribute works on the current element, and Read
            // moves off it.
            this.Width = reader.GetAttribute("width");
            this.Columns = reader.GetAttribute("columns");
            // cellPadding is required, since a missing attribute gives int.Parse a null and it
            // throws.
            this.CellPadding = int.Parse(reader.GetAttribute("cellPadding"));
            if (!wasEmpty)
            {
                if (reader.Read())
                {
                    var rs = new XmlSerializer(typeof(FormRow));
                    while (!((reader.Name == "Table") && (reader.NodeType == XmlNodeType.EndElement)))
                    {
                        if (reader.Name == "Row")
                        {
                            // Deserialize consumes the whole Row element, leaving the reader on
                            // the next node.
                            Rows.Add((FormRow)rs.Deserialize(reader));
                        }
                        else
                        {
                            reader.Read();
                        }
                        if (reader.EOF)
                        {
                            break;
                        }
                    }
                    if ((reader.Name == "Table") && (reader.NodeType == XmlNodeType.EndElement))
                    {
                        reader.Read();
                        return;
                    }
                }


            }
            else
            {
                reader.Read();
            }
        }

        #endregion
    }
}
