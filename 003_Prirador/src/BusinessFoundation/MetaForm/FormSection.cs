/*
 * Describes one section of a form, mapped to a Section element by the standard XmlSerializer: uid,
 * borderType, showLabel, itemIndex and handler become attributes, labels a list of Label items,
 * and the control a child element. FormRenderer parses Uid as a Guid, applies its section table
 * class when BorderType is 1, skips the section when the handler named by HandlerName reports
 * disabled, and nests a grid when Control has type SmartTableLayout.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;

namespace Prirador.BusinessFoundation.MetaForm
{
    [Serializable]
    [XmlRoot(ElementName = "Section", Namespace = "TableLayout")]
    public class FormSection
    {
        private string _uid;
        
        private int _borderType;
        
        private bool _showLabel;
        
        private int _itemIndex;
        private List<FormLabel> _labels = new List<FormLabel>();
        private FormControl _control;
        
        /// <summary>
        /// XmlSerializer needs this parameterless constructor to create instances while reading.
        /// </summary>
        public FormSection()
        {
        }

        public FormSection(string uid, int borderType, bool showLabel, int itemIndex)
        {
            _uid = uid;
            _borderType = borderType;
            _showLabel = showLabel;
            _itemIndex = itemIndex;
        }

        [XmlAttribute("uid")]
        public string Uid
        {
            get
            {
                return _uid;
            }
            set
            {
                _uid = value;
            }
        }

        [XmlAttribute("borderType")]
        public int BorderType
        {
            get
            {
                return _borderType;
            }
            set
            {
                _borderType = value;
            }
        }

        [XmlAttribute("showLabel")]
        public bool ShowLabel
        {
            get
            {
                return _showLabel;
            }
            set
            {
                _showLabel = value;
            }
        }

        [XmlAttribute("itemIndex")]
        public int ItemIndex
        {
            get
            {
                return _itemIndex;
            }
            set
            {
                _itemIndex = value;
            }
        }

        [XmlArrayItem("Label")]
        public List<FormLabel> Labels
        {
            get
            {
                return _labels;
            }
            set
            {
                _labels = value;
            }
        }

        /// <summary>
        /// Null means FormRenderer shows only the section's header.
        /// </summary>
        public FormControl Control
        {
            get
            {
                return _control;
            }
            set
            { _control = value; }
        }

        /// <summary>
        /// Null or empty means no handler check; otherwise FormDocument.ResolveHandler looks the
        /// name up.
        /// </summary>
        [XmlAttribute("handler")]
        public string HandlerName {get;set;}

    }
}
