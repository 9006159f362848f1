/*
 * Holds one string in the data attribute of a Prop element. FormControl recognises it by that
 * element name and keeps at most one per control in its Property.
 */
using System;
using System.Web;
using System.Xml;
using System.Xml.Serialization;

namespace Prirador.BusinessFoundation.MetaForm
{
    [XmlRoot(Namespace = "TableLayout", ElementName = "Prop")]
    [Serializable]
    public class FormControlProperty
    {
        public FormControlProperty() { }

        public FormControlProperty(string data)
        {
            Data = data;
        }

        private string _data;

        [XmlAttribute(AttributeName = "data")]
        public string Data
        {
            get { return _data; }
            set { _data = value; }
        }
    }
}
