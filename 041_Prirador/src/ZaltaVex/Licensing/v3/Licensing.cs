/*
 * Works out the vendor and product settings that drive licensing for an assembly.
 * LicenseAttribute, placed on an assembly or class, is a thin front over its own LicenseSettings,
 * which starts from the Reset defaults. GetForAssembly reads that attribute from an assembly and
 * fills a missing company, product or identifier from standard assembly attributes and a version
 * GUID. It also turns empty contact strings into null and caches the result by full assembly name.
 * ReadSettingsForType is the entry point and returns blank settings on any failure, and
 * LicenseKeyAttribute carries a key string on an assembly.
 */
using System;
using System.Collections;
using ZaltaVex.Licensing.v3;
using System.Reflection;
using System.Text;
using System.Web;
using System.Security.Principal;
using System.Security;
using System.Security.Permissions;


namespace ZaltaVex.Licensing.v3
{
	[AttributeUsage(AttributeTargets.Assembly|AttributeTargets.Class,AllowMultiple=false,Inherited=true)]
	internal sealed class LicenseAttribute: Attribute
	{
		/// <summary>
		/// Starts from Reset, so any property not named where the attribute is applied keeps its
		/// default; named arguments then write through the properties into settings.
		/// </summary>
		public LicenseAttribute()
		{			
			settings=new LicenseSettings();
			settings.Reset();
		}

		/// <summary>
		/// GetForAssembly caches and later edits this same instance, so the attribute's settings
		/// object becomes the cached settings for its assembly.
		/// </summary>
		internal LicenseSettings settings;
		
		public string Email
		{
			get {return settings.Email;}
			set {settings.Email=value;}
		}
	
		public string Website
		{
			get {return settings.Website;}
			set {settings.Website=value;}
		}

		public string Company
		{
			get {return settings.Company;}
			set {settings.Company=value;}
		}
		
		public string Phone
		{
			get {return settings.Phone;}
			set {settings.Phone=value;}
		}

		public string Product
		{
			get {return settings.Product;}
			set {settings.Product=value;}                
		}

		public string Identifier
		{
			get {return settings.Identifier;}
			set {settings.Identifier=value;}
		}

		public bool IsEnabled
		{
			get {return settings.IsEnabled;}
			set {settings.IsEnabled=value;}
		}

		public string Tag
		{
			get {return settings.Tag;}
			set {settings.Tag=value;}
		}

		public bool IsActive
		{
			get {return settings.IsActive;}
			set {settings.IsActive=value;}
		}

		public bool AllowOffline
		{
			get {return settings.AllowOffline;}
			set {settings.AllowOffline=value;}
		}

		public bool StoreLocal
		{
			get {return settings.StoreLocal;}
			set {settings.StoreLocal=value;}
		}

		public bool VerifyIntegrity
		{
			get {return settings.VerifyIntegrity;}
			set {settings.VerifyIntegrity=value;}
		}

		public bool ShowErrors
		{
			get {return settings.ShowErrors;}
			set {settings.ShowErrors=value;}
		}
		
		/// <summary>
		/// A cached entry is returned at once and shared between callers. For a null assembly,
		/// fresh settings are returned without Reset and without caching.
		/// </summary>
		private static LicenseSettings GetForAssembly(Assembly assembly)
		{
			LicenseAttribute attribute=null;
			LicenseSettings settings=null;
			
			if(assembly!=null)
			{
				settings=SettingsCache[assembly.FullName] as LicenseSettings;
			
				if(settings!=null)
				{
					return settings;
				}
			}
			
			settings=new LicenseSettings();

			if(assembly==null)
			{
				return settings;
			}
			
			try
			{
				// Inherit is false, so only a LicenseAttribute placed directly on the assembly
				// counts.
				attribute=Attribute.GetCustomAttribute(assembly,typeof(LicenseAttribute),false) as LicenseAttribute;
			
				if(attribute!=null)
				{
					settings=attribute.settings;
				}
				else
				{
					settings.Reset();
				}
				
				// A missing company comes from AssemblyCompanyAttribute when it is non-empty,
				// otherwise from the M_TheManufacturer message.
				if(settings.Company==null)
				{
					AssemblyCompanyAttribute att=Attribute.GetCustomAttribute(assembly,typeof(AssemblyCompanyAttribute),false) as AssemblyCompanyAttribute;
					if(att!=null&&att.Company!=null&&att.Company.Length>0)
					{
						settings.Company=att.Company;
					}
					else
					{
						settings.Company=LicenseMessages.GetString("M_TheManufacturer");
					}
				}
			}
			catch
			{
				settings.Reset();
				settings.Company=LicenseMessages.GetString("M_TheManufacturer");
			}
			
			// A missing product comes from AssemblyProductAttribute, then AssemblyTitleAttribute,
			// then the simple assembly name. For example, an assembly "Foo.Core" with an empty
			// product and title gets "Foo.Core". Failures here are swallowed and leave Product as
			// it was.
			if(settings.Product==null)
			{
				try
				{
					AssemblyProductAttribute att=Attribute.GetCustomAttribute(assembly,typeof(AssemblyProductAttribute),true) as AssemblyProductAttribute;
					if(att!=null)
						settings.Product=att.Product;
					if(settings.Product==null||settings.Product.Length==0)
					{
						AssemblyTitleAttribute at=Attribute.GetCustomAttribute(assembly,typeof(AssemblyTitleAttribute),true) as AssemblyTitleAttribute;
						if(at!=null)
							settings.Product=at.Title;
						if(settings.Product==null||settings.Product.Length==0)
							settings.Product=assembly.GetName().Name;
					}
				}
				catch
				{
				}
			}

			if(settings.Identifier==null)
			{
				settings.Identifier=AssemblyIdentity.GetVersionGuid(assembly).ToString();
			}
			
			// Empty contact strings become null because NoLicenseException checks these fields
			// only against null when it lists contact details, so an empty value would add an
			// empty entry.
			if(settings.Phone!=null&&settings.Phone.Length==0)
			{
				settings.Phone=null;
			}

			if(settings.Website!=null&&settings.Website.Length==0)
			{
				settings.Website=null;
			}
			if(settings.Email!=null&&settings.Email.Length==0)
			{
				settings.Email=null;
			}

			// Stored only after all filling is done, so later calls skip every attribute read and
			// return this same instance.
			SettingsCache[assembly.FullName]=settings;
			
			return settings;
				
		}

