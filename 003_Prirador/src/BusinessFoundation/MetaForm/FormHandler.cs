/*
 * Maps a handler name to a type name string for a form document, with a collection that finds
 * handlers by name.
 */
using System;
using System.Collections.ObjectModel;
using System.Xml.Serialization;

namespace Prirador.BusinessFoundation.MetaForm
{
    [Serializable]
    [XmlRoot(Namespace = "TableLayout", ElementName = "Handler")]
    public class FormHandler
    {
        [XmlAttribute("name")]
        public string Name { get; set; }

        [XmlAttribute("type")]
        public string Type { get; set; }

        public FormHandler()
        {
        }

        public System.Type GetHandlerType()
        {
            // An empty or missing type gives null instead of an attempt to load a type.
            if (string.IsNullOrEmpty(Type))
            {
                return null;
            }
            return AssemblyUtil.LoadType(Type);
        }
    }
    [Serializable]
    public class FormHandlerCollection : Collection<FormHandler>
    {
        public FormHandlerCollection()
        {
        }

        public FormHandler this[string name]
        {
            get
            {
                // The scan is linear, with ordinal, case-sensitive string comparison. The first
                // match wins when names repeat, and an unknown name gives null.
                foreach (var item in this)
                {
                    if (item.Name == name)
                        return item;
                }
                return null;
            }
        }
    }
}
