/*
 * Shows a splash form as a page of a SuperFormLimit when the license is validated. Validate shows
 * the DEFAULT page through ShowForm when the context allows a Windows form, and CreatePanel
 * supplies a SplashPanel for that page when no custom form is set. The resource, continue delay
 * and show flags are saved as attributes, each only when it differs from its default. The base
 * class reads and writes its own settings after them, and on read the child limits come last.
 */
using LicenseContext = ZaltaVex.Licensing.v3.SecureLicenseContext;
using ExpirationHandler = ZaltaVex.Licensing.v3.CollectionEventHandler;
using ActivationHandler = ZaltaVex.Licensing.v3.ChangeEventHandler;
using ActivationEventArgs = ZaltaVex.Licensing.v3.ChangeEventArgs;
using ChangedEventArgs = ZaltaVex.Licensing.v3.CollectionEventArgs;
using LicenseValidator = ZaltaVex.Licensing.v3.SecureLicenseManager;
using ExtensionForm = ZaltaVex.Licensing.v3.AsyncValidationRequest;
namespace ZaltaVex.Licensing.v3
{
    using System;
    using System.Xml;

    [Serializable]
    public class SplashLimit : SuperFormLimit
    {
        /// <summary>
        /// True by default; together with FormShown it stops the splash from being shown again once
        /// it has appeared.
        /// </summary>
        private bool showOnce = true;
        private bool showFirstTimeOnly;
        private string splashResource;
        /// <summary>
        /// Kept at zero or more by its setter; zero, the default, is not written to XML.
        /// </summary>
        private int continueDelay;

        public SplashLimit()
        {
        }

        public bool ShowOnce
        {
            get
            {
                return this.showOnce;
            }
            set
            {
                this.AssertNotReadOnly();
                if (this.showOnce != value)
                {
                    this.showOnce = value;
                    this.OnChanged("ShowOnce");
                }
            }
        }

        public bool ShowFirstTimeOnly
        {
            get
            {
                return this.showFirstTimeOnly;
            }
            set
            {
                this.AssertNotReadOnly();
                if (this.showFirstTimeOnly != value)
                {
                    this.showFirstTimeOnly = value;
                    this.OnChanged("ShowFirstTimeOnly");
                }
            }
        }

        public string SplashResource
        {
            get
            {
                return this.splashResource;
            }
            set
            {
                this.AssertNotReadOnly();
                if (this.splashResource != value)
                {
                    // The resource text is checked by SharedToolbox.ValidateUrl before it is
                    // stored, so a value it rejects never reaches the field.
                    SharedToolbox.ValidateUrl(value, true);
                    this.splashResource = value;
                    this.OnChanged("SplashResource");
                }
            }
        }

        public int ContinueDelay
        {
            get
            {
                return this.continueDelay;
            }
            set
            {
                this.AssertNotReadOnly();
                Check.GreaterThanEqual(value, 0, "ContinueDelay");
                if (this.continueDelay != value)
                {
                    this.continueDelay = value;
                    this.OnChanged("ContinueDelay");
                }
            }
        }

        public override string Description
        {
            get
            {
                return SR.GetString("M_SplashLimitDescription", new object[0]);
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
            get
            {
                return true;
            }
        }

        public override ValidationResult Validate(LicenseContext context)
        {
            // The splash (SplashPanel) is shown when a form may be shown, once a session when ShowOnce.
            if (context.CanShowWindowsForm && !(this.showOnce && FormShown))
                ShowForm(context, "DEFAULT");
            return base.Validate(context);
        }

        /// <summary>
        /// Only the DEFAULT page, when no custom form is set, gets the built-in SplashPanel; other
        /// pages and custom forms are left to the base class.
        /// </summary>
        internal override SuperFormPanel CreatePanel(string pageId, LicenseContext context)
        {
            if (CustomForm == null && pageId == "DEFAULT")
                return new SplashPanel(this);
            return base.CreatePanel(pageId, context);
        }

        public override PeekResult Peek(LicenseContext context)
        {
            return base.Peek(context);
        }

        protected override bool ReadFromXml(System.Xml.XmlReader reader)
        {
            // The resource is XML-decoded on read, matching the XmlEncode call in WriteToXml.
            this.splashResource = Toolbox.XmlDecode(reader.GetAttribute("splashResource"));
            string value = reader.GetAttribute("continueDelay");
            if (value != null)
            {
                this.continueDelay = Toolbox.FastParseInt32(value);
            }
            else
            {
                this.continueDelay = 0;
            }
            // showOnce is true unless the attribute is exactly "false", and showFirstTimeOnly is
            // true only when it is exactly "true", so missing attributes give the defaults true
            // and false.
            this.showOnce = reader.GetAttribute("showOnce") != "false";
            this.showFirstTimeOnly = reader.GetAttribute("showFirstTimeOnly") == "true";
            // The base class reads its own attributes first; because && short-circuits, the child
            // limits are read only when that read succeeds.
            return(base.ReadFromXml(reader)) && base.ReadChildLimits(reader);
        }

        /// <summary>
        /// This limit's attributes are written before base.WriteToXml, because XmlWriter accepts
        /// attributes only before the element gets any content.
        /// </summary>
        protected override bool WriteToXml(XmlWriter writer, LicenseSaveType context)
        {
            if (this.splashResource != null)
            {
                writer.WriteAttributeString("splashResource", Toolbox.XmlEncode(this.splashResource));
            }
            if (this.continueDelay > 0)
            {
                writer.WriteAttributeString("continueDelay", this.continueDelay.ToString());
            }
            if (!this.showOnce)
            {
                writer.WriteAttributeString("showOnce", "false");
            }
            if (this.showFirstTimeOnly)
            {
                writer.WriteAttributeString("showFirstTimeOnly", "true");
            }
            return base.WriteToXml(writer, context);
        }
    }
}
