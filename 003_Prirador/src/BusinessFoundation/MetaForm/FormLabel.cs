/*
 * Pairs a label title with a code. FormController passes the current UI culture name as the code,
 * for example "ru-RU".
 */
using System;
using System.Web;
using System.Xml.Serialization;

namespace Prirador.BusinessFoundation.MetaForm
{
    [Serializable]
    [XmlRoot(Namespace = "TableLayout", ElementName = "Label")]
    public class FormLabel
    {
        public const string DefaultCode = "";

        public FormLabel()
        { }

        public FormLabel(string Title)
        {
            this.Title = Title;
        }

        public FormLabel(string Title, string code)
        {
            this.Title = Title;
            this.Code = code;
        }

        private string _title;

        [XmlAttribute("title")]
        public string Title
        {
            get { return _title; }
            set { _title = value; }
        }

        /// <summary>
        /// Starts as an empty string, so a label made with only a title still has a non-null code.
        /// </summary>
        private string _code = string.Empty;

        [XmlAttribute("code")]
        public string Code
        {
            get { return _code; }
            set { _code = value; }
        }
    }
}
