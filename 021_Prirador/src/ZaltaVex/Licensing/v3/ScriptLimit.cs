/*
 * Lets a license run custom code for its Validate and Granted checks. The code is either C# or
 * Visual Basic source, or an invoke:: reference to an existing public static method.
 * CreateCodeProvider wraps source text in a generated class, LoadScriptType compiles it through
 * CodeDom, and the resulting type is cached in _scriptType until a script changes. With
 * ShouldPreCompile, a write under RetryPolicy.UseGenerationNumber stores the compiled assembly as
 * Base64 in a Compiled element. Later loads take it from there instead of compiling again.
 * Properties is an extra value dictionary saved alongside the scripts.
 */
namespace ZaltaVex.Licensing.v3
{
	using System;
	using System.Xml;
	using System.Reflection;
	using System.CodeDom;
	using System.CodeDom.Compiler;

	[Serializable]
	internal sealed class ScriptLimit : SuperFormLimit
	{
		/// <summary>
		/// Holds the cached compiled type. typeof(object) marks that nothing needs compiling, and
		/// null makes LoadScriptType build the type again.
		/// </summary>
		private Type _scriptType = null;
		/// <summary>
		/// Both script setters set this to null, so an image built from the old script text is not
		/// loaded after an edit.
		/// </summary>
		private string _compiledAssembly = null;
		/// <summary>
		/// Resolved once from an invoke:: string and reused on later calls.
		/// </summary>
		private MethodInfo _validateMethod = null;
		private MethodInfo _grantedMethod = null;
		private string _language = null;
		private string _validateScript;
		private string _grantedScript;
		private bool _shouldPreCompile = false;
		private LicenseValuesDictionary _properties = new LicenseValuesDictionary();
		
		public ScriptLimit()
		{
			this._properties.Changed += new ChangeEventHandler(this.properties_Changed);
		}
		
		private void properties_Changed(object sender, ChangeEventArgs e)
		{
			this.OnChanged(sender, "Properties", e);
		}
		
		public string Language
		{
			get { return this._language; }
			set
			{
				base.ThrowIfReadOnly();
				if (this._language != value)
				{
					// Matched case-insensitively against the same six spellings that
					// CreateCodeProvider accepts. Null is allowed and later compiles as C#.
					if (value != null)
					{
						string uc = value.ToUpper();
						if (uc != "CS" && uc != "C#" && uc != "CSHARP" && uc != "VB" && uc != "VB.NET" && uc != "VISUAL BASIC")
							throw new SecureLicenseException("E_InvalidScriptLanguage");
					}
					
					this._language = value;
					this.OnChanged("Language");
				}
			}
		}
		
		public string ValidateScript
		{
			get { return this._validateScript; }
			set
			{
				base.ThrowIfReadOnly();
				if (this._validateScript != value)
				{
					this.CheckInvoke(value);
					this._validateScript = value;
					this.OnChanged("ValidateScript");
					this._compiledAssembly = null;
					this._scriptType = null;
				}
			}
		}
		
		/// <summary>
		/// Checks syntax only: an invoke:: string needs a comma and a dot before that comma, which
		/// is the shape GetMethodForInvoke splits. Any other text passes here and is checked only
		/// when compiled.
		/// </summary>
		private void CheckInvoke(string invoke)
		{
			if (invoke != null && invoke.StartsWith("invoke::"))
			{
				int comma = invoke.IndexOf(',');
				if (comma == -1)
					throw new SecureLicenseException("E_InvalidInvokeSignature");
				int dot = invoke.LastIndexOf('.', comma);
				if (dot == -1)
					throw new SecureLicenseException("E_InvalidInvokeSignature");
			}
		}
		
		public string GrantedScript
		{
			get { return this._grantedScript; }
			set
			{
				base.ThrowIfReadOnly();
				if (this._grantedScript != value)
				{
					this.CheckInvoke(value);
					this._grantedScript = value;
					this.OnChanged("GrantedScript");
					this._compiledAssembly = null;
					this._scriptType = null;
				}
			}
		}
		
		public bool ShouldPreCompile
		{
			get { return this._shouldPreCompile; }
			set
			{
				base.ThrowIfReadOnly();
				if (this._shouldPreCompile != value)
				{
					this._shouldPreCompile = value;
					this.OnChanged("ShouldPreCompile");
				}
			}
		}
		
