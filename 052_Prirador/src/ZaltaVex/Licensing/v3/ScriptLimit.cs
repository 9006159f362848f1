/*
 * Checks a license limit by running script text supplied with the license. The text is either
 * compiled on the fly with CodeDom into a generated static class, or, when it starts with
 * "invoke::", bound to an existing public static method found by reflection. Validate and Granted
 * call EnsureCompiled, which caches the generated type in compiledType; setting either script
 * clears that cache and compileId, so the next call rebuilds it. With pre-compilation on, a
 * solution save compiles to disk and stores the assembly bytes as Base64. ReadFromXml restores
 * those bytes and EnsureCompiled writes them to a file and loads them before it falls back to
 * compiling. A script result other than Valid is returned as is; only Valid goes on to the
 * inherited checks.
 */
using System;
using System.Reflection;
using System.Xml;
using System.IO;
using System.CodeDom.Compiler;
using System.CodeDom;
using System.Reflection.Emit;
using Microsoft.CSharp;
using Microsoft.VisualBasic;
using System.Windows.Forms;
using System.Text;
using System.Security.Cryptography;

namespace ZaltaVex.Licensing.v3
{
	/// <summary>
	/// A Script limit calls a user-provided script to assert validity. The script can alwo be called to determine if a limit has been granted.
	/// </summary>
	[Serializable]
	internal sealed class ScriptLimit : SuperFormLimit
	{
		/// <summary>
		/// Holds the generated type with the static Validate/Granted methods. A null value means
		/// nothing is built yet, and typeof(object) marks that only invoke:: forms are in use.
		/// </summary>
		private Type compiledType;
		/// <summary>
		/// Base64 text of a compiled script assembly, read from and written to the "Compiled"
		/// element; null until a pre-compiling solution save fills it, and cleared whenever a
		/// script changes.
		/// </summary>
		private string compileId;
		/// <summary>
		/// MethodInfo for the invoke:: forms, resolved on first use by LoadInvokeMethod and reused
		/// on later calls.
		/// </summary>
		private MethodInfo validateMethod, grantedMethod;
		private string language;
		private string validateScript;
		private string grantedScript;
		private bool shouldPreCompile;
        private LicenseValuesDictionary properties = new LicenseValuesDictionary();
		
		/// <summary>
		/// Default constructor
		/// </summary>
		public ScriptLimit() 
		{
            // Edits to the Properties dictionary are reported as changes of this limit under the
            // name "Properties".
            this.properties.Change += new ChangeEventHandler(this.ChildChanged);
		}

        private void ChildChanged(object sender, ChangeEventArgs args)
        {
            this.ChildChanged(sender, "Properties", args);
        }

		#region Public Properties

