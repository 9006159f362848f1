/*
 * Holds the settings for a splash-screen limit: the resource to show, the delay before the user
 * may continue, and whether to show it once or only the first time. Each setter checks the
 * read-only state and raises a change notification only when the value really changes. Validation
 * and evaluation are passed straight to the base class. ReadXml and WriteXml store the settings as
 * attributes, writing only values that differ from their defaults, and leave the rest to the base
 * class.
 */
using System;
using System.ComponentModel;
using System.Text;
using System.Xml;

namespace ZaltaVex.Licensing.v3
{
#region SplashLimit

    [Serializable()]
    internal class SplashLimit : SuperFormLimit
    {
        /// <summary>
        /// Defaults to true, so ReadXml treats a missing showOnce attribute as true and WriteXml
        /// writes it only when it is false.
        /// </summary>
        private bool showOnce = true;
        private bool showFirstTimeOnly;
        private string splashResource;
        private int continueDelay;

        public SplashLimit() { }

        public bool ShowOnce
        {
            get { return showOnce; }
            set
            {
                AssertNotReadOnly();
                if (showOnce != value)
                {
                    showOnce = value;
                    OnChanged("ShowOnce");
                }
            }
        }

        public bool ShowFirstTimeOnly
        {
            get { return showFirstTimeOnly; }
            set
            {
                AssertNotReadOnly();
                if (showFirstTimeOnly != value)
                {
                    showFirstTimeOnly = value;
                    OnChanged("ShowFirstTimeOnly");
                }
            }
        }

        public string SplashResource
        {
            get { return splashResource; }
            set
            {
                AssertNotReadOnly();
                if (splashResource != value)
                {
                    // The resource is checked before it is stored, so a rejected value leaves the
                    // old one in place.
                    UrlHelper.CheckResource(value, true);
                    splashResource = value;
                    OnChanged("SplashResource");
                }
            }
        }

        public int ContinueDelay
        {
            get { return continueDelay; }
            set
            {
                AssertNotReadOnly();
                // The range check runs before the equality test, so a bad value throws even if
                // nothing would change; 0 is the lowest bound passed.
                LicenseEnvironment.VerifyInRange(value, 0, "ContinueDelay");
                if (continueDelay != value)
                {
                    continueDelay = value;
                    OnChanged("ContinueDelay");
                }
            }
        }

        public override string Description
        {
            get
            {
                return LocalizedStrings.GetString("M_SplashLimitDescription");
            }
        }

        public override string Name
        {
            get
            {
                return "Splash";
            }
        }

        public override bool IsGui
        {
            get { return true; }
        }

        public override ValidationResult Validate(ValidationContext context)
        {
            return base.Validate(context);
        }

        public override EvaluationResult Evaluate(ValidationContext context)
        {
            return base.Evaluate(context);
        }

        protected override bool ReadXml(XmlReader reader)
        {
            // The attributes are read before base.ReadXml moves the reader on.
            splashResource = VersionNumberParser.UnformatString(reader.GetAttribute("splashResource"));
            string v = reader.GetAttribute("continueDelay");
            if (v != null)
                continueDelay = VersionNumberParser.ParseInt(v);
            else
                continueDelay = 0;
            // A missing attribute gives the default: showOnce true and showFirstTimeOnly false.
            showOnce = reader.GetAttribute("showOnce") != "false";
            showFirstTimeOnly = reader.GetAttribute("showFirstTimeOnly") == "true";
            // If either the base read or ReadXmlDescription reports failure, false is returned.
            if (!base.ReadXml(reader))
                return false;
            return ReadXmlDescription(reader);
        }

        protected override bool WriteXml(XmlWriter writer, SerializationContext importance)
        {
            if (splashResource != null)
                writer.WriteAttributeString("splashResource", VersionNumberParser.FormatString(this.splashResource));
            // The default 0 is not written, and ReadXml turns a missing attribute back into 0.
            if (continueDelay > 0)
                writer.WriteAttributeString("continueDelay", continueDelay.ToString());
            if (!showOnce)
                writer.WriteAttributeString("showOnce", "false");
            if (showFirstTimeOnly)
                writer.WriteAttributeString("showFirstTimeOnly", "true");
            return base.WriteXml(writer, importance);
        }
    }
#endregion

}