		public LicenseValuesDictionary Properties
		{
			get { return this._properties; }
		}
		
		public override string Description
		{
			get { return Messages.GetString("M_ScriptLimitDescription"); }
		}
		
		public override string Name
		{
			get { return "Script"; }
		}
		
		private void LoadScriptType(bool forceCompile)
		{
			// Does nothing when a type is already cached.
			if (this._scriptType == null)
			{
				// When both scripts are absent or given as invoke::, nothing needs compiling, so
				// the sentinel type is cached.
				if ((this._validateScript == null || this._validateScript.StartsWith("invoke::")) && (this._grantedScript == null || this._grantedScript.StartsWith("invoke::")))
				{
					this._scriptType = typeof(object);
					return;		// no script or we are going to Invoke the script
				}

				// A stored image is tried only on a normal load with ShouldPreCompile on. It is
				// looked up under the _0 class name that a forced compile uses. A failed load or a
				// missing type falls through to compiling from source.
				if (forceCompile == false && this._compiledAssembly != null && this._shouldPreCompile)
				{
					try
					{
						byte[] data = Convert.FromBase64String(this._compiledAssembly);
						
						Assembly a = Assembly.Load(data);
						this._scriptType = a.GetType(string.Format("{0}.SCRIPT_{1}_0", typeof(ScriptLimit).Namespace, this.LimitId), false, true);

						if (this._scriptType != null)
							return;
					}
					catch
					{
					}
				}
				
				// A forced compile uses the suffix 0 so that the stored image can be found later;
				// for example, limit id 5 gives SCRIPT_5_0. Other compiles append the current tick
				// count instead.
				string scriptName = string.Format("SCRIPT_{0}_{1}", this.LimitId, forceCompile ? 0 : DateTime.Now.Ticks);

				CodeCompileUnit ccu = new CodeCompileUnit();
				ICodeCompiler cc = this.CreateCodeProvider(ccu, scriptName).CreateCompiler();
				// The references give scripts access to System, Windows Forms and this library,
				// whose types appear in the generated method signatures.
				CompilerParameters cp = new CompilerParameters(new string[] { "System.dll", "System.Windows.Forms.dll", typeof(ScriptLimit).Assembly.Location });
				// The assembly is written to a file only for a forced compile with
				// ShouldPreCompile on, because WriteXmlContent then reads its bytes back from
				// Assembly.Location; every other compile stays in memory.
				cp.GenerateInMemory = !this._shouldPreCompile || !forceCompile;
				cp.IncludeDebugInformation = false;
				CompilerResults cr = cc.CompileAssemblyFromDom(cp, ccu);
				
				// All compiler error texts are joined, one per line, into the DetailedMessage of
				// the thrown exception.
				if (cr.Errors.HasErrors)
				{
					SecureLicenseException sle = new SecureLicenseException("E_CouldNotCompileScript");
					System.Text.StringBuilder errors = new System.Text.StringBuilder();
					foreach (CompilerError ce in cr.Errors)
					{
						errors.Append(ce.ErrorText);
						errors.Append(Environment.NewLine);
					}
					sle.DetailedMessage = errors.ToString();
					throw sle;
				}
				
				// This lookup ignores case and throws if the generated class is missing.
				this._scriptType = cr.CompiledAssembly.GetType(typeof(ScriptLimit).Namespace + "." + scriptName, true, true);
			}
		}
		