		/// <summary>
		/// Gets/sets the language of the script. Must be either 'CS' or 'VB' for C# or VB.NET scripts respectively. If not specified, will default to CS for
		/// C# scripts.
		/// </summary>
        public string Language
		{
			get
			{
				return this.language;
			}
			set
			{
                this.CheckModify();
                if (this.language != value)
                {
                    // A null value is accepted and CreateProvider treats it as C#. Other values
                    // are matched case-insensitively against the same names CreateProvider
                    // recognises, so an unknown language fails here rather than at compile time.
                    if (value != null)
                    {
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
                    this.language = value;
                    this.ChildChanged("Language");
                }
			}
		}

		/// <summary>
		/// Gets/sets the script used to validate.
		/// </summary>
        public string ValidateScript
		{
			get
			{
				return this.validateScript;
			}
			set
			{
                this.CheckModify();
                if (this.validateScript != value)
                {
                    // A malformed invoke:: form is rejected before it is stored, so
                    // LoadInvokeMethod can rely on the comma and the dot being present.
                    CheckInvoke(value);
                    this.validateScript = value;
                    this.ChildChanged("ValidateScript");
                    // Clearing both the stored assembly and the cached type makes EnsureCompiled
                    // regenerate code from the new text.
                    this.compileId = null;
                    this.compiledType = null;
                }
			}
		}

        /// <summary>
        /// Requires the shape "invoke::Type.Method,Assembly": there must be a comma, and a dot
        /// before it that splits the type name from the method name.
        /// </summary>
        private void CheckInvoke(string value)
        {
            if (value != null && value.StartsWith("invoke::"))
            {
                // parenIndex holds the position of the first comma, which separates the method
                // path from the assembly name.
                int parenIndex = value.IndexOf(',');
                if (parenIndex == -1)
                    throw new SecureLicenseException("E_InvalidInvokeSignature");
                // Check for the class.method.
                if (value.LastIndexOf('.', parenIndex) == -1)
                    throw new SecureLicenseException("E_InvalidInvokeSignature");
            }
        }

		/// <summary>
		/// Gets/sets the script used to determine the granted value.
		/// </summary>
        public string GrantedScript
		{
			get
			{
				return this.grantedScript;
			}
			set
			{
                this.CheckModify();
				if (this.grantedScript != value)
				{
                    CheckInvoke(value);
					this.grantedScript = value;
                    this.ChildChanged("GrantedScript");
                    this.compileId = null;
                    this.compiledType = null;
				}
			}
		}

		/// <summary>
		/// Gets/sets whether scripts should be pre-compiled for better performance at the likely expense of added security risk.
		/// </summary>
        public bool ShouldPreCompile
		{
			get
			{
				return this.shouldPreCompile;
			}
			set
			{
                this.CheckModify();
                if (this.shouldPreCompile != value)
                {
                    this.shouldPreCompile = value;
                    this.ChildChanged("ShouldPreCompile");
                }
			}
		}
		#endregion Public Properties
        
		/// <summary>
		/// Gets a property dictionary that can be used to store arbitrary named string value pairs useful in validation scripts.
		/// </summary>
		public LicenseValuesDictionary Properties
		{
			get
			{
				return this.properties;
			}
		}
        
		#region Limit Implementation
		/// <summary>
		/// Gets a description of the limit.
		/// </summary>
		public override string Description
		{
			get
			{
                return ResourceStrings.GetString("M_ScriptLimitDescription");
			}
		}

		/// <summary>
		/// Returns the name of the limit.
		/// </summary>
		public override string Name
		{
			get
			{
				return "Script";
			}
		}
			
		/// <summary>
		/// Compiles the scripts. 
		/// </summary>
		private void EnsureCompiled(bool recompile)
		{
			if (this.compiledType == null)
			{
                // When each script is absent or is an invoke:: form, nothing needs compiling.
                // typeof(object) is stored as a non-null marker so this branch is skipped on later
                // calls.
                if ((this.validateScript == null || this.validateScript.StartsWith("invoke::"))
                    && (this.grantedScript == null || this.grantedScript.StartsWith("invoke::")))
                {
                    this.compiledType = typeof(object);
                    return;
                }
				string id;
                CodeCompileUnit unit;
                ICodeCompiler compiler;
                CompilerParameters options;
                CompilerResults results; 
				
                // Stored bytes are reused only when pre-compilation is on, bytes were loaded, and
                // the caller did not force a recompile (WriteToXml passes true).
                if (!recompile && this.compileId != null && this.shouldPreCompile)
				{
					try
					{
                        // Bad Base64 throws here; the outer catch swallows it, and a fresh compile
                        // follows.
                        byte [] scriptBytes = Convert.FromBase64String(this.compileId);

                        string path = null;
                        // Tries up to four locations in order and stops at the first where the
                        // bytes can be written. An exception at one location moves on to the next.
                        // If every location fails, path keeps the last candidate, the load below
                        // throws, and the outer catch falls through to compiling.
                        for (int i = 0; i < 4; i++)
                        {
					        try 
					        {
                                switch (i)
                                {
                                case 0: // Try the tmp file
                                    // GetTempFileName creates a unique empty file, which the
                                    // stream then overwrites.
                                    path = Path.GetTempFileName();
                                    break;
                                case 1: // Try in the application directory
                                    // Skips this candidate when the application domain has no
                                    // dynamic directory.
                                    if (AppDomain.CurrentDomain.DynamicDirectory == null)
                                        continue;
                                    path = Path.Combine(AppDomain.CurrentDomain.DynamicDirectory, 
                                        string.Format("SCRIPT_{0}.dll", this.LimitId));
                                    break;
                                case 2: // Try in the common application directory
                                    path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                        string.Format("SCRIPT_{0}.dll", this.LimitId));
                                    break;
                                case 3: // Try in the temp directory
                                    path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),
                                        string.Format("..\\Temp\\SCRIPT_{0}.dll", this.LimitId));
                                    break;
                                }

                                using (FileStream stream = new FileStream(path, FileMode.Create,
                                           FileAccess.Write, FileShare.None))
                                {
                                    stream.Write(scriptBytes, 0, scriptBytes.Length);
                                    stream.Flush();
                                    stream.Close();
                                }
                                break;
                            } 
                            catch {}
                        }
                        // The looked-up class name ends in "_0" because stored assemblies are
                        // built with recompile set to true, which puts 0 in place of a tick count.
                        Assembly scriptAssembly = Assembly.LoadFile(path);
						this.compiledType = scriptAssembly.GetType(string.Format("{0}.SCRIPT_{1}_0", typeof(ScriptLimit).Namespace, this.LimitId), false, true);
						if (this.compiledType != null)
							return;
						// If the expected type is missing, the written file is removed and the
						// code goes on to compile from source.
						File.Delete(path);
					}
					catch {}
				}
			    					
