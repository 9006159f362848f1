/*
 * Describes a GUI splash screen shown through the SuperFormLimit base: the resource to show, a
 * delay before the user may continue, and whether it shows once or only the first time. Each
 * setter refuses changes while the limit is read-only and calls OnChanged only when the value
 * really changes. Validate and Peek simply delegate to the base class. This class adds only these
 * settings and their XML form.
 */
using System;
using System.Xml;
using System.Text;
using System.ComponentModel;
using System.ComponentModel.Design;

namespace ZaltaVex.Licensing.v3
{
	[Serializable]
	internal class SplashLimit : SuperFormLimit
	{
		/// <summary>
		/// _once starts true and _ffo false, the same defaults that ReadFromXml applies when the
		/// attributes are missing.
		/// </summary>
		bool _once = true, _ffo;
		string _splash;
		int _delay;
		
		public SplashLimit()
		{
		}
		
		public bool ShowOnce
		{
			get { return _once; }
			set
			{
				AssertNotReadonly();
				if (_once != value)
				{
					_once = value;
					OnChanged("ShowOnce");
				}
			}
		}

        public bool ShowFirstTimeOnly
        {
            get { return _ffo; }
            set
            {
                AssertNotReadonly();
                if (_ffo != value)
                {
                    _ffo = value;
                    OnChanged("ShowFirstTimeOnly");
                }
            }
        }

		public string SplashResource
		{
			get { return _splash; }
			set
			{
				AssertNotReadonly();
				if (_splash != value)
				{
					// The resource check runs before the field is assigned and before any change
					// notification.
					ResourceChecker.AssertResource(value, true);
					_splash = value;
					OnChanged("SplashResource");
				}
			}
		}

		public int ContinueDelay
		{
			get { return _delay; }
			set
			{
				AssertNotReadonly();
				// Negative delays are rejected; zero is the default and is not written to XML.
				ArgumentChecker.AssertAtLeast(value, 0, "ContinueDelay");
				if (_delay != value)
				{
					_delay = value;
					OnChanged("ContinueDelay");
				}
			}
		}

		public override string Description
		{
			get { return ResourceStrings.GetString("M_SplashLimitDescription"); }
		}

		public override string Name
		{
			get { return "Splash"; }
		}

		public override bool IsGui
		{
			get { return true; }
		}

        public override ValidationResult Validate(LicenseContext context)
        {
            return base.Validate(context);
        }
		
		public override ConnectionMode Peek (LicenseContext context)
		{
			return base.Peek (context);
		}

		protected override bool ReadFromXml(XmlReader reader)
		{
			this._splash = LicenseXmlHelper.MakeString(reader.GetAttribute("splashResource"));
			string val = reader.GetAttribute("continueDelay");
			if (val != null)
				_delay = LicenseXmlHelper.ParseInt(val);
			else
				_delay = 0;
			// showOnce is true unless the attribute is exactly false, while showFirstTimeOnly is
			// true only when it is exactly true, so missing attributes give true and false.
			this._once = reader.GetAttribute("showOnce") != "false";
			this._ffo = reader.GetAttribute("showFirstTimeOnly") == "true";
			// This class's attributes are read first, then the base class's, and ReadLimit then
			// consumes the element body; WriteToXml likewise writes these attributes before
			// handing off to the base.
			if (!base.ReadFromXml(reader))
				return false;
			return ReadLimit(reader);
		}

		protected override bool WriteToXml(XmlWriter writer, SourceMode signing)
		{
			if (_splash != null)
				writer.WriteAttributeString("splashResource", LicenseXmlHelper.StringToAttr(_splash));
			if (_delay > 0)
				writer.WriteAttributeString("continueDelay", _delay.ToString());
			if (!_once)
				writer.WriteAttributeString("showOnce", "false");
			if (_ffo)
				writer.WriteAttributeString("showFirstTimeOnly", "true");
			return base.WriteToXml(writer, signing);
		}
    }
}