		/// <summary>
		/// Fills compileUnit with one class named scriptName in this type's namespace. The class
		/// holds public static Validate and/or Granted methods that take Context, Limit and License
		/// and return ValidationResult. The raw script text is the whole method body, so the script
		/// itself must return a value. An empty language name is treated as C#.
		/// </summary>
		private CodeDomProvider CreateCodeProvider(CodeCompileUnit compileUnit, string scriptName)
		{
			CodeDomProvider cp = null;
			string language = this._language;
			if (language == null || language.Length == 0)
				language = "CSHARP";
			
			switch (language.ToUpper())
			{
				case "CSHARP":
				case "C#":
				case "CS":
					cp = new Microsoft.CSharp.CSharpCodeProvider();
					break;
				case "VB":
				case "VISUAL BASIC":
				case "VB.NET":
					cp = new Microsoft.VisualBasic.VBCodeProvider();
					break;
				default:
					throw new SecureLicenseException("E_InvalidScriptLanguage");
			}
			
			CodeNamespace ns = new CodeNamespace(typeof(ScriptLimit).Namespace);
			compileUnit.Namespaces.Add(ns);
			
			CodeTypeDeclaration ctd = new CodeTypeDeclaration(scriptName);
			ns.Types.Add(ctd);
			
			CodeMemberMethod method = null;
			
			if (this._validateScript != null)
			{
				method = new CodeMemberMethod();
				
				method.Name = "Validate";
				method.Attributes = MemberAttributes.Public|MemberAttributes.Static;
				method.Parameters.Add(new CodeParameterDeclarationExpression(typeof(ProtectedLicenseContext), "Context"));
				method.Parameters.Add(new CodeParameterDeclarationExpression(typeof(ScriptLimit), "Limit"));
				method.Parameters.Add(new CodeParameterDeclarationExpression(typeof(SecureLicense), "License"));
				method.Statements.Add(new CodeSnippetStatement(this._validateScript));
				method.ReturnType = new CodeTypeReference(typeof(ValidationResult));
				
				ctd.Members.Add(method);
			}
			
			if (this._grantedScript != null)
			{
				method = new CodeMemberMethod();
				
				method.Name = "Granted";
				method.Attributes = MemberAttributes.Public|MemberAttributes.Static;
				method.Parameters.Add(new CodeParameterDeclarationExpression(typeof(ProtectedLicenseContext), "Context"));
				method.Parameters.Add(new CodeParameterDeclarationExpression(typeof(ScriptLimit), "Limit"));
				method.Parameters.Add(new CodeParameterDeclarationExpression(typeof(SecureLicense), "License"));
				method.Statements.Add(new CodeSnippetStatement(this._grantedScript));
				method.ReturnType = new CodeTypeReference(typeof(ValidationResult));
				
				ctd.Members.Add(method);
			}
			
			return cp;
		}
		
		/// <summary>
		/// Runs the validate script first and returns any non-Valid result; only a Valid result
		/// continues to the base checks.
		/// </summary>
		public override ValidationResult Validate(ProtectedLicenseContext context)
		{
			if (this._validateScript != null)
			{
				this.LoadScriptType(false);
				
				ValidationResult vr;
				
				if (this._validateScript.StartsWith("invoke::"))
				{
					if (this._validateMethod == null)
						this._validateMethod = GetMethodForInvoke(this._validateScript);
	
					// The target method receives the context, this limit and its license, the same
					// three arguments the compiled form gets.
					vr = (ValidationResult)this._validateMethod.Invoke(null, BindingFlags.IgnoreCase|BindingFlags.Static|BindingFlags.Public, null, new object[] { context, this, this.License }, null);
				}
				else
					vr = (ValidationResult)this._scriptType.GetMethod("Validate").Invoke(null, new object[] { context, this, this.License });
				
				if (vr != ValidationResult.Valid)
					return vr;
			}

			return base.Validate(context);
		}

		/// <summary>
		/// Splits invoke::Type.Method,Assembly at the last dot before the comma, and the offset 8
		/// skips the invoke:: prefix. For invoke::A.B.Check,Lib, the dot is at index 11 and the
		/// comma at 17, giving the type A.B,Lib and the method Check. The lookup ignores case and
		/// requires a public static method.
		/// </summary>
		private static MethodInfo GetMethodForInvoke(string invoke)
		{
			int comma = invoke.IndexOf(',');
			int dot = invoke.LastIndexOf('.', comma);
			Type type = TypeHelper.ResolveType(invoke.Substring(8, dot - 8) + "," + invoke.Substring(comma + 1), true);
			string methodName = invoke.Substring(dot + 1, comma - dot - 1);
			
			MethodInfo method = type.GetMethod(methodName, BindingFlags.IgnoreCase|BindingFlags.Static|BindingFlags.Public);
			
			if (method == null)
				throw new SecureLicenseException("E_InvalidInvokeSignature");
			
			return method;
		}
		
