/*
 * Defines two license limits that take part in license validation and save themselves to and from
 * XML. The script limit holds validation and granted logic either as C# or VB method-body source
 * or as an "invoke::" reference to an existing public static method. It wraps source in a
 * generated static class, compiles it through CodeDom, caches the resulting type and calls it by
 * reflection. When precompiling is on, shared-key signing embeds the compiled assembly as base64
 * so that later runs can load it from a temporary file instead of compiling. The service limit
 * works out what kind of host the process is and checks that kind against an allowed flag set.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Policy;
using System.Text;
using System.Web;
using System.Web.Caching;
using System.Web.Script.Serialization;
using System.Xml;

namespace ZaltaVex.Licensing.v3
{
	/// <summary>
	/// Compiled output is cached per instance, and the script setters drop that cache so that the
	/// next Validate or Granted call rebuilds from the new text.
	/// </summary>
	[Serializable]
	internal sealed class ScriptLimit : SuperFormLimit
	{
		/// <summary>
		/// Set to typeof(object) when there is nothing to compile, so compile still sees a non-null
		/// value and returns at once on later calls.
		/// </summary>
		private Type _compiledScript;
		/// <summary>
		/// Base64 of the compiled assembly's bytes, carried in the license's "Compiled" element.
		/// </summary>
		private string _precompiledSource;
		/// <summary>
		/// Method handles for "invoke::" scripts, resolved on first use and then reused.
		/// </summary>
		private System.Reflection.MethodInfo _validateInvoke;
		private System.Reflection.MethodInfo _grantedInvoke;
		private string _language;
		/// <summary>
		/// Each script is either a raw method body or an "invoke::Type.Method,Assembly" reference.
		/// </summary>
		private string _validateScript = null;
		private string _grantedScript = null;
		private LicenseValuesDictionary _properties = new LicenseValuesDictionary();
		private bool _shouldPreCompile;

		public ScriptLimit()
		{
			// Forwards edits of the Properties dictionary as a "Properties" change of this limit.
			_properties.Changed += new CollectionChangedHandler(properties_DictionaryChanged);
		}

		private void properties_DictionaryChanged(object sender, CollectionChangeArgs e)
		{
			notifyChanged(sender, "Properties", e);
		}

		public string Language
		{
			get
			{
				return _language;
			}
			set
			{
				// Temporary data is cleared even when the new value equals the current one.
				this.clearTemporaryData();
				if (_language != value)
				{
					if (value != null)
					{
						// Names are compared in upper case, so "c#" or "vb.net" are accepted. Null
						// is allowed and createProvider later treats it as C#.
						switch (value.ToUpper())
						{
							case "CS":
							case "C#":
							case "CSHARP":
							case "VB":
							case "VB.NET":
							case "VISUAL BASIC":
								break;
							default:
								throw new SecureLicenseException("E_InvalidScriptLanguage");
						}
					}
					_language = value;
					this.RaisePropertyChanged("Language");
				}
			}
		}

		public string ValidateScript
		{
			get
			{
				return _validateScript;
			}
			set
			{
				this.clearTemporaryData();
				if (_validateScript != value)
				{
					// A malformed invoke reference throws here, before the stored script is
					// replaced.
					checkForInvoke(value);
					_validateScript = value;
					this.RaisePropertyChanged("ValidateScript");
					// Clearing the precompiled bytes and the cached type makes compile build again
					// from the new text.
					_precompiledSource = null;
					_compiledScript = null;
				}
			}
		}

		/// <summary>
		/// Checks the "invoke::Namespace.Type.Method,Assembly" shape: there must be a comma, and a
		/// period somewhere before it to split the type from the method.
		/// </summary>
		private void checkForInvoke(string script)
		{
			if (script != null && script.StartsWith("invoke::"))
			{
				int lastCommaIndex = script.IndexOf(',');
				if (lastCommaIndex == -1)
				{
					throw new SecureLicenseException("E_InvalidInvokeSignature");
				}
				// Searching backward from the comma finds the period that separates the method
				// name from the type name.
				int lastPeriodIndex = script.LastIndexOf('.', lastCommaIndex);
				if (lastPeriodIndex == -1)
				{
					throw new SecureLicenseException("E_InvalidInvokeSignature");
				}
			}
		}

		public string GrantedScript
		{
			get
			{
				return _grantedScript;
			}
			set
			{
				this.clearTemporaryData();
				if (_grantedScript != value)
				{
					checkForInvoke(value);
					_grantedScript = value;
					this.RaisePropertyChanged("GrantedScript");
					_precompiledSource = null;
					_compiledScript = null;
				}
			}
		}

		public bool ShouldPreCompile
		{
			get
			{
				return _shouldPreCompile;
			}
			set
			{
				this.clearTemporaryData();
				if (_shouldPreCompile != value)
				{
					_shouldPreCompile = value;
					this.RaisePropertyChanged("ShouldPreCompile");
				}
			}
		}

		public LicenseValuesDictionary Properties
		{
			get
			{
				return _properties;
			}
		}

		public override string Description
		{
			get
			{
				return ResourceStrings.GetString("M_ScriptLimitDescription");
			}
		}

		public override string Name
		{
			get
			{
				return "Script";
			}
		}

		/// <summary>
		/// The isSigning flag decides how the type is named and whether the output is written to
		/// disk. A cached type short-circuits the whole method.
		/// </summary>
		private void compile(bool isSigning)
		{
			bool firstTime = _compiledScript == null;
			if (!firstTime)
			{
				return;
			}

			// When both scripts are absent or are invoke references there is no source to compile.
			if ((_validateScript == null || _validateScript.StartsWith("invoke::")) && (_grantedScript == null || _grantedScript.StartsWith("invoke::")))
			{
				_compiledScript = typeof(System.Object);
				return;
			}

			// Embedded bytes are reused only on non-signing calls and only when precompiling is
			// enabled. Any failure in this block falls through to a fresh compile.
			if (!isSigning && _precompiledSource != null && _shouldPreCompile)
			{
				try
				{
					byte[] b = Convert.FromBase64String(_precompiledSource);
					string path = null;
					// Tries up to four locations in order: a temp file, the AppDomain dynamic
					// directory, common application data, and a Temp folder beside the system
					// folder. The first write that succeeds ends the loop, and failures from the
					// others are swallowed.
					for (int i = 0; i < 4; i++)
					{
						try
						{
							switch (i)
							{
								case 0:
									path = System.IO.Path.GetTempFileName();
									break;
								case 1:
									if (AppDomain.CurrentDomain.DynamicDirectory == null)
										continue;
									path = System.IO.Path.Combine(AppDomain.CurrentDomain.DynamicDirectory, string.Format("SCRIPT_{0}.dll", this.LimitId));
									break;
								case 2:
									path = System.IO.Path.Combine(
										Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), string.Format("SCRIPT_{0}.dll", this.LimitId));
									break;
								case 3:
									path = System.IO.Path.Combine(
										Environment.GetFolderPath(Environment.SpecialFolder.System), string.Format(@"..\Temp\SCRIPT_{0}.dll", this.LimitId));
									break;
							}
							using (System.IO.FileStream writer = new System.IO.FileStream(path, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.None))
							{
								writer.Write(b, 0, b.Length);
								writer.Flush();
								writer.Close();
							}
							break;
						}
						catch
						{
						}
					}
					Assembly newAsm = Assembly.LoadFile(path);
					// The "_0" suffix matches the name used when signing. For example, LimitId 5
					// gives "SCRIPT_5_0". If the type is missing, the file is deleted and a normal
					// compile follows.
					_compiledScript = newAsm.GetType(string.Format("{0}.SCRIPT_{1}_0", typeof(ScriptLimit).Namespace, this.LimitId), false, true);
					if (_compiledScript == null)
						File.Delete(path);
					else
						return;
				}
				catch
				{
					// ignore and fall through
				}
			}

			string typeName;
			// Non-signing builds add the current ticks so that each in-memory compile gets a
			// distinct class name. Signing uses 0 so that a reloaded assembly can be found by a
			// fixed name.
			if (!isSigning)
			{
				typeName = string.Format("SCRIPT_{0}_{1}", this.LimitId, DateTime.Now.Ticks);
			}
			else
			{
				typeName = string.Format("SCRIPT_{0}_{1}", this.LimitId, 0);
			}
			System.CodeDom.CodeCompileUnit unit = new System.CodeDom.CodeCompileUnit();
			System.CodeDom.Compiler.CodeDomProvider provider = this.createProvider(unit, typeName);
			System.CodeDom.Compiler.ICodeCompiler compiler = provider.CreateCompiler();
			// Referencing this assembly lets scripts use SecureLicenseContext, ScriptLimit and
			// SecureLicense.
			System.CodeDom.Compiler.CompilerParameters parms = new System.CodeDom.Compiler.CompilerParameters(new string[] { "System.dll", "System.Windows.Forms.dll", typeof(ScriptLimit).Assembly.Location });
			// Output goes to disk only when signing with precompiling on, because WriteToXml reads
			// the bytes back from Assembly.Location.
			parms.GenerateInMemory = !_shouldPreCompile || !isSigning;
			parms.IncludeDebugInformation = false;
			System.CodeDom.Compiler.CompilerResults results = compiler.CompileAssemblyFromDom(parms, unit);
			// Every compiler error text is joined, one per line, into the exception's
			// DiagnosticMessage.
			if (results.Errors.HasErrors)
			{
				SecureLicenseException error = new SecureLicenseException("E_CouldNotCompileScript");
				System.Text.StringBuilder msgBuilder = new StringBuilder();
				foreach (System.CodeDom.Compiler.CompilerError cError in results.Errors)
				{
					msgBuilder.Append(cError.ErrorText);
					msgBuilder.Append(Environment.NewLine);
				}
				error.DiagnosticMessage = msgBuilder.ToString();
				throw error;
			}
			else
			{
				// The lookup ignores case and throws if the type is absent.
				_compiledScript = results.CompiledAssembly.GetType(string.Format("{0}.{1}",
					typeof(ScriptLimit).Namespace, typeName),
					true, true);
			}
		}

		/// <summary>
		/// Chooses the provider from the language, defaulting to C# when it is null or empty. It
		/// fills codeUnit with one class in ScriptLimit's namespace that holds public static
		/// Validate and/or Granted methods taking (Context, Limit, License). Each script's text
		/// becomes the method body verbatim, so it must return a ValidationResult itself.
		/// </summary>
		private System.CodeDom.Compiler.CodeDomProvider createProvider(System.CodeDom.CodeCompileUnit codeUnit, string className)
		{
			System.CodeDom.Compiler.CodeDomProvider provider = null;
			switch (string.IsNullOrEmpty(_language) ? "CSHARP" : _language.ToUpper())
			{
				case "CSHARP":
				case "C#":
				case "CS":
#pragma warning disable 0618
					provider = new Microsoft.CSharp.CSharpCodeProvider();
#pragma warning restore 0618
					break;
				case "VB":
				case "VISUAL BASIC":
				case "VB.NET":
#pragma warning disable 0618
					provider = new Microsoft.VisualBasic.VBCodeProvider();
#pragma warning restore 0618
					break;
				default:
					throw new SecureLicenseException("E_InvalidScriptLanguage");
			}

			System.CodeDom.CodeNamespace ns = new System.CodeDom.CodeNamespace(typeof(ScriptLimit).Namespace);
			codeUnit.Namespaces.Add(ns);
			System.CodeDom.CodeTypeDeclaration cType = new System.CodeDom.CodeTypeDeclaration(className);
			ns.Types.Add(cType);
			System.CodeDom.CodeMemberMethod method = null;

			if (_validateScript != null)
			{
				method = new System.CodeDom.CodeMemberMethod();
				method.Name = "Validate";
				method.Attributes = System.CodeDom.MemberAttributes.Final | System.CodeDom.MemberAttributes.Public | System.CodeDom.MemberAttributes.Static;
				method.Parameters.Add(new System.CodeDom.CodeParameterDeclarationExpression(typeof(SecureLicenseContext), "Context"));
				method.Parameters.Add(new System.CodeDom.CodeParameterDeclarationExpression(typeof(ScriptLimit), "Limit"));
				method.Parameters.Add(new System.CodeDom.CodeParameterDeclarationExpression(typeof(SecureLicense), "License"));
				// The script is inserted as a snippet and is not parsed, so syntax errors only
				// surface when compiling.
				method.Statements.Add(new System.CodeDom.CodeSnippetStatement(_validateScript));
				method.ReturnType = new System.CodeDom.CodeTypeReference(typeof(ValidationResult));
				cType.Members.Add(method);
			}
			if (_grantedScript != null)
			{
				method = new System.CodeDom.CodeMemberMethod();
				method.Name = "Granted";
				method.Attributes = System.CodeDom.MemberAttributes.Final | System.CodeDom.MemberAttributes.Public | System.CodeDom.MemberAttributes.Static;
				method.Parameters.Add(new System.CodeDom.CodeParameterDeclarationExpression(typeof(SecureLicenseContext), "Context"));
				method.Parameters.Add(new System.CodeDom.CodeParameterDeclarationExpression(typeof(ScriptLimit), "Limit"));
				method.Parameters.Add(new System.CodeDom.CodeParameterDeclarationExpression(typeof(SecureLicense), "License"));
				method.Statements.Add(new System.CodeDom.CodeSnippetStatement(_grantedScript));
				method.ReturnType = new System.CodeDom.CodeTypeReference(typeof(ValidationResult));
				cType.Members.Add(method);
			}

			return provider;
		}

		/// <summary>
		/// Runs the validate script first. Any result other than Valid is returned at once;
		/// otherwise the base class's validation decides.
		/// </summary>
		public override ValidationResult Validate(SecureLicenseContext context)
		{
			if (_validateScript != null)
			{
				bool firstTime = false;
				// The false argument is the isSigning flag, so this call may use embedded bytes
				// and otherwise compiles in memory.
				this.compile(firstTime);

				ValidationResult result;
				if (_validateScript.StartsWith("invoke::"))
				{
					if (_validateInvoke == null)
					{
						_validateInvoke = createInvoke(_validateScript);
					}
					// Arguments are passed as context, this limit, then the license, so the target
					// method must accept them in that order.
					result = (ValidationResult)_validateInvoke.Invoke(null, System.Reflection.BindingFlags.IgnoreCase | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public, null, new object[] { context, this, this.License }, null);
				}
				else
				{
					result = (ValidationResult)_compiledScript.GetMethod("Validate").Invoke(null, new object[] { context, this, this.License });
				}
				if (result != ValidationResult.Valid)
					return result;
			}

			return base.Validate(context);
		}

		/// <summary>
		/// For "invoke::Acme.Rules.Check,AcmeLib", Substring(8) skips the eight-character
		/// "invoke::" prefix. The type string becomes "Acme.Rules,AcmeLib" and the method name
		/// becomes "Check". The method is matched among public static methods, ignoring case.
		/// </summary>
		private static System.Reflection.MethodInfo createInvoke(string script)
		{
			int commaIndex = script.IndexOf(',');
			int periodIndex = script.LastIndexOf('.', commaIndex);
			System.Type scriptType = AssemblyNameHelper.ResolveType(script.Substring(8, periodIndex - 8) + "," + script.Substring(commaIndex + 1), true);
			string methodName = script.Substring(periodIndex + 1, commaIndex - periodIndex - 1);
			System.Reflection.MethodInfo method = scriptType.GetMethod(methodName, System.Reflection.BindingFlags.IgnoreCase | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public);
			if (method == null)
			{
				throw new SecureLicenseException("E_InvalidInvokeSignature");
			}
			return method;
		}

		/// <summary>
		/// Mirrors Validate but uses the granted script and the cached Granted method. A Valid
		/// result continues to the base class's Validate.
		/// </summary>
		public override ValidationResult Granted(SecureLicenseContext context)
		{
			if (_grantedScript != null)
			{
				bool firstTime = false;
				this.compile(firstTime);

				ValidationResult result;
				if (_grantedScript.StartsWith("invoke::"))
				{
					if (_grantedInvoke == null)
					{
						_grantedInvoke = createInvoke(_grantedScript);
					}
					result = (ValidationResult)_grantedInvoke.Invoke(null, System.Reflection.BindingFlags.IgnoreCase | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public, null, new object[] { context, this, this.License }, null);
				}
				else
				{
					result = (ValidationResult)_compiledScript.GetMethod("Granted").Invoke(null, new object[] { context, this, this.License });
				}
				if (result != ValidationResult.Valid)
					return result;
			}

			return base.Validate(context);
		}

		/// <summary>
		/// Clears both scripts, the properties and the cached type before reading. The language and
		/// precompile settings come from attributes of the current element.
		/// </summary>
		protected override bool ReadFromXml(System.Xml.XmlReader reader)
		{
			this._validateScript = null;
			this._grantedScript = null;
			_properties.Clear();
			_compiledScript = null;
			_shouldPreCompile = reader.GetAttribute("shouldPreCompile") == "true";
			_language = reader.GetAttribute("language");
			// A self-closing element has no children, so it is consumed and reading is done.
			if (reader.IsEmptyElement)
			{
				reader.Read();
				return true;
			}
			reader.Read();
			while (!reader.EOF)
			{
				// Child elements are read until a non-start node is reached. That node is consumed
				// and ends the loop.
				if (reader.IsStartElement())
				{
					switch (reader.Name)
					{
						case "Validate":
							reader.Read();
							this._validateScript = reader.ReadString();
							reader.Read();
							break;
						case "Granted":
							reader.Read();
							this._grantedScript = reader.ReadString();
							reader.Read();
							break;
						case "Properties":
							this._properties.ReadFromXml(reader);
							break;
						case "Limit":
							if (!this.ReadLimitData(reader))
								return false;
							break;
						case "Compiled":
							reader.Read();
							this._precompiledSource = reader.ReadString();
							reader.Read();
							break;
						default:
							// An unknown element is stepped into with a single Read rather than
							// skipped as a whole.
							reader.Read();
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

		/// <summary>
		/// Attributes are written before any child element, as XmlWriter requires. Scripts go out
		/// as CDATA so their code text needs no escaping.
		/// </summary>
		protected override bool WriteToXml(System.Xml.XmlWriter writer, LicenseSigner signing)
		{
			if (_language != null)
				writer.WriteAttributeString("language", _language);
			if (_shouldPreCompile)
				writer.WriteAttributeString("shouldPreCompile", "true");

			if (_validateScript != null)
			{
				writer.WriteStartElement("Validate");
				writer.WriteCData(_validateScript);
				writer.WriteEndElement();
			}
			if (_grantedScript != null)
			{
				writer.WriteStartElement("Granted");
				writer.WriteCData(_grantedScript);
				writer.WriteEndElement();
			}
			if (_properties.Count > 0)
				_properties.WriteListToXml(writer, "Properties");
			if (_shouldPreCompile)
			{
				// Only shared-key signing with no embedded bytes triggers a disk compile. The
				// resulting file is read back in full and stored as base64.
				if (_precompiledSource == null && signing == LicenseSigner.SharedKey)
				{
					this.compile(true);
					using (System.IO.FileStream reader = new System.IO.FileStream(_compiledScript.Assembly.Location, FileMode.Open, FileAccess.Read, FileShare.Read))
					{
						byte[] b = new byte[reader.Length];
						reader.Read(b, 0, b.Length);
						_precompiledSource = Convert.ToBase64String(b);
					}
				}
				writer.WriteStartElement("Compiled");
				writer.WriteString(_precompiledSource);
				writer.WriteEndElement();
			}
			return true;
		}
	}

	/// <summary>
	/// Restricts a license to certain host kinds, such as a named executable, a Windows service, a
	/// web page or an XML web service.
	/// </summary>
	[Serializable]
	internal class ServiceLimit : Limit
	{
		/// <summary>
		/// Executable names that make the process count as a Custom service.
		/// </summary>
		private StringCollection _serviceNames;
		private ServiceTypes _allowed;

		public ServiceLimit()
		{
			_serviceNames = new StringCollection();
			_serviceNames.Changed += new CollectionChangedHandler(serviceNames_Changed);
		}

		private void serviceNames_Changed(object sender, CollectionChangeArgs e)
		{
			notifyChanged(sender, "ServiceNames", e);
		}

		public StringCollection ServiceNames
		{
			get
			{
				return _serviceNames;
			}
		}

		public ServiceTypes Allowed
		{
			get
			{
				return _allowed;
			}
			set
			{
				this.clearTemporaryData();
				if (_allowed != value)
				{
					_allowed = value;
					this.RaisePropertyChanged("Allowed");
				}
			}
		}

		public override string Description
		{
			get
			{
				return ResourceStrings.GetString("M_ServiceLimitDescription");
			}
		}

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
				return _allowed.ToString();
			}
		}

		/// <summary>
		/// Checks in this order: configured names, then service request, then web request with a
		/// page (web server) or without one (XML web service). Anything else is NotService.
		/// </summary>
		protected ServiceTypes GetServiceType(SecureLicenseContext context)
		{
			int count = _serviceNames.Count;
			if (count > 0)
			{
				System.Reflection.Assembly entryAssm = System.Reflection.Assembly.GetEntryAssembly();
				string fn = null;
				if (entryAssm != null)
				{
					// The entry assembly's file name without extension is tried first. The first
					// command-line argument is used when that name is missing or empty.
					fn = Path.GetFileNameWithoutExtension(entryAssm.Location);
				}
				if (fn == null || fn.Length == 0)
				{
					try
					{
						fn = Environment.GetCommandLineArgs()[0];
						if (fn != null && fn.Length == 0)
						{
							fn = null;
						}
						else
						{
							fn = Path.GetFileNameWithoutExtension(fn);
						}
					}
					catch
					{
						// handle it below
					}
				}
				if (fn != null)
				{
					foreach (string sn in _serviceNames)
					{
						// A name matches if it equals the file name, ignoring case, or if it ends
						// in ".exe" and starts with the file name. For example, "MyHost.exe"
						// matches a process named "MyHost".
						if (string.Compare(sn, fn, true) == 0)
						{
							return ServiceTypes.Custom;
						}
						if (sn.Length > 4 && string.Compare(sn, sn.Length - 4, ".exe", 0, 4, true) == 0 && string.Compare(sn, 0, fn, 0, fn.Length, true) == 0)
						{
							return ServiceTypes.Custom;
						}
					}
				}
			}

			if (context.IsServiceRequest)
			{
				return ServiceTypes.NTService;
			}
			else if (context.IsWebRequest)
			{
				if (context.GetPage() != null)
				{
					return ServiceTypes.WebServer;
				}
				else
				{
					return ServiceTypes.XmlWebService;
				}
			}
			return ServiceTypes.NotService;
		}

		protected bool CheckAllowedContext(SecureLicenseContext context, bool throwOnMismatch)
		{
			ServiceTypes type = this.GetServiceType(context);
			// Any shared bit between the detected kind and the allowed flags passes.
			if (((int)type & (int)_allowed) != 0)
			{
				return true;
			}
			else if (throwOnMismatch)
			{
				// The warning depends on the flags. Allowing only NotService means servers and
				// services are barred. Lacking the NotService bit means the limit needs one, and
				// the message lists the allowed kinds. Any other mix reports a plain mismatch.
				if (_allowed == ServiceTypes.NotService)
				{
					context.ReportWarning("E_CannotUseOnServerOrService", this);
				}
				else if ((_allowed & ServiceTypes.NotService) == 0)
				{
					context.ReportWarning("E_MustUseOnServerOrService", this, ConfigValueParser.FormatValue(_allowed, null));
				}
				else
				{
					context.ReportWarning("E_ServerOrServiceMismatch", this);
				}
			}

			return false;
		}

		public override ValidationResult Validate(SecureLicenseContext context)
		{
			if (this.CheckAllowedContext(context, true))
				return base.Validate(context);
			else
				return ValidationResult.Invalid;
		}

		/// <summary>
		/// Peek checks the same way but reports no warnings and answers Denied.
		/// </summary>
		public override PeekResult Peek(SecureLicenseContext context)
		{
			if (!this.CheckAllowedContext(context, false))
				return PeekResult.Denied;
			return base.Peek(context);
		}

		protected override bool WriteToXml(System.Xml.XmlWriter writer, LicenseSigner signing)
		{
			// Stored as an integer. NotSet is omitted so that ReadFromXml maps the missing
			// attribute back to NotSet.
			if (_allowed != ServiceTypes.NotSet)
				writer.WriteAttributeString("allowed", ((int)_allowed).ToString());
			_serviceNames.WriteListToXml(writer, null, "Service", "name");
			return true;
		}

		protected override bool ReadFromXml(System.Xml.XmlReader reader)
		{
			_serviceNames.Clear();
			string val = reader.GetAttribute("allowed");
			if (val != null)
				_allowed = (ServiceTypes)ConfigValueParser.ParseInt32(val);
			else
				_allowed = ServiceTypes.NotSet;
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
					switch (reader.Name)
					{
						case "Service":
							if (!_serviceNames.ReadListFromXml(reader, null, "Service", "name", false))
								return false;
							break;
						case "Limit":
							if (!this.ReadLimitData(reader))
								return false;
							break;
						default:
							// Unknown children are skipped together with their whole subtree.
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
	}
}