		/// <summary>
		/// Any exception from the lookup is swallowed, and un-Reset settings are returned so that
		/// callers always get an object.
		/// </summary>
		public static LicenseSettings ReadSettingsForType(Type type)
		{
			try
			{
				return LicenseAttribute.GetForAssembly(type==null?null:type.Assembly);
			}
			catch
			{
				return new LicenseSettings();
			}
		}
	
	

		//settings cache indexed by assembly name

		private static Hashtable SettingsCache=new Hashtable();
	}	


	/// <summary>
	/// The constructor sets no defaults: until Reset runs, all strings are null and all flags
	/// false.
	/// </summary>
	internal sealed class LicenseSettings
	{
		public LicenseSettings()
		{
		}

		private string company;
		private string website;
		private string phone;
		private string email;
		private bool isEnabled;
		private string tag;
		private bool isActive;
		private string product;
		private string identifier;
		private bool allowOffline;
		private bool storeLocal;
		private bool verifyIntegrity;
		private bool showErrors;

		/// <summary>
		/// Tag and ShowErrors are left untouched. The stored isActive depends on
		/// HostEnvironment.IsRestricted.
		/// </summary>
		public void Reset()
		{
			company=null;
			email=null;
			phone=null;
			website=null;
			isEnabled=true;
			isActive=!HostEnvironment.IsRestricted;
			storeLocal=true;
			allowOffline=true;
			verifyIntegrity=true;
			product=null;
			identifier=null;
		}

		public string Company
		{
			get {return company;}
			set {company=value;}
		}

		public string Website
		{
			get {return website;}
			set {website=value;}
		}

		public string Phone
		{
			get {return phone;}
			set {phone=value;}
		}

		public string Email
		{
			get {return email;}
			set {email=value;}
		}

		public bool IsEnabled
		{
			get {return isEnabled;}
			set {isEnabled=value;}
		}

		public string Tag
		{
			get {return tag;}
			set {tag=value;}
		}

		public bool IsActive
		{
			// The value read also requires HostEnvironment.IsInteractive(), so this can return
			// false even after true was stored.
			get {return HostEnvironment.IsInteractive()&&isActive;}
			set {isActive=value;}
		}

		public string Product
		{
			get {return product;}
			set {product=value;}
		}

		public string Identifier
		{
			get {return identifier;}
			set {identifier=value;}
		}

		public bool AllowOffline
		{
			get {return allowOffline;}
			set {allowOffline=value;}
		}

		public bool StoreLocal
		{
			get {return storeLocal;}
			set {storeLocal=value;}
		}

		public bool VerifyIntegrity
		{
			get {return verifyIntegrity;}
			set {verifyIntegrity=value;}
		}

		public bool ShowErrors
		{
			get {return showErrors;}
			set {showErrors=value;}
		}
	}


	/// <summary>
	/// At most one per assembly; the key is fixed by the constructor and read-only afterwards.
	/// </summary>
	[AttributeUsage(AttributeTargets.Assembly, AllowMultiple = false)]
	internal sealed class LicenseKeyAttribute : Attribute
	{
		public string Key
		{
			get
			{
				return Key_;
			}
		}

		private string Key_;

		public LicenseKeyAttribute(string key)
		{
			Key_=key;
		}
	}



}