		/// <summary>
		/// Follows the same pattern as Validate, but for the granted script, and returns the
		/// script's result when it is not Valid.
		/// </summary>
		public override ValidationResult Granted(ProtectedLicenseContext context)
		{
			if (this._grantedScript != null)
			{
				this.LoadScriptType(false);
				
				ValidationResult vr;
				
				if (this._grantedScript.StartsWith("invoke::"))
				{
					if (this._grantedMethod == null)
						this._grantedMethod = GetMethodForInvoke(this._grantedScript);
					
					vr = (ValidationResult)this._grantedMethod.Invoke(null, BindingFlags.IgnoreCase|BindingFlags.Static|BindingFlags.Public, null, new object[] { context, this, this.License }, null);
				}
				else
					vr = (ValidationResult)this._scriptType.GetMethod("Granted").Invoke(null, new object[] { context, this, this.License });
				
				if (vr != ValidationResult.Valid)
					return vr;
			}
			
			return base.Validate(context);
		}
		
		/// <summary>
		/// Clears both scripts, the properties and the cached type before reading, then takes
		/// language and shouldPreCompile from the attributes; a missing language stays null.
		/// </summary>
		protected override bool ReadXmlContent(XmlReader r)
		{
			this._validateScript = null;
			this._grantedScript = null;
			this._properties.Clear();
			this._scriptType = null;
			
			this._shouldPreCompile = r.GetAttribute("shouldPreCompile") == "true";
			this._language = r.GetAttribute("language");
			
			if (r.IsEmptyElement)
			{
				r.Read();
				return true;
			}
			
			r.Read();
			while (r.EOF == false)
			{
				if (r.IsStartElement())
				{
					switch (r.Name)
					{
						case "Validate":
							r.Read();
							// The first Read moves onto the content, ReadString collects the text
							// up to the end tag, and the second Read steps past that end tag.
							this._validateScript = r.ReadString();
							r.Read();
							break;
						case "Granted":
							r.Read();
							this._grantedScript = r.ReadString();
							r.Read();
							break;
						case "Properties":
							this._properties.Load(r);
							break;
						case "Limit":
							if (!(this.OnReadLimitData(r)))
								return false;
							break;
						case "Compiled":
							r.Read();
							this._compiledAssembly = r.ReadString();
							r.Read();
							break;
						default:
							r.Read();
							break;
					}
				}
				else
				{
					r.Read();
					break;
				}
			}
			
			return true;
		}
		
		/// <summary>
		/// Writes language and the precompile flag as attributes, each script as a CDATA section,
		/// and Properties only when it is non-empty.
		/// </summary>
		protected override bool WriteXmlContent(XmlWriter w, RetryPolicy wm)
		{
			if (this._language != null)
				w.WriteAttributeString("language", this._language);
			if (this._shouldPreCompile)
				w.WriteAttributeString("shouldPreCompile", "true");
			
			if (this._validateScript != null)
			{
				w.WriteStartElement("Validate");
				w.WriteCData(this._validateScript);
				w.WriteEndElement();
			}
			
			if (this._grantedScript != null)
			{
				w.WriteStartElement("Granted");
				w.WriteCData(this._grantedScript);
				w.WriteEndElement();
			}
			
			if (this._properties.Count > 0)
				this._properties.Save(w, "Properties");	
			
			if (this._shouldPreCompile)
			{
				// An assembly is compiled and embedded only when none is stored yet and the writer
				// uses RetryPolicy.UseGenerationNumber. The forced compile puts it on disk, so its
				// bytes can be read from Assembly.Location and saved as Base64.
				if (this._compiledAssembly == null && wm == RetryPolicy.UseGenerationNumber)
				{
					this.LoadScriptType(true);
					using (System.IO.FileStream stream = new System.IO.FileStream(this._scriptType.Assembly.Location, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
					{
						byte[] buffer = new byte[stream.Length];
						stream.Read(buffer, 0, buffer.Length);
						this._compiledAssembly = Convert.ToBase64String(buffer);
					}
				}
				
				w.WriteStartElement("Compiled");
				w.WriteString(this._compiledAssembly);
				w.WriteEndElement();
			}
			
			return true;
		}
	}
}
