/*
 * Holds one row of a table-layout form as a list of FormCell objects and serializes it by hand as
 * a Row element in the TableLayout namespace. WriteXml emits each cell through an XmlSerializer
 * for FormCell and writes no row attributes. ReadXml walks forward from the Row start tag,
 * deserializing every Cell element and skipping other nodes until it reaches the Row end tag or
 * end of input, then steps past that end tag.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;

namespace Prirador.BusinessFoundation.MetaForm
{
    [Serializable]
    [XmlRoot(ElementName="Row", Namespace="TableLayout")]
    public class FormRow: IXmlSerializable
    {
        
        private List<FormCell> _cells = new List<FormCell>();
        
        
        public FormRow()
	    {
            
	    }

        /// <summary>
        /// FormRenderer reads each cell's ColSpan from this list to build the row's span string.
        /// </summary>
        public List<FormCell> Cells
        {
            get
            {
                return _cells;
            }
            set
            {
                _cells = value;
            }
        }

        #region IXmlSerializable Members

        System.Xml.Schema.XmlSchema IXmlSerializable.GetSchema()
        {
            return null;
        }

        void IXmlSerializable.WriteXml(System.Xml.XmlWriter writer)
        {
            var fcs = new XmlSerializer(typeof(FormCell));
            foreach (var fc in Cells)
            {
                fcs.Serialize(writer, fc);
            }
        }

        void IXmlSerializable.ReadXml(System.Xml.XmlReader reader)
        {
            // An empty Row element has no end tag, so the reader only advances past it and Cells
            // stays empty.
            bool wasEmpty = reader.IsEmptyElement;

            if (!wasEmpty)
            {
                if (reader.Read())
                {
                    var fcs = new XmlSerializer(typeof(FormCell));
                    while (!((reader.Name == "Row") && (reader.NodeType == XmlNodeType.EndElement)))
                    {
                        if (reader.Name == "Cell")
                        {
                            // Deserialize consumes the whole Cell element, so this branch needs no
                            // extra Read.
                            Cells.Add((FormCell)fcs.Deserialize(reader));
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
                    if ((reader.Name == "Row") && (reader.NodeType == XmlNodeType.EndElement))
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
