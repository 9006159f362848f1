/*
 * An abstract license limit that keeps an optional custom form name, saves and loads it as an XML
 * attribute, and records whether its form has been shown. The shown flag is kept in the attached
 * license's Items bag, so it exists only while a license is present.
 */
using System;
using System.Web;
using System.Web.SessionState;
using System.ComponentModel;
using System.Xml;

namespace ZaltaVex.Licensing.v3
{
    [Serializable()]
    internal abstract class SuperFormLimit : Limit
    {
        protected SuperFormLimit()
        {
        }

        private string _customForm;
        public string CustomForm {
            get { return this._customForm; }
            set {
                // Runs before the equality test, so it runs even when the value is unchanged; the
                // change event fires only on a real change.
                this.VersionCheckFailCheck();
                if (this._customForm != value) {
                    this._customForm = value;
                    this.OnPropertyChanged("CustomForm");
                }
            }
        }

        [Browsable(false)]
        public bool FormShown {
            get {
                SecureLicense license = this.License;
                if ((license == null)) {
                    return false;
                }
                // For Id "trial" the key is "trial.FormShown"; a missing entry reads as false.
                object @ref = License.Items[(Id + ".FormShown")];
                if ((@ref == null)) {
                    return false;
                }
                return ((bool)(@ref));
            }
            set {
                if ((this.License != null)) {
                    // With no license attached, the value is dropped.
                    License.Items[(Id + ".FormShown")] = value;
                }
            }
        }

        protected override bool WriteToXml(System.Xml.XmlWriter writer, RequestLevel signing)
        {
            // A null form writes no attribute, and GetAttribute returns null when reading it back,
            // so null survives the round trip.
            if ((_customForm != null)) {
                writer.WriteAttributeString("customForm", _customForm);
            }
            return true;
        }

        protected override bool ReadFromXml(System.Xml.XmlReader reader)
        {
            _customForm = reader.GetAttribute("customForm");
            return true;
        }
    }
}