				// Example: with LimitId 7 and a forced recompile, the class is "SCRIPT_7_0", which
				// matches the name looked up when loading stored bytes. Otherwise the current tick
				// count gives each build a distinct class name.
				id = string.Format("SCRIPT_{0}_{1}", this.LimitId, recompile ? 0 : DateTime.Now.Ticks);
				unit = new CodeCompileUnit(); 
				// CreateProvider both picks the compiler and fills the unit with the namespace,
				// class and methods, so it must run before CompileAssemblyFromDom.
				compiler = this.CreateProvider(unit, id).CreateCompiler(); 
				// Referencing this library's own assembly lets the generated methods use the
				// ValidationContext, ScriptLimit and SecureLicense parameter types.
				options = new CompilerParameters(new string[] { "System.dll", "System.Windows.Forms.dll", 
                                                                 typeof(ScriptLimit).Assembly.Location}); 
				// Only a pre-compiling forced recompile produces an assembly on disk; WriteToXml
				// then reads its bytes from Assembly.Location.
				options.GenerateInMemory = !this.shouldPreCompile || !recompile; 
				options.IncludeDebugInformation = false; // We don't need this data, so shortcut the time.

				// Do the compiling work.
				results = compiler.CompileAssemblyFromDom(options, unit); 

				// Check for errors.
				if(results.Errors.HasErrors) 
				{ 
					// All compiler messages are joined, one per line, into DetailedMessage, so the
					// caller sees every script error at once.
					SecureLicenseException exc = new SecureLicenseException("E_CouldNotCompileScript");
                    StringBuilder details = new StringBuilder();
                    foreach (CompilerError err in results.Errors)
                    {
                        details.Append(err.ErrorText);
                        details.Append(Environment.NewLine);
                    }
                    exc.DetailedMessage = details.ToString();
                    throw exc;
				} 
				else 
				{ 
					// Get reference to generated type and store it.
					this.compiledType = results.CompiledAssembly.GetType(typeof(ScriptLimit).Namespace + "." + id, true, true);
				}
			}
		}

		/// <summary>
		/// Gets the proper <see cref="CodeDomProvider" /> based on the <see cref="ScriptLimit.Language" />.
		/// </summary>
        private CodeDomProvider CreateProvider(CodeCompileUnit unit, string id)
		{
			CodeDomProvider res = null;
            string language = this.language;
            // An empty or missing language falls back to C#.
            if (language == null || language.Length == 0)
                language = "CSHARP";
			switch (language.ToUpper())
			{
				case "CSHARP":
				case "C#":
				case "CS":
					res = new CSharpCodeProvider(); 
					break;
				case "VB":
				case "VISUAL BASIC":
				case "VB.NET":
					res = new VBCodeProvider(); 
					break;
				default:
					throw new SecureLicenseException("E_InvalidScriptLanguage");
			}

			// Make sure the namespace statements are accurate.
			CodeNamespace ns = new CodeNamespace(typeof(ScriptLimit).Namespace);
			unit.Namespaces.Add(ns);
			
			// Wrap the class in a namespace.
			CodeTypeDeclaration cl = new CodeTypeDeclaration(id);
			ns.Types.Add(cl);
            // Both generated methods share the parameters (Context, Limit, License) and return
            // ValidationResult. The script text is inserted verbatim as the method body, so text
            // that does not return a ValidationResult fails to compile and raises
            // E_CouldNotCompileScript.
            CodeMemberMethod meth = null;
			if (this.validateScript != null)
            {   
                meth = new CodeMemberMethod();
                meth.Name = "Validate";
                meth.Attributes = MemberAttributes.Static | MemberAttributes.Public;
                meth.Parameters.Add(new CodeParameterDeclarationExpression(typeof(ValidationContext), "Context"));
                meth.Parameters.Add(new CodeParameterDeclarationExpression(typeof(ScriptLimit), "Limit"));
                meth.Parameters.Add(new CodeParameterDeclarationExpression(typeof(SecureLicense), "License"));
                meth.Statements.Add(new CodeSnippetStatement(this.validateScript));
                meth.ReturnType = new CodeTypeReference(typeof(ValidationResult));
                cl.Members.Add(meth);
                
            }
            // A method is generated only for a script that is set, which is why Validate and
            // Granted check their script for null before looking the method up.
            if (this.grantedScript != null)
            {
                meth = new CodeMemberMethod();
                meth.Name = "Granted";
                meth.Attributes = MemberAttributes.Static | MemberAttributes.Public;
                meth.Parameters.Add(new CodeParameterDeclarationExpression(typeof(ValidationContext), "Context"));
                meth.Parameters.Add(new CodeParameterDeclarationExpression(typeof(ScriptLimit), "Limit"));
                meth.Parameters.Add(new CodeParameterDeclarationExpression(typeof(SecureLicense), "License"));
                meth.Statements.Add(new CodeSnippetStatement(this.grantedScript));
                meth.ReturnType = new CodeTypeReference(typeof(ValidationResult));
                cl.Members.Add(meth);
            }
			return res;
		}

		/// <summary>
		/// Validates the limit.
		/// </summary>
		/// <param name="context">The context provided to the exception.</param>
		/// <returns>A boolean indicating whether the limit is in compliance.</returns>
		public override ValidationResult Validate(ValidationContext context)
		{
			// Execute the compiled script which should return a bool indicating the validity of the limit value.
            if (this.validateScript != null)
            {
                // Builds or loads the script type before the first call; compile errors surface
                // here as exceptions.
                this.EnsureCompiled(false);
                ValidationResult res;
                if (this.validateScript.StartsWith("invoke::"))
                {
                    if (this.validateMethod == null)
                        this.validateMethod = LoadInvokeMethod(this.validateScript);
                    // Invoked as a static call with (context, this, License), the same arguments
                    // the generated methods take.
                    res = (ValidationResult)this.validateMethod.Invoke(null, BindingFlags.Static | BindingFlags.Public | BindingFlags.IgnoreCase, 
                        null, new object[] {context, this, this.License}, null);
                }
                else
                {
                    // GetMethod finds the generated public static Validate method by name on the
                    // compiled type.
                    res = (ValidationResult)this.compiledType.GetMethod("Validate").Invoke(null, new object[] {context, this, this.License});
                }
                // The first non-Valid result wins; the inherited checks run only after the script
                // passes.
                if (res != ValidationResult.Valid)
                    return res;
            }
            return base.Validate(context);
		}

        private static MethodInfo LoadInvokeMethod(string validateScript)
        {
            int parenIndex = validateScript.IndexOf(',');
            int methodIndex = validateScript.LastIndexOf('.', parenIndex);
            // Substring(8, …) skips the "invoke::" prefix. The type name is the text up to the
            // last dot before the comma, and the assembly name is everything after the comma.
            // Example: "invoke::A.B.Check,Lib" has its comma at 17 and its dot at 11, giving type
            // "A.B,Lib" and method "Check".
            Type type = TypeResolver.ResolveType(validateScript.Substring(8, methodIndex - 8) + ',' + validateScript.Substring(parenIndex + 1), true);
            string methodName = validateScript.Substring(methodIndex + 1, parenIndex - methodIndex - 1);
            // IgnoreCase lets the method name differ in case; if no public static method matches,
            // the signature error is raised.
            MethodInfo meth = type.GetMethod(methodName, BindingFlags.Static | BindingFlags.Public | BindingFlags.IgnoreCase);
            if (meth == null)
                throw new SecureLicenseException("E_InvalidInvokeSignature");
            return meth;
        }

		/// <summary>
		/// Determines the granted value for this limit.
		/// </summary>
		/// <param name="context">The validation context.</param>
		/// <returns>The value of the granted limit.</returns>
		public override ValidationResult Granted(ValidationContext context)
		{
            if (this.grantedScript != null)
            {
                // Same flow as Validate, but it uses the Granted script and the generated Granted
                // method.
                this.EnsureCompiled(false);
                ValidationResult res;
                if (this.grantedScript.StartsWith("invoke::"))
                {
                    if (this.grantedMethod == null)
                        this.grantedMethod = LoadInvokeMethod(this.grantedScript);
                    res = (ValidationResult)this.grantedMethod.Invoke(null, BindingFlags.Static | BindingFlags.Public | BindingFlags.IgnoreCase, 
                        null, new object[] {context, this, this.License}, null);
                }
                else
                {
                    res = (ValidationResult)this.compiledType.GetMethod("Granted").Invoke(null, new object[] { context, this, this.License });
                }
                if (res != ValidationResult.Valid)
                    return res;
            }
			return base.Validate(context);
		}
		#endregion Limit Implementation
		#region Serialiazation		
		/// <summary>
		/// Loads the limit from an XML node.
		/// </summary>
		protected override bool ReadFromXml(XmlReader reader)
		{
            // Resets the loaded values first so nothing from an earlier load survives a document
            // that lacks those elements.
            this.validateScript = null;
            this.grantedScript = null;
			this.properties.Clear();
            this.compiledType = null;
            
            // Only the exact text "true" turns pre-compilation on; a missing attribute means off,
            // matching what WriteToXml omits.
            this.shouldPreCompile = reader.GetAttribute("shouldPreCompile") == "true";
            // Load std attributes.
            this.language = reader.GetAttribute("language");

			// A self-closing element has no children, so the reader is moved past it and loading
			// ends.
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
						case "Validate":
							// Steps into the element, reads its text (the CDATA written on save),
							// then steps past the end tag.
							reader.Read();
							this.validateScript = reader.ReadString();
 							reader.Read();
							break;
						case "Granted":
							reader.Read();
							this.grantedScript = reader.ReadString();
 							reader.Read();
 							break;
						case "Properties":
                            this.properties.ReadXml(reader);
							break;
						case "Limit":
							// Nested limits are handed to ReadChildLimit; a failure there aborts
							// the whole load.
							if (!this.ReadChildLimit(reader))
								return false;
							break;
                        case "Compiled":
							// Restores the Base64 assembly bytes that EnsureCompiled can load
							// instead of compiling.
							reader.Read();
							this.compileId = reader.ReadString();
							reader.Read();
                            break;
						default:
							// Just ignore.
							reader.Read();
							break;
					}
				}
				else
				{
					// Any non-start node is taken as this element's end tag; it is consumed and
					// the loop stops.
					reader.Read();
					break;
				}
			}

			return true;
		}

		/// <summary>
		/// Saves the limit to an XML node.
		/// </summary>
		protected override bool WriteToXml(XmlWriter writer, SaveMode type)
		{
		    // Save the proper attributes. 
            if (this.language != null)
                writer.WriteAttributeString("language", this.language);
            if (this.shouldPreCompile)
                writer.WriteAttributeString("shouldPreCompile", "true");
            if (this.validateScript != null)
            {
                writer.WriteStartElement("Validate");
                // CDATA keeps characters such as < and & in script text without escaping.
                writer.WriteCData(this.validateScript);
                writer.WriteEndElement();
            }
            if (this.grantedScript != null)
            {
                writer.WriteStartElement("Granted");
                writer.WriteCData(this.grantedScript);
				writer.WriteEndElement();
            }
			if (this.properties.Count > 0)
                this.properties.WriteXml(writer, "Properties");
            
            if (this.shouldPreCompile)
            {
                // Compiles and captures the assembly only on a solution save when no bytes are
                // stored yet; other saves write whatever compileId already holds.
                if (this.compileId == null && type == SaveMode.Solution)
                {
                    // A forced recompile writes the "_0" class assembly to disk, so its file can
                    // be read back below.
                    this.EnsureCompiled(true);
				    using (FileStream stream = new FileStream(this.compiledType.Assembly.Location, 
                        FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        // Reads the whole assembly file and keeps it as Base64 for the "Compiled"
                        // element.
                        byte [] bytes = new byte[stream.Length]; 
                        stream.Read(bytes, 0, bytes.Length);
                        this.compileId = Convert.ToBase64String(bytes);
                    }
                }
                writer.WriteStartElement("Compiled");
                writer.WriteString(this.compileId);
                writer.WriteEndElement();
            }

			return true;
		}
		#endregion Serialization
	}
}
