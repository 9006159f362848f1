using System;
using System.Text;
using System.CodeDom;
using System.CodeDom.Compiler;
using System.Xml;
using System.Reflection;
using System.IO;
using Microsoft.CSharp;
using Microsoft.VisualBasic;

namespace ZaltaVex.Licensing.v3
{
	/// <summary>
	/// A limit that relies on C# or VB.NET code for its validation
	/// </summary>
	[Serializable()]
	internal sealed class ScriptLimit : SuperFormLimit
	{
		/// <summary>
		/// Holds the class built from the scripts. It is cleared whenever either script changes or
		/// the limit is read from XML, so the next Compile rebuilds it. It is set to Object when
		/// there is no source to compile.
		/// </summary>
		System.Type _type = null;
		string _compiled = null;
		/// <summary>
		/// Resolved invoke:: targets. Each is looked up on first use and then reused.
		/// </summary>
		MethodInfo _invokeValidate = null;
		MethodInfo _invokeGranted = null;

		private string _language = null;
		private string _validateScript = null;
		private string _grantedScript = null;
		private bool _shouldPreCompile;

		private LicenseValuesDictionary _properties = new LicenseValuesDictionary();

        /// <summary>
        /// Initializes a new instance of an Script limit
        /// </summary>
		public ScriptLimit() {
			_properties.Changed += new ʒ(OnDictionaryChanged);
		}

        void OnDictionaryChanged(object sender, ʓ e)
        {
            this.ɐ(sender, "Properties", e);
        }

        /// <summary>
        /// Gets or sets the language of code used when defining <see cref="ValidateScript"/> and <see cref="GrantedScript"/>.
        /// </summary>
        /// <value>The language to use for the scripts.  The valid values are CSHARP (C#, CS), VB (VB.NET, VISUAL BASIC).  Values are not case sensitive.</value>
		public string Language {
			get { return _language; }
			set {
				this.ɝ();

				if (_language != value) {
					if (value != null) {
						// The comparison ignores case because of ToUpper. A null language is
						// accepted here and treated as C# when compiling.
						switch (value.ToUpper()) {
							case "CSHARP":
							case "C#":
							case "CS":
							case "VB":
							case "VB.NET":
							case "VISUAL BASIC":
								break;
							default:
								throw new SecureLicenseException("E_InvalidScriptLanguage");
						}
					}
					_language = value;
					base.ɑ("Language");
				}
			}
		}

        /// <summary>
        /// Stores the source code for validating this limit
        /// </summary>
		/// <value>The source code to use for validating this limit, or an invoke:: reference to an executable method.</value>
        public string ValidateScript {
			get { return _validateScript; }
			set {
				this.ɝ();

				if (_validateScript != value) {
					// The invoke:: shape is checked before assigning, so a rejected value leaves
					// the previous script in place.
					VerifyScript(value);
					_validateScript = value;
					base.ɑ("ValidateScript");
					// A new script makes both the stored image and the compiled class stale.
					_compiled = null;
					_type = null;
				}
			}
		}

		/// <summary>
		/// An invoke:: reference needs a comma, with a period before it that separates the type
		/// from the method. For example, "invoke::A.B.Check,Lib" passes. Plain source and null are
		/// not checked.
		/// </summary>
		private void VerifyScript(string script) {
				if (script != null && script.StartsWith("invoke::")) {
					int comma = script.IndexOf(',');
					if (comma == -1) {
						throw new SecureLicenseException("E_InvalidInvokeSignature");
					}
					if (script.LastIndexOf('.', comma) == -1) {
						throw new SecureLicenseException("E_InvalidInvokeSignature");
					}
				}
		}

        /// <summary>
        /// Stores the source code for override the licensed feature definition
        /// </summary>
        /// <value>The source code to use for calculating the licensed features, or an invoke:: reference to an executable method.</value>
        public string GrantedScript {
			get { return _grantedScript; }
			set {
				this.ɝ();
				if (_grantedScript != value) {
					VerifyScript(value);
					_grantedScript = value;
					base.ɑ("GrantedScript");
					_compiled = null;
					_type = null;
				}
			}
        }

