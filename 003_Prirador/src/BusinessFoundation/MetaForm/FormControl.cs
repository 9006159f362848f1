/*
 * Models a control placed in a form section or item: a type string, a bag of free-form string
 * attributes, an optional Prop child and an ordered list of Item children, all serialized by hand.
 * Uid, Width, Columns, Source, CellPadding and ReadOnly read and write entries of the Attributes
 * collection, so they round-trip as plain XML attributes with no extra code. ReadXml copies every
 * attribute except controlType into Attributes, then walks child nodes until the Control end
 * element and leaves the reader after it.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI.WebControls;
using System.Xml;
using System.Xml.Serialization;
using System.Collections.Specialized;

namespace Prirador.BusinessFoundation.MetaForm
{
    [XmlRoot(Namespace = "TableLayout", ElementName = "Control")]
    [Serializable]
    public class FormControl : IXmlSerializable
    {
        #region IXmlSerializable Members

        System.Xml.Schema.XmlSchema IXmlSerializable.GetSchema()
        {
            return null;
        }


        void IXmlSerializable.WriteXml(XmlWriter writer)
        {
            // controlType comes from Type, not from Attributes. ReadXml skips it when filling
            // Attributes, so it is not stored twice.
            writer.WriteAttributeString("controlType", Type);

            foreach (string item in Attributes.AllKeys)
            {
                writer.WriteAttributeString(item, Attributes[item]);
            }

            // The Prop element is written before the items, but ReadXml accepts them in any order.
            if (Property != null)
            {
                XmlSerializer serializer = new XmlSerializer(typeof(FormControlProperty));
                serializer.Serialize(writer, Property);
            }

            if (Items.Count > 0)
            {
                XmlSerializer serializer = new XmlSerializer(typeof(FormItem));
                foreach (FormItem item in Items)
                {
                    serializer.Serialize(writer, item);
                }
            }
        }

        void IXmlSerializable.ReadXml(XmlReader reader)
        {
            bool isEmptyElem = reader.IsEmptyElement;

            Type = reader.GetAttribute("controlType");

            //dynamic read all other attributes into collection
            if (reader.HasAttributes)
            {
                int count = reader.AttributeCount;
                for (int i = 0; i < count; i++)
                {
                    // MoveToAttribute puts the reader on the i-th attribute so reader.Name gives
                    // its name. The later Read still moves on to the element's children.
                    reader.MoveToAttribute(i);
                    if (reader.Name != "controlType")
                    {
                        Attributes.Add(reader.Name, reader.GetAttribute(i));
                    }
                }
            }


            if (!isEmptyElem)
            {
                if (reader.Read())
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(FormItem));

                    // Item elements go to Items and a Prop element to Property. If several Prop
                    // elements appear, the last one wins, and other nodes are stepped over one at
                    // a time.
                    while (!(reader.Name == "Control" && reader.NodeType == XmlNodeType.EndElement))
                    {
                        if (reader.Name == "Item")
                        {
                            Items.Add((FormItem)serializer.Deserialize(reader));
                        }
                        else if (reader.Name == "Prop")
                        {
                            XmlSerializer propSerializer = new XmlSerializer(typeof(FormControlProperty));
                            Property = (FormControlProperty)propSerializer.Deserialize(reader);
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
                    // Consumes the closing Control tag so the reader ends on the next node, where
                    // an enclosing XmlSerializer expects it.
                    if (reader.Name == "Control" && reader.NodeType == XmlNodeType.EndElement)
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

        public FormControl() { }

        public FormControl(string controlType)
        {
            this._controlType = controlType;
        }

        private string _controlType;
        public string Type
        {
            get { return _controlType; }
            set { _controlType = value; }
        }

        /// <summary>
        /// Like Width, Columns and Source below, this is a view over the Attributes entry with the
        /// matching key. The NameValueCollection indexer returns null when the key is absent.
        /// </summary>
        public string Uid
        {
            get { return Attributes["uid"]; }
            set { Attributes["uid"] = value; }
        }


        public string Width
        {
            get { return Attributes["width"]; }
            set { Attributes["width"] = value; }
        }

        public string Columns
        {
            get { return Attributes["columns"]; }
            set { Attributes["columns"] = value; }
        }

        public string Source
        {
            get { return Attributes["source"]; }
            set { Attributes["source"] = value; }
        }

        /// <summary>
        /// A missing or empty cellPadding reads as 0. Any other text goes through int.Parse and
        /// throws if it is not numeric, and setting 5 stores the string "5".
        /// </summary>
        public int CellPadding
        {
            get
            {
                string val = Attributes["cellPadding"];
                if (string.IsNullOrEmpty(val))
                    return 0;
                else
                    return int.Parse(val);
            }
            set
            {
                Attributes["cellPadding"] = value.ToString();
            }
        }

        private FormControlProperty _prop;

        public FormControlProperty Property
        {
            get { return _prop; }
            set { _prop = value; }
        }

        /// <summary>
        /// Список целых элементов
        /// </summary>
        private List<FormItem> _items = new List<FormItem>();
        /// <summary>
        /// There is only a getter: callers and ReadXml add to the existing list instead of
        /// replacing it.
        /// </summary>
        public List<FormItem> Items
        {
            get { return _items; }
        }

        private NameValueCollection _attributes = new NameValueCollection();

        public NameValueCollection Attributes
        {
            get { return _attributes; }
            set { _attributes = value; }
        }


        /// <summary>
        /// A missing or empty readOnly reads as false. bool.Parse accepts "true" or "false" in any
        /// letter case, and the setter writes "True" or "False".
        /// </summary>
        public bool ReadOnly
        {
            get
            {
                string val = Attributes["readOnly"];
                if (string.IsNullOrEmpty(val))
                    return false;
                else
                    return bool.Parse(val);
            }
            set
            {
                Attributes["readOnly"] = value.ToString();
            }
        }
    }
}
