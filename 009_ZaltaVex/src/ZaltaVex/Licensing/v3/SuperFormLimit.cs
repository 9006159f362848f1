/*
 * Holds an optional custom form name for a limit, saved as an XML attribute, and a per-license
 * flag recording whether that form was shown. The flag lives in the license's runtime state rather
 * than in a field.
 */
using System.ComponentModel;
using System.Xml;

namespace ZaltaVex.Licensing.v3
{
    [System.Serializable()]
    internal abstract class SuperFormLimit : Limit
    {
        private string customForm;
        protected SuperFormLimit()
        {
        }
        public string CustomForm
        {
            get
            {
                return customForm;
            }
            set
            {
                AssertNotReadOnly();
                // Identical assignments raise no "CustomForm" change notification.
                if (customForm != value)
                {
                    customForm = value;
                    OnParameterChanged("CustomForm");
                }
            }
        }
        [Browsable(false)]
        public bool FormShown
        {
            get
            {
                if (License != null)
                {
                    // Appending ".FormShown" to UniqueId gives each limit its own flag; a missing
                    // entry reads as false.
                    var state = License.RuntimeState[UniqueId + ".FormShown"];
                    return state != null ? (bool)state : false;
                }
                return false;
            }
            set
            {
                // Without a License the value is dropped.
                if (License != null)
                    License.RuntimeState[UniqueId + ".FormShown"] = value;
            }
        }
        protected override bool WriteToXml(XmlWriter writer, SyncState state)
        {
            // A null name writes no attribute, so reading back yields null again.
            if (customForm != null)
                writer.WriteAttributeString("customForm", customForm);
            return true;
        }
        protected override bool ReadFromXml(XmlReader reader)
        {
            // Sets the field directly, skipping the read-only check and change notification.
            customForm = reader.GetAttribute("customForm");
            return true;
        }
    }
}
