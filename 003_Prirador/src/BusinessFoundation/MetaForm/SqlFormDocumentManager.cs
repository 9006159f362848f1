/*
 * Wraps table-layout XML so its TableLayout-namespace Table element sits under a FormDocument
 * root. GetFormDocument holds this logic; the load, list and attachment members return null or an
 * empty array.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Data.SqlClient;
using System.Resources;

using System.Xml;

namespace Prirador.BusinessFoundation.MetaForm
{
    public static class SqlFormDocumentManager
    {
        public static void Save(FormDocument document)
        {
        }

        public static void Delete(int documentId)
        {
        }

        public static void Delete(FormDocument document)
        {
        }

        public static FormDocument Load(string metaClassName, string formName)
        {
            return null;
        }

        public static FormDocument LoadDefault(string metaClassName, string formName)
        {
            return null;
        }

        public static FormDocument Load(int formDocumentId)
        {
            return null;
        }

        private static string GetFormDocument(string xmlTableString)
        {
            XmlDocument doc = new XmlDocument();
            // With no resolver, LoadXml fetches no external DTDs or entities.
            doc.XmlResolver = null;
            doc.LoadXml(xmlTableString);
            XmlNamespaceManager nm = new XmlNamespaceManager(doc.NameTable);
            nm.AddNamespace("t", "TableLayout");
            // Matches the first TableLayout-namespace Table at any depth, whatever prefix the
            // input uses. With no match, ntable is null and the next line throws.
            XmlNode ntable = doc.SelectSingleNode("//t:Table", nm);
            // Name is the qualified name, so only an unprefixed FormDocument parent returns the
            // input unchanged.
            if (ntable.ParentNode.Name == "FormDocument")
            {
                return xmlTableString;
            }
            // When Table is the root, its parent is the document node, so detaching it empties the
            // document for the new root. Example: <Table xmlns="TableLayout"/> comes back as that
            // Table inside <FormDocument xmlns="TableLayout">.
            XmlNode copyNode = ntable.ParentNode.RemoveChild(ntable);
            XmlNode newRoot = doc.CreateElement("FormDocument", "TableLayout");
            doc.AppendChild(newRoot);
            newRoot.AppendChild(copyNode);
            return doc.InnerXml;
        }

        private static FileDescriptor[] GetAttachments(string applicationId, string groupName)
        {
            return null;
        }

        public static FormDocument[] GetFormDocuments(string metaClassName)
        {
            List<FormDocument> reportDocs = new List<FormDocument>();
            return reportDocs.ToArray();
        }

        public static string GetXml(string metaClassName, string formName)
        {
            return null;
        }

        public static void SaveTableXml(string metaClassName, string formName, string xmlTableString)
        {
        }
    }
}
