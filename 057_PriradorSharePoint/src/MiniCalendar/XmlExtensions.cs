/*
 * Converts between LINQ to XML nodes and XmlDocument or XmlElement. The source node is written as
 * indented text into a buffer, and that text is then parsed into the target model. Each extension
 * method creates a translator, whose constructor does the writing and whose To methods do the
 * parsing.
 */
using System.Xml;
using System.Xml.Linq;
using System.IO;

namespace Prirador.SharePoint.MiniCalendar
{
    public static class XmlExtensions
    {
        #region XmlConvert Methods

        internal static XmlElement ToXmlElement(this XElement xe)
        {
            return new XmlTranslator(xe).ToXmlElement();
        }

        internal static XmlDocument ToXmlDocument(this XDocument xd)
        {
            return new XmlTranslator(xd).ToXmlDocument();
        }

        internal static XElement ToXElement(this XmlElement xe)
        {
            return new XmlTranslator(xe).ToXElement();
        }

        internal static XDocument ToXDocument(this XmlDocument xd)
        {
            return new XmlTranslator(xd).ToXDocument();
        }

        #endregion

        #region XmlTranslator

        internal class XmlTranslator
        {
            #region Fields

            private readonly System.Text.StringBuilder _sb;
            private readonly XmlWriter _writer;

            #endregion

            #region Constructors

            private XmlTranslator()
            {
                _sb = new System.Text.StringBuilder();
                _writer = new XmlTextWriter(new StringWriter(_sb)) { Formatting = Formatting.Indented, Indentation = 2 };
            }

            /// <summary>
            /// The whole node is written during construction, so each To method reparses the same
            /// captured text and returns a new tree.
            /// </summary>
            internal XmlTranslator(System.Xml.Linq.XNode xn)
                : this()
            {
                xn.WriteTo(_writer);
            }

            internal XmlTranslator(XmlNode xn)
                : this()
            {
                xn.WriteTo(_writer);
            }

            #endregion

            #region Public Methods

            /// <summary>
            /// Because the text is reparsed, the returned element has no parent.
            /// </summary>
            internal XElement ToXElement()
            {
                return XElement.Load(new StringReader(_sb.ToString()));
            }

            internal XDocument ToXDocument()
            {
                return XDocument.Load(new StringReader(_sb.ToString()));
            }

            internal XmlElement ToXmlElement()
            {
                // The element is the root of a newly loaded document, so it belongs to that
                // document and not to the source's.
                return ToXmlDocument().DocumentElement;
            }

            internal XmlDocument ToXmlDocument()
            {
                XmlDocument xd = new XmlDocument();
                xd.Load(new XmlTextReader(new StringReader(_sb.ToString())));
                return xd;
            }

            #endregion
        }

        #endregion
    }
}