        /// <summary>
        /// Gets or sets whether the script should be pre-compiled when the license is signed
        /// </summary>
        /// <value><c>True</c> if the script should be compiled when the license is cut.  Otherwise if <c>False</c>, the script will be
        /// compiled the first time it's used.</value>
		public bool ShouldPreCompile {
			get { return _shouldPreCompile; }
			set {
				this.ɝ();
				if (_shouldPreCompile != value) {
					_shouldPreCompile = value;
					base.ɑ("ShouldPreCompile");
				}
			}
		}
		
		/// <summary>
		/// Gets a collection of name/value pairs that the scripts can access when they execute
		/// </summary>
		/// <value>The collection of name/value pairs that the scripts use when they execute.</value>
		public LicenseValuesDictionary Properties {
			get { return _properties; }
		}

        /// <summary>
        /// Gets the human-friendly description of the limit.
        /// </summary>
        /// <value>A description of the limit.</value>
        public override string Description {
			get {
				return ʊ.ɐ("M_ScriptLimitDescription");
			}
		}

		/// <summary>
		/// Gets the name of the limit
		/// </summary>
		/// <value>A value that will always be "Script"</value>
		public override string Name {
			get { return "Script"; }
		}

		/// <summary>
		/// isCompiling is true only when building the image stored in the license; at validation
		/// time it is false.
		/// </summary>
		private void Compile(bool isCompiling) {
			if (_type == null) {
                // Neither script has source (each is null or invoke::), so nothing is compiled.
                // Object marks the work as done.
                if (_validateScript == null || _validateScript.StartsWith("invoke::")) {
                    if (_grantedScript == null || _grantedScript.StartsWith("invoke::"))
                    {
                        _type = typeof(Object);
                        return;
                    }
                }
                // A stored image is reused only at validation time, and only when pre-compilation
                // is on and an image was read from the license.
                if (!isCompiling && _compiled != null && _shouldPreCompile) {
					try
					{
						byte[] buf = System.Convert.FromBase64String(_compiled);
						string path = null;
						Assembly a;
						// Four locations are tried in turn. The first successful write ends the
						// loop, and any exception moves on to the next location. The dynamic
						// directory is skipped when the AppDomain has none.
						for ( int i = 0; i < 4; i++ )
						{
							try
							{
								switch (i)
								{
									case 0:
										path = System.IO.Path.GetTempFileName();
										break;
									case 1:
										if ( AppDomain.CurrentDomain.DynamicDirectory == null ) continue;
										path = System.IO.Path.Combine(AppDomain.CurrentDomain.DynamicDirectory, string.Format("SCRIPT_{0}.dll", this.LimitId));
										break;
									case 2:
										path = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), string.Format("SCRIPT_{0}.dll", this.LimitId));
										break;
									case 3:
										path = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.System), string.Format("..\\Temp\\SCRIPT_{0}.dll", this.LimitId));
										break;
								}
								using ( FileStream fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None) )
								{
									fs.Write(buf, 0, buf.Length);
									fs.Flush();
									fs.Close();
								}
								break;
							}
							catch
							{
							}
						}
						a = Assembly.LoadFile(path);
						// A stored image always holds class SCRIPT_{LimitId}_0, because compiling
						// for storage uses suffix 0. The lookup ignores case and returns null
						// rather than throwing.
						_type = a.GetType(string.Format("{0}.SCRIPT_{1}_0", typeof(ScriptLimit).Namespace, this.LimitId), false, true);
						if (_type != null) return;
						// The written file is removed when it lacks the expected class, and the
						// code then compiles from source.
						System.IO.File.Delete(path);
					}
					catch
					{
						// Just in case, fall through
					}
				}

				// The fixed suffix 0 lets the stored image be found again after reload. Runtime
				// compiles append DateTime.Now.Ticks so each compile gets its own class name.
				string name = string.Format("SCRIPT_{0}_{1}", this.LimitId, isCompiling ? 0 : System.DateTime.Now.Ticks);
				CodeCompileUnit compileUnit = new CodeCompileUnit(); 
				ICodeCompiler compiler = CreateDomForType(compileUnit, name).CreateCompiler();
				// This assembly is referenced because the generated methods take ScriptLimit,
				// SecureLicense and ValidationResult.
				System.CodeDom.Compiler.CompilerParameters parame = new CompilerParameters(
                    new string[] { "System.dll", 
                        "System.Windows.Forms.dll", 
                        typeof(ScriptLimit).Assembly.Location }
                    );
				// Only a storage compile with pre-compilation on goes to disk, because ɥ reads the
				// bytes back from the assembly's file. Every other compile stays in memory.
				parame.GenerateInMemory = (!_shouldPreCompile || !isCompiling);
				parame.IncludeDebugInformation = false;
				CompilerResults compilerResults =
					 compiler.CompileAssemblyFromDom(parame, compileUnit);
				if (compilerResults.Errors.HasErrors)
				{
					// All compiler error texts are joined one per line into DetailedMessage.
					SecureLicenseException ex = new SecureLicenseException("E_CouldNotCompileScript");
					StringBuilder ex2 = new StringBuilder();
					foreach ( CompilerError ce in compilerResults.Errors )
					{
						ex2.Append(ce.ErrorText);
						ex2.Append(Environment.NewLine);
					}
					ex.DetailedMessage = ex2.ToString();
					throw ex;
				}
				// The name lookup ignores case and throws if the class is missing.
				_type = compilerResults.CompiledAssembly.GetType(typeof(ScriptLimit).Namespace + '.' + name, true, true);
			}
		}

		/// <summary>
		/// Builds one class in ScriptLimit's namespace with a public static Validate and/or Granted
		/// method. Each method takes Context, Limit and License. The script text becomes the method
		/// body verbatim, so it must return a ValidationResult itself.
		/// </summary>
		private CodeDomProvider CreateDomForType(CodeCompileUnit compileUnit , string className)
		{
			CodeDomProvider provider = null;

			string finalLanguage = _language;
			// A null or empty language compiles as C#.
			if (finalLanguage == null || finalLanguage.Length == 0) finalLanguage = "CSHARP";
			switch (finalLanguage.ToUpper())
			{
				case "CSHARP":
				case "C#":
				case "CS":
					provider = new CSharpCodeProvider();
					break;
				case "VB":
				case "VISUAL BASIC":
				case "VB.NET":
					provider = new VBCodeProvider();
					break;
				default:
					throw new SecureLicenseException("E_InvalidScriptLanguage");
			}

			CodeNamespace xmlNs = new CodeNamespace(typeof(ScriptLimit).Namespace);
			compileUnit.Namespaces.Add(xmlNs);

			CodeTypeDeclaration classType = new CodeTypeDeclaration(className);
			xmlNs.Types.Add(classType);

			CodeMemberMethod method;

			if (_validateScript != null) {
				method = new CodeMemberMethod();
				method.Name = "Validate";
				method.Attributes = MemberAttributes.Static | MemberAttributes.Public;
				method.Parameters.Add(new CodeParameterDeclarationExpression(typeof(ɚ), "Context"));
				method.Parameters.Add(new CodeParameterDeclarationExpression(typeof(ScriptLimit), "Limit"));
				method.Parameters.Add(new CodeParameterDeclarationExpression(typeof(SecureLicense), "License"));
				method.Statements.Add(new CodeSnippetStatement(_validateScript));
				method.ReturnType = new CodeTypeReference(typeof(ValidationResult));
				classType.Members.Add(method);
			}
			if (_grantedScript != null) {
				method = new CodeMemberMethod();
				method.Name = "Granted";
				method.Attributes = MemberAttributes.Static | MemberAttributes.Public;
				method.Parameters.Add(new CodeParameterDeclarationExpression(typeof(ɚ), "Context"));
				method.Parameters.Add(new CodeParameterDeclarationExpression(typeof(ScriptLimit), "Limit"));
				method.Parameters.Add(new CodeParameterDeclarationExpression(typeof(SecureLicense), "License"));
				method.Statements.Add(new CodeSnippetStatement(_grantedScript));
				method.ReturnType = new CodeTypeReference(typeof(ValidationResult));
				classType.Members.Add(method);
			}

			return provider;
		}

		/// <summary>
        /// Determines whether the script limit is valid for software running at that moment
		/// </summary>
		/// <param name="context">Stores information about the current usage context of the software</param>
		/// <returns>One of the <see cref="ValidationResult"/> values</returns>
		public override ValidationResult Validate(ZaltaVex.Licensing.v3.ɚ context) {

			if (_validateScript != null) {
	            // Compile runs even for an invoke:: script, because the Granted script may still
	            // need compiling.
	            Compile(false);
				ValidationResult result;

				if (_validateScript.StartsWith("invoke::")) 
				{
					if ( _invokeValidate == null )
					{
						_invokeValidate = ExtractInvokeFromString(_validateScript);
					}
					// The invoke target must accept (context, limit, license) in that order and
					// return a ValidationResult.
					result = (ValidationResult)_invokeValidate.Invoke(null, BindingFlags.Static | BindingFlags.Public | BindingFlags.IgnoreCase, null, new object[] { context, this, License }, null);
				}
				else
				{
					result = (ValidationResult)_type.GetMethod("Validate").Invoke(null, new object[] { context, this, this.License });
				}
				// A script result other than Valid is returned as is. The base rules run only
				// after the script passes.
				if (result != ValidationResult.Valid) return result;
			}

			return base.Validate(context);
		}

        /// <summary>
        /// For "invoke::A.B.Check,Lib", the comma is at 17 and the last period at 11. That gives
        /// type "A.B,Lib" and method "Check". The method is matched public, static and ignoring
        /// case; if it is missing, the call throws E_InvalidInvokeSignature.
        /// </summary>
        private static MethodInfo ExtractInvokeFromString(string invoke)
        {
            int comma = invoke.IndexOf(',');
            int lastPeriod = invoke.LastIndexOf('.', comma);

            Type t = ʐ.ɓ(invoke.Substring(8, lastPeriod - 8) + "," + invoke.Substring(comma + 1), true);
            string method = invoke.Substring(lastPeriod + 1, comma - lastPeriod - 1);

            MethodInfo mi = t.GetMethod(
                method,
                BindingFlags.Public | BindingFlags.Static | BindingFlags.IgnoreCase);
            if (mi == null)
            {
                throw new SecureLicenseException("E_InvalidInvokeSignature");
            }
            return mi;
        }

        /// <summary>
        /// Applies any features or granted licensing to the limit, if the limit is valid.
        /// </summary>
        /// <param name="context">Stores information about the current usage context of the software</param>
        /// <returns>Returns a result for the granted check.  This value will be ignored.</returns>
        public override ValidationResult Granted(ɚ context)
        {
            if (this._grantedScript != null)
            {
                this.Compile(false);
                ValidationResult result;
                if (this._grantedScript.StartsWith("invoke::"))
                {
                    if (this._invokeGranted == null)
                    {
                        this._invokeGranted = ExtractInvokeFromString(this._grantedScript);
                    }
                    result = (ValidationResult)this._invokeGranted.Invoke(null, BindingFlags.Static | BindingFlags.Public | BindingFlags.IgnoreCase, null, new object[] { context, this, this.License }, null);
                }
                else
                {
                    result = (ValidationResult)this._type.GetMethod("Granted").Invoke(null, new object[] { context, this, this.License });
                }
                if (result != ValidationResult.Valid)
                {
                    return result;
                }
            }
            return base.Validate(context);
        }

        /// <summary>
        /// Deserializes an Script limit from an XML reader
        /// </summary>
        /// <param name="xmlReader">The XML reader containing the already-opened &lt;Limit&gt; tag</param>
        protected override bool ɦ(System.Xml.XmlReader xmlReader)
        {
            // Fields are reset so that absent elements do not keep earlier values. _compiled is
            // replaced only when a Compiled element is present.
            _validateScript = null;
			_grantedScript = null;
			_properties.Clear();
			_type = null;

			// shouldPreCompile is true only for the exact text "true". Attributes must be read
			// while the reader is still on the <Limit> start tag.
			this._shouldPreCompile = xmlReader.GetAttribute("shouldPreCompile") == "true";
			this._language = xmlReader.GetAttribute("language");

			// An empty <Limit/> has no children. One Read moves past it.
			if (xmlReader.IsEmptyElement) {
				xmlReader.Read();
				return true;
			}
			xmlReader.Read();
			while (!xmlReader.EOF) {
				if (xmlReader.IsStartElement()) {
					switch (xmlReader.Name) {
						case "Validate":
							xmlReader.Read();
							// ReadString returns the element's text or CDATA. The Read that
							// follows moves past its end tag.
							_validateScript = xmlReader.ReadString();
							xmlReader.Read();
							break;
						case "Granted":
							xmlReader.Read();
							_grantedScript = xmlReader.ReadString();
							xmlReader.Read();
							break;
						case "Properties":
							_properties.ɘ(xmlReader);
							break;
						case "Limit":
							if (!this.ɚ(xmlReader)) return false;
							break;
						case "Compiled":
							xmlReader.Read();
							_compiled = xmlReader.ReadString();
							xmlReader.Read();
							break;
						default:
							// Only one node is advanced, so the children of an unknown element are
							// still examined by this loop.
							xmlReader.Read();
							break;
					}
				}
				else {
					// IsStartElement skips whitespace, so the first other node, normally this
					// limit's end tag, is consumed and ends reading.
					xmlReader.Read();
					break;
				}
			}
			
			return true;
        }

		/// <summary>
		/// Serializes the script limit to an XML writer
		/// </summary>
		/// <param name="xmlWriter">The XML writer</param>
		/// <param name="target">Specifies the serialization target</param>
		protected override bool ɥ(System.Xml.XmlWriter xmlWriter, ɘ target) {

			// Attributes go first because XmlWriter accepts them only before child content.
			if (_language != null)
			{
				xmlWriter.WriteAttributeString("language", _language);
            }
            if (this._shouldPreCompile)
			{
				xmlWriter.WriteAttributeString("shouldPreCompile", "true");
			}

			if (_validateScript != null) {
				xmlWriter.WriteStartElement("Validate");
				xmlWriter.WriteCData(_validateScript);
				xmlWriter.WriteEndElement();
			}
			if (_grantedScript != null) {
				xmlWriter.WriteStartElement("Granted");
				xmlWriter.WriteCData(_grantedScript);
				xmlWriter.WriteEndElement();
			}
			if (_properties.Count > 0) {
				_properties.ɗ(xmlWriter, "Properties");
			}

			if (this._shouldPreCompile)
			{
				// An image is produced only for target ɘ.ɑ. Other targets write whatever _compiled
				// already holds.
				if (_compiled == null && target == ɘ.ɑ) {
					Compile(true);

					// The storage compile wrote the assembly to disk. Its bytes are stored as
					// base64 so validation can load them without compiling source.
					using (FileStream fs = new FileStream(_type.Assembly.Location, FileMode.Open, FileAccess.Read, FileShare.Read)) {
						byte[] buf = new Byte[fs.Length];
						fs.Read(buf, 0, buf.Length);
						this._compiled = Convert.ToBase64String(buf);
					}
				}
				xmlWriter.WriteStartElement("Compiled");
				xmlWriter.WriteString(_compiled);
				xmlWriter.WriteEndElement();
			}

			return true;
        }
    }
}
