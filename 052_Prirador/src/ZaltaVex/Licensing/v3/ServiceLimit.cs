/*
 * Restricts a license to processes whose hosting kind matches the Allowed ServiceTypes flags.
 * GetServiceType classifies the current process. If the executable's name matches an entry in
 * ServiceNames, the process counts as Custom; otherwise the ValidationContext's NT-service and web
 * flags decide. CheckServiceAllowed compares that type with Allowed and either raises a context
 * error (Validate) or just reports false (StateQuery). Allowed is saved as an integer attribute
 * and the names as "Service" child elements.
 */
using System;
using System.Xml;
using System.Reflection;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ZaltaVex.Licensing.v3
{
	/// <summary>
	/// Limits the types of services on which a license is valid. 
	/// </summary>
	[Serializable]
	internal class ServiceLimit : Limit
	{
        /// <summary>
        /// Executable names that count as Custom services; edits are reported as changes under
        /// "ServiceNames".
        /// </summary>
        private StringCollection serviceNames;
        private ServiceTypes serviceType;
        
		/// <summary>
		/// Constructor. 
		/// </summary>
		public ServiceLimit()
		{
            this.serviceNames = new StringCollection();
            this.serviceNames.Change += new ChangeEventHandler(this.ChildChanged);
		}

        private void ChildChanged(object sender, ChangeEventArgs args)
        {
            this.ChildChanged(sender, "ServiceNames", args);
        }

        /// <summary>
        /// Returns a collection of service names that on which the solution is permitted to run. This only applies to NT services exe names.
        /// </summary>
        public StringCollection ServiceNames
        {
            get
            {
                return this.serviceNames;
            }
        }

		/// <summary>
		/// Gets/sets the permitted service types on which the solution can run.
		/// </summary>
        public ServiceTypes Allowed
		{
			get
			{
				return this.serviceType;
			}
			set
			{
                this.CheckModify();
                if (this.serviceType != value)
                {
                    this.serviceType = value;
                    this.ChildChanged("Allowed");
                }
			}
		}
		#region Limit Overrides
		/// <summary>
		/// Gets a description of the limit.
		/// </summary>
		public override string Description
		{
			get
			{
                return ResourceStrings.GetString("M_ServiceLimitDescription");
			}
		}

		/// <summary>
		/// Returns the name of the limit.
		/// </summary>
		public override string Name
		{
			get
			{
				return "Service";
			}
		}

        public override string SummaryText
        {
            get
            {
                return this.serviceType.ToString();
            }
        }
    
		/// <summary>
		/// Determines the kind of service the current process runs as.
		/// </summary>
		/// <param name="context">The validation context.</param>
		/// <returns>The service type of the current process.</returns>
		protected ServiceTypes GetServiceType(ValidationContext context)
		{
            // Name matching runs only when names are configured; otherwise classification goes
            // straight to the context flags.
            if (this.serviceNames.Count > 0)
            {
                Assembly ass = Assembly.GetEntryAssembly();
                string serviceName = null;
                if (ass != null)
                {
                    // Uses the entry assembly's file name without extension, e.g. "MySvc" for a
                    // process started from MySvc.exe.
                    serviceName = Path.GetFileNameWithoutExtension(ass.Location); 
                }
                if (serviceName == null || serviceName.Length == 0)
                {
                    try 
                    {
                        // Falls back to the first command-line argument when there is no entry
                        // assembly name. An empty argument becomes null, and any exception leaves
                        // the name unset, so name matching is skipped.
                        serviceName = Environment.GetCommandLineArgs()[0];
                        if (serviceName != null && serviceName.Length == 0)
                            serviceName = null;
                        else
                            serviceName = Path.GetFileNameWithoutExtension(serviceName);
                    }
                    catch {}
                }
                if (serviceName != null)
                {
                    foreach (string allowedServiceName in this.serviceNames)
                    {
                        // A case-insensitive exact match marks the process as Custom.
                        if (string.Compare(allowedServiceName, serviceName, true) == 0)
                            return ServiceTypes.Custom;

                        // A configured name ending in ".exe" also matches when its leading
                        // characters equal the process name. Example: "MySvc.exe" against "mysvc"
                        // passes the suffix test, and its first 5 characters compare equal
                        // ignoring case.
                        if (allowedServiceName.Length > 4 && string.Compare(allowedServiceName, allowedServiceName.Length - 4, ".exe", 0, 
                            4, true) == 0 && string.Compare(allowedServiceName, 0, serviceName, 0, serviceName.Length, true) == 0)
                            return ServiceTypes.Custom;
                    }
                }
            }
			// The NT service check comes before the web check, so a process flagged as both counts
			// as NTService. In a web process, a non-null GetWebServiceType gives WebServer;
			// otherwise it gives XmlWebService.
			if (context.IsNTService)
    			return ServiceTypes.NTService;
			else if (context.IsWeb)
			{
                if (context.GetWebServiceType() != null)
					return ServiceTypes.WebServer;
				else
					return ServiceTypes.XmlWebService;
			}
			return ServiceTypes.NotService;
		}

		/// <summary>
		/// Validates the limit.
		/// </summary>
		/// <param name="context">The context provided to the exception.</param>
		/// <returns>A boolean indicating whether the limit is in compliance.</returns>
		protected bool CheckServiceAllowed(ValidationContext context, bool throwError)
		{
			// The check passes when the detected type shares any flag with Allowed; if Allowed is
			// zero, nothing can match.
			if ((GetServiceType(context) & this.serviceType) != 0)
				return true;
			if (throwError)
			{
				// Picks the message: exactly NotService means servers and services are barred; no
				// NotService bit means it must run as one of the listed types; a mix of both is a
				// plain mismatch.
				if (this.serviceType == ServiceTypes.NotService)
                    context.ThrowError("E_CannotUseOnServerOrService", this);
                else if ((this.serviceType & ServiceTypes.NotService) == 0)
                    context.ThrowError("E_MustUseOnServerOrService", this, ValueConverter.GetValueName(this.serviceType, null));
				else
					context.ThrowError("E_ServerOrServiceMismatch", this);
			}
			return false;            
		}

        /// <summary>
        /// Validates the limit.
        /// </summary>
        /// <param name="context">The context provided to the exception.</param>
        /// <returns>A boolean indicating whether the limit is in compliance.</returns>
        public override ValidationResult Validate(ValidationContext context)
        {
            // Raises through the context on failure; a pass goes on to the inherited checks and
            // child limits.
            if (!this.CheckServiceAllowed(context, true))
                return ValidationResult.Invalid;
            return base.Validate (context);
        }

        public override LimitStatus StateQuery(ValidationContext context)
        {
            // The same check without raising, so querying the state never throws for a mismatch.
            if (!CheckServiceAllowed(context, false))
                return LimitStatus.Invalid;
            return base.StateQuery(context);
        }

		/// <summary>
		/// Saves the license values to an XML node.
		/// </summary>
		protected override bool WriteToXml(XmlWriter writer, SaveMode type)
		{
			// Save std attributes. 
			if (this.serviceType != 0)
				writer.WriteAttributeString("allowed", ((int)this.serviceType).ToString());

            // Names are written as "Service" elements that hold a "name" attribute, the same shape
            // ReadFromXml reads back.
            this.serviceNames.WriteXml(writer, null, "Service", "name");

			return true;
		}

		/// <summary>
		/// Loads the license values from an XML node.
		/// </summary>
		protected override bool ReadFromXml(XmlReader reader)
		{
            this.serviceNames.Clear();
            
            // Load std attributes.
			string attrib = reader.GetAttribute("allowed");
            // A missing attribute resets Allowed to NotSet instead of keeping the earlier value.
            if (attrib != null)
                this.serviceType = (ServiceTypes)ValueConverter.ParseInt(attrib);
            else
			    this.serviceType = ServiceTypes.NotSet;

			if (reader.IsEmptyElement)
			{
				reader.Read();
				return true;
			}
                        
			reader.Read();
			while (!reader.EOF)
			{
				if (reader.IsStartElement())
				{
					switch(reader.Name)
					{
                        case "Service":
                            if (!this.serviceNames.ReadXml(reader, null, "Service", "name", false))
                                return false;
                            break;
						case "Limit":
							if (!this.ReadChildLimit(reader))
								return false;
							break;
						default:
							// Just ignore.
							reader.Skip();
							break;
					}
				}
				else
				{
					reader.Read();
					break;
				}
			}
            
			return true;
		}
		#endregion Limit Overrides
	}
}
