/*
 * Root of a stored form: the owning meta class name, the form name, its type, a list of named
 * handlers and the layout table, serialized as a FormDocument element in the TableLayout
 * namespace. The static load, save and string helpers all hand the work to Serializer, and Clone
 * uses the same path. FormController fills Owner, Name and DocumentType when it builds a new
 * document.
 */
using System;
using System.Web;
using System.Xml;
using System.Xml.Serialization;
using Prirador.SharePoint.ListFormDesigner.XmlTools;

namespace Prirador.BusinessFoundation.MetaForm
{
    [XmlRoot(Namespace = "TableLayout", ElementName = "FormDocument")]
    [Serializable]
    public class FormDocument : ICloneable
    {
        public FormDocument()
        {
            // Handlers starts as an empty collection, so name lookups in ResolveHandler work on a
            // freshly built document.
            this.Handlers = new FormHandlerCollection();
        }

        public int? Id { get; set; }

        [XmlAttribute("owner")]
        public string Owner { get; set; }

        [XmlAttribute("name")]
        public string Name { get; set; }

        [XmlAttribute("type")]
        public string DocumentType { get; set; }

        [XmlArray("Handlers")]
        [XmlArrayItem("Handler")]
        public FormHandlerCollection Handlers { get; set; }


        [XmlElement("Table")]
        public FormTable FormTable { get; set; }

        public static FormDocument LoadFromString(string documentXml)
        {
            return Serializer.LoadFromString<FormDocument>(documentXml);
        }

        public static FormDocument LoadFromFile(string file)
        {
            return Serializer.LoadFromFile<FormDocument>(file);
        }

        public static string GetString(FormDocument formDocument)
        {
            return Serializer.GetString<FormDocument>(formDocument);
        }

        public static void SaveToFile(string file, FormDocument formDocument)
        {
            Serializer.SaveToFile<FormDocument>(file, formDocument);
        }

        public static IFormHanlder ResolveHandler(FormDocument document, string handlerName)
        {
            if (handlerName == null)
                throw new ArgumentNullException("handlerName");

            if (document == null)
                throw new ArgumentNullException("document");

            // A registered handler takes precedence over the raw name. Activator.CreateInstance
            // needs a public parameterless constructor on the resolved type.
            var handler = document.Handlers[handlerName];
            if (handler != null)
            {
                return (IFormHanlder)Activator.CreateInstance(handler.GetHandlerType());
            }
            else
            {
                // возможно переданое имя ссылается на сборку
                return AssemblyUtil.LoadObject<IFormHanlder>(handlerName);
            }
        }

        public object Clone()
        {
            // The copy is rebuilt from the XML text rather than by copying references.
            var xml = Serializer.GetString<FormDocument>(this);
            var doc = Serializer.LoadFromString<FormDocument>(xml);
            return doc;
        }

    }
}
