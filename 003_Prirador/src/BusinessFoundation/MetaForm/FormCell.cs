/*
 * Represents one cell of the form's layout table: a column span, a name and an ordered list of
 * sections, with hand-written XML through IXmlSerializable. WriteXml puts colSpan and name in
 * attributes and writes each section as a child element via XmlSerializer. ReadXml reverses this
 * and leaves the reader just past the cell, so an enclosing XmlSerializer can carry on with the
 * next sibling. ColSpan starts at 1 and Sections as an empty list.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI.WebControls;
using System.Xml;
using System.Xml.Serialization;

namespace Prirador.BusinessFoundation.MetaForm
{
    [XmlRoot(Namespace = "TableLayout", ElementName = "Cell")]
    [Serializable]
    public class FormCell : IXmlSerializable
    {
        #region IXmlSerializable Members

        System.Xml.Schema.XmlSchema IXmlSerializable.GetSchema()
        {
            return null;
        }


        void IXmlSerializable.WriteXml(XmlWriter writer)
        {
            writer.WriteAttributeString("colSpan", ColSpan.ToString());
            writer.WriteAttributeString("name", Name);

            XmlSerializer serializer = new XmlSerializer(typeof(FormSection));

            //объектов
            foreach (FormSection item in Sections)
            {
                serializer.Serialize(writer, item);
            }
        }

        void IXmlSerializable.ReadXml(XmlReader reader)
        {
            // Captured before the attributes are read, because a self-closing Cell element has no
            // end tag and must be passed with a single Read.
            bool isEmptyElem = reader.IsEmptyElement;

            // Int32.Parse throws when colSpan is missing or not a number, so every stored cell
            // needs this attribute.
            ColSpan = Int32.Parse(reader.GetAttribute("colSpan"));
            Name = reader.GetAttribute("name");


            if (!isEmptyElem)
            {
                if (reader.Read())
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(FormSection));

                    // Section elements are consumed whole by the deserializer. Any other node is
                    // stepped over one Read at a time, and the EOF check stops the loop on
                    // truncated input.
                    while (!(reader.Name == "Cell" && reader.NodeType == XmlNodeType.EndElement))
                    {
                        if (reader.Name == "Section")
                        {
                            Sections.Add((FormSection)serializer.Deserialize(reader));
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
                    // Consumes the closing Cell tag so the reader ends on the node after this
                    // cell.
                    if (reader.Name == "Cell" && reader.NodeType == XmlNodeType.EndElement)
                    {
                        reader.Read();

                    }
                }
            }
            else
            {
                reader.Read();
            }
        }

        #endregion


        public FormCell()
        { }


        public FormCell(string Name)
        {
            this._name = Name;
        }

        public FormCell(string Name, int ColSpan)
        {
            this._name = Name;
            this._colSpan = ColSpan;
        }

        private string _name;
        private int _colSpan = 1;

        [XmlAttribute(AttributeName = "colSpan")]
        public int ColSpan
        {
            get { return _colSpan; }
            set { _colSpan = value; }
        }

        [XmlAttribute(AttributeName = "name")]
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        private List<FormSection> _sections = new List<FormSection>();

        public List<FormSection> Sections
        {
            get { return _sections; }
            set { _sections = value; }
        }
    }
}
