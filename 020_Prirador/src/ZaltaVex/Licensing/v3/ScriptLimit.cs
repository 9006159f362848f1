/*
 * Runs user-supplied checks as a license limit: each of the validate and granted scripts is either
 * a C# or Visual Basic method body compiled at run time through CodeDOM, or an "invoke::" string
 * naming a static method reached by reflection. Validate and Granted have compileScript provide a
 * type, call the script with the context, this limit and its license, and return any non-Valid
 * result before deferring to the base class. Changing a script discards the compiled type and
 * stored assembly. With precompilation on, writeFragment stores the compiled assembly as base64,
 * and compileScript later reloads it from a file instead of recompiling.
 */
namespace ZaltaVex.Licensing.v3
{
    using Microsoft.CSharp;
    using Microsoft.VisualBasic;
    using System;
    using System.CodeDom;
    using System.CodeDom.Compiler;
    using System.IO;
    using System.Reflection;
    using System.Text;
    using System.Xml;

    [Serializable]
    internal sealed class ScriptLimit : SuperFormLimit
    {
        /// <summary>
        /// Compiled script type, or typeof(object) when neither script needs compiling; null means
        /// compileScript must build or load it again.
        /// </summary>
        private Type _type;
        /// <summary>
        /// Base64 text of a precompiled script assembly, read from or written to the Compiled XML
        /// element; cleared whenever a script changes.
        /// </summary>
        private string _compiledAssemblyBytes64;
        /// <summary>
        /// Static method resolved once from an "invoke::" validate script and reused on later
        /// calls.
        /// </summary>
        private MethodInfo _licensedDelegate;
        /// <summary>
        /// Static method resolved once from an "invoke::" granted script and reused on later calls.
        /// </summary>
        private MethodInfo _grantedDelegate;
        private string _language;
        private string _validateScript;
        private string _grantedScript;
        private bool _shouldPreCompile;
        private LicenseValuesDictionary m_properties = new LicenseValuesDictionary();

        public ScriptLimit()
        {
            // Forwards every change in the property dictionary as a change of the Properties
            // member, so listeners on this limit see edits made through the Properties collection.
            this.m_properties.Changed += new CollectionChangedHandler(this.HandlePlainChanged);
        }

        private void HandlePlainChanged(object sender, CollectionChangedEventArgs e)
        {
            this.HandleChanged(sender, "Properties", e);
        }

        public string Language
        {
            get
            {
                return this._language;
            }
            set
            {
                this.checkReadOnly();
                if (this._language != value)
                {
                    string str = value;
                    if (str != null)
                    {
                        // The check is case-insensitive through ToUpper, so "c#" or "Vb" pass.
                        // Null skips the check and clears the language, which generateCodeDOM then
                        // treats as C#, while an empty string is rejected.
                        string str2 = str.ToUpper();
                        if ((!(str2 == "VB.NET") && !(str2 == "VISUAL BASIC")) && ((!(str2 == "CS") && !(str2 == "C#")) && (!(str2 == "CSHARP") && !(str2 == "VB"))))
                        {
                            throw new SecureLicenseException("E_InvalidScriptLanguage");
                        }
                    }
                    this._language = value;
                    base.RaiseChanged("Language");
                }
            }
        }

        public string ValidateScript
        {
            get
            {
                return this._validateScript;
            }
            set
            {
                this.checkReadOnly();
                if (this._validateScript != value)
                {
                    string str = value;
                    if (str != null)
                    {
                        // An "invoke::" string must contain a comma, and a dot before that comma
                        // separating type from method, e.g. "invoke::Ns.Checks.Run,MyAsm"; any
                        // other text is taken as a method body and is not checked here.
                        if (str.StartsWith("invoke::"))
                        {
                            int index = str.IndexOf(',');
                            if (index == -1)
                            {
                                throw new SecureLicenseException("E_InvalidInvokeSignature");
                            }
                            if (str.LastIndexOf('.', index) == -1)
                            {
                                throw new SecureLicenseException("E_InvalidInvokeSignature");
                            }
                        }
                    }
                    this._validateScript = value;
                    base.RaiseChanged("ValidateScript");
                    // The stored assembly and compiled type reflect the old script, so both are
                    // dropped to force a rebuild on the next Validate or Granted.
                    this._compiledAssemblyBytes64 = null;
                    this._type = null;
                }
            }
        }

        public string GrantedScript
        {
            get
            {
                return this._grantedScript;
            }
            set
            {
                this.checkReadOnly();
                if (this._grantedScript != value)
                {
                    string str = value;
                    if (str != null)
                    {
                        // Same signature rule as ValidateScript, followed by the same reset of the
                        // compiled type and stored assembly.
                        if (str.StartsWith("invoke::"))
                        {
                            int index = str.IndexOf(',');
                            if (index == -1)
                            {
                                throw new SecureLicenseException("E_InvalidInvokeSignature");
                            }
                            if (str.LastIndexOf('.', index) == -1)
                            {
                                throw new SecureLicenseException("E_InvalidInvokeSignature");
                            }
                        }
                    }
                    this._grantedScript = value;
                    base.RaiseChanged("GrantedScript");
                    this._compiledAssemblyBytes64 = null;
                    this._type = null;
                }
            }
        }

        public bool ShouldPreCompile
        {
            get
            {
                return this._shouldPreCompile;
            }
            set
            {
                this.checkReadOnly();
                if (this._shouldPreCompile != value)
                {
                    this._shouldPreCompile = value;
                    base.RaiseChanged("ShouldPreCompile");
                }
            }
        }

        public LicenseValuesDictionary Properties
        {
            get
            {
                return this.m_properties;
            }
        }

        public override string Description
        {
            get
            {
                return LicenseMessages.Get("M_ScriptLimitDescription", new object[0]);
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
        /// Ensures _type holds something callable and does nothing when it is already set;
        /// forSerialization true ignores the stored assembly and gives the generated type a fixed
        /// name suffix.
        /// </summary>
        private void compileScript(bool forSerialization)
        {
            if (this._type == null)
            {
                // When each script is either absent or an "invoke::" string there is nothing to
                // compile, and typeof(object) marks the work as done so later calls return at
                // once.
                if ((this._validateScript == null) || this._validateScript.StartsWith("invoke::"))
                {
                    if ((this._grantedScript == null) || this._grantedScript.StartsWith("invoke::"))
                    {
                        this._type = typeof(object);
                        return;
                    }
                }
                // The stored assembly is used only at run time, only when precompilation is on,
                // and only when bytes were read or written earlier.
                if (!forSerialization && (this._compiledAssemblyBytes64 != null) && this._shouldPreCompile)
                {
                    try
                    {
                        byte[] buffer = Convert.FromBase64String(this._compiledAssemblyBytes64);
                        string path = null;
                        // Tries four locations in turn for writing the assembly bytes: a temp
                        // file, the domain's dynamic directory, common application data, and a
                        // Temp folder beside the system folder. The first write that succeeds ends
                        // the loop, and each failure is swallowed so the next location is tried.
                        for (int i = 0; i < 4; i++)
                        {
                            try
                            {
                                switch (i)
                                {
                                    case 0:
                                        path = Path.GetTempFileName();
                                        break;

                                    case 1:
                                        if (AppDomain.CurrentDomain.DynamicDirectory == null)
                                        {
                                            // This continue applies to the for loop, so a domain
                                            // without a dynamic directory moves on to the next
                                            // location.
                                            continue;
                                        }
                                        path = Path.Combine(AppDomain.CurrentDomain.DynamicDirectory, string.Format("SCRIPT_{0}.dll", base.LimitId));
                                        break;

                                    case 2:
                                        path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), string.Format("SCRIPT_{0}.dll", base.LimitId));
                                        break;

                                    case 3:
                                        path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), string.Format(@"..\Temp\SCRIPT_{0}.dll", base.LimitId));
                                        break;
                                }
                                using (FileStream stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
                                {
                                    stream.Write(buffer, 0, buffer.Length);
                                    stream.Flush();
                                    stream.Close();
                                }
                                break;
                            }
                            catch
                            {
                            }
                        }
                        Assembly assembly = Assembly.LoadFile(path);
                        // Looks for the name with suffix _0, the fixed suffix used when compiling
                        // for serialization, so a stored assembly matches the name it was built
                        // with; this lookup ignores case and returns null rather than throwing.
                        this._type = assembly.GetType(typeof(ScriptLimit).Namespace + string.Format(".SCRIPT_{0}_0", base.LimitId), false, true);
                        if (this._type != null)
                        {
                            return;
                        }
                        // A loaded assembly without the expected type leaves the file useless, so
                        // it is deleted and control falls through to a fresh compile; any
                        // exception in this block also leads there.
                        File.Delete(path);
                    }
                    catch
                    {
                    }
                }
                // Run-time compiles append DateTime.Now.Ticks so each build in a process gets a
                // distinct type name, e.g. limit 7 gives SCRIPT_7_ followed by the ticks.
                // Serialization uses 0, giving SCRIPT_7_0, the name the stored-assembly lookup
                // expects.
                string typeName = "SCRIPT_" + base.LimitId + "_" + (forSerialization ? 0L : DateTime.Now.Ticks).ToString();
                CodeCompileUnit ccu = new CodeCompileUnit();
                ICodeCompiler compiler = this.generateCodeDOM(ccu, typeName).CreateCompiler();
                // References System, Windows Forms and this library's own assembly so scripts can
                // use the context, limit and license types.
                CompilerParameters options = new CompilerParameters(new string[] { "System.dll", "System.Windows.Forms.dll", typeof(ScriptLimit).Assembly.Location }) {
                    // Only a precompile for serialization writes the assembly to disk;
                    // writeFragment needs its file Location to read the bytes back.
                    GenerateInMemory = !this._shouldPreCompile || !forSerialization,
                    IncludeDebugInformation = false
                };
                CompilerResults results = compiler.CompileAssemblyFromDom(options, ccu);
                if (results.Errors.HasErrors)
                {
                    // All compiler error texts are joined, one per line, into DetailedMessage so
                    // the caller sees why the script was rejected.
                    SecureLicenseException exception = new SecureLicenseException("E_CouldNotCompileScript");
                    StringBuilder builder = new StringBuilder();
                    foreach (CompilerError error in results.Errors)
                    {
                        builder.Append(error.ErrorText);
                        builder.Append(Environment.NewLine);
                    }
                    exception.DetailedMessage = builder.ToString();
                    throw exception;
                }
                // Unlike the stored-assembly path, this lookup throws when the type is missing,
                // still ignoring case.
                this._type = results.CompiledAssembly.GetType(typeof(ScriptLimit).Namespace + "." + typeName, true, true);
            }
        }

        /// <summary>
        /// Fills the compile unit in place and returns the matching provider: one namespace named
        /// like this class's, one type named typeName, and a public static Validate or Granted
        /// method for each non-null script.
        /// </summary>
        private CodeDomProvider generateCodeDOM(CodeCompileUnit ccu, string typeName)
        {
            CodeDomProvider provider = null;
            string language = this._language;
            // A null or empty language falls back to C#; names are matched case-insensitively
            // against the same list the Language setter accepts.
            if (string.IsNullOrEmpty(language))
            {
                language = "CSHARP";
            }
            switch (language.ToUpper())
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
            CodeNamespace namespace2 = new CodeNamespace(typeof(ScriptLimit).Namespace);
            ccu.Namespaces.Add(namespace2);
            CodeTypeDeclaration declaration = new CodeTypeDeclaration(typeName);
            namespace2.Types.Add(declaration);
            CodeMemberMethod method = null;
            if (this._validateScript != null)
            {
                method = new CodeMemberMethod();
                method.Name = "Validate";
                method.Attributes = MemberAttributes.Final | MemberAttributes.Static | MemberAttributes.Public;
                method.Parameters.Add(new CodeParameterDeclarationExpression(typeof(LicenseValidationContext), "Context"));
                method.Parameters.Add(new CodeParameterDeclarationExpression(typeof(ScriptLimit), "Limit"));
                method.Parameters.Add(new CodeParameterDeclarationExpression(typeof(SecureLicense), "License"));
                // The script text is inserted verbatim as the method body, so it must be valid in
                // the chosen language and return a ValidationResult; Context, Limit and License
                // are the parameter names it can use.
                method.Statements.Add(new CodeSnippetStatement(this._validateScript));
                method.ReturnType = new CodeTypeReference(typeof(ValidationResult));
                declaration.Members.Add(method);
            }
            if (this._grantedScript != null)
            {
                method = new CodeMemberMethod();
                method.Name = "Granted";
                method.Attributes = MemberAttributes.Final | MemberAttributes.Static | MemberAttributes.Public;
                method.Parameters.Add(new CodeParameterDeclarationExpression(typeof(LicenseValidationContext), "Context"));
                method.Parameters.Add(new CodeParameterDeclarationExpression(typeof(ScriptLimit), "Limit"));
                method.Parameters.Add(new CodeParameterDeclarationExpression(typeof(SecureLicense), "License"));
                method.Statements.Add(new CodeSnippetStatement(this._grantedScript));
                method.ReturnType = new CodeTypeReference(typeof(ValidationResult));
                declaration.Members.Add(method);
            }
            return provider;
        }

        public override ValidationResult Validate(LicenseValidationContext context)
        {
            string validateScript = this._validateScript;
            if (validateScript != null)
            {
                // Called on both paths so that _type is ready before the generated method is
                // looked up.
                this.compileScript(false);
                ValidationResult result;
                if (validateScript.StartsWith("invoke::"))
                {
                    if (this._licensedDelegate == null)
                    {
                        // Resolved once and cached; later calls reuse the MethodInfo without
                        // parsing the string again.
                        this._licensedDelegate = createDelegate(this._validateScript);
                    }
                    result = (ValidationResult) this._licensedDelegate.Invoke(null, BindingFlags.IgnoreCase | BindingFlags.Static | BindingFlags.Public, null, new object[] { context, this, this.License }, null);
                }
                else
                {
                    // The generated method is static, so the target is null; the arguments follow
                    // the generated parameter order Context, Limit, License.
                    result = (ValidationResult) this._type.GetMethod("Validate").Invoke(null, new object[] { context, this, this.License });
                }
                // Any non-Valid result from the script ends validation here; only Valid lets the
                // base class run its own checks.
                if (result != ValidationResult.Valid)
                {
                    return result;
                }
            }
            return base.Validate(context);
        }

        private static MethodInfo createDelegate(string invokeString)
        {
            // For "invoke::Ns.Checks.Run,MyAsm", the comma marks the assembly part, and the last
            // dot before it splits the type from the method. "Ns.Checks,MyAsm" is resolved and
            // "Run" is looked up as a public static method, ignoring case. Substring(8, ...) skips
            // the eight characters of the "invoke::" prefix.
            int index = invokeString.IndexOf(',');
            int length = invokeString.LastIndexOf('.', index);
            Type type = AssemblyVersionReader.ResolveType(invokeString.Substring(8, length - 8) + "," + invokeString.Substring(index + 1), true);
            string name = invokeString.Substring(length + 1, (index - length) - 1);
            MethodInfo method = type.GetMethod(name, BindingFlags.IgnoreCase | BindingFlags.Static | BindingFlags.Public);
            // A missing method raises the same error as a malformed signature.
            if (method == null)
            {
                throw new SecureLicenseException("E_InvalidInvokeSignature");
            }
            return method;
        }

        /// <summary>
        /// Mirrors Validate using the granted script, its own cached method and the generated
        /// Granted method; a Valid result falls through to base.Validate.
        /// </summary>
        public override ValidationResult Granted(LicenseValidationContext context)
        {
            string grantedScript = this._grantedScript;
            if (grantedScript != null)
            {
                this.compileScript(false);
                ValidationResult result;
                if (grantedScript.StartsWith("invoke::"))
                {
                    if (this._grantedDelegate == null)
                    {
                        this._grantedDelegate = createDelegate(this._grantedScript);
                    }
                    result = (ValidationResult) this._grantedDelegate.Invoke(null, BindingFlags.IgnoreCase | BindingFlags.Static | BindingFlags.Public, null, new object[] { context, this, this.License }, null);
                }
                else
                {
                    result = (ValidationResult) this._type.GetMethod("Granted").Invoke(null, new object[] { context, this, this.License });
                }
                if (result != ValidationResult.Valid)
                {
                    return result;
                }
            }
            return base.Validate(context);
        }

        protected override bool readFragment(XmlReader r)
        {
            // Script state is cleared first so that elements missing from the XML do not keep
            // values from before the read.
            this._validateScript = null;
            this._grantedScript = null;
            this.m_properties.Clear();
            this._type = null;
            // Only the exact text "true" turns precompilation on; an absent attribute leaves it
            // off.
            this._shouldPreCompile = r.GetAttribute("shouldPreCompile") == "true";
            this._language = r.GetAttribute("language");
            if (!r.IsEmptyElement)
            {
                r.Read();
                // Reads child elements until something other than a start element appears; that
                // node is consumed before leaving, so the reader ends up past this element.
                while (!r.EOF)
                {
                    if (!r.IsStartElement())
                    {
                        r.Read();
                        break;
                    }
                    switch (r.Name)
                    {
                        case "Validate":
                            // Steps into the element, reads its text (CDATA included), then steps
                            // past the end tag.
                            r.Read();
                            this._validateScript = r.ReadString();
                            r.Read();
                            break;

                        case "Granted":
                            r.Read();
                            this._grantedScript = r.ReadString();
                            r.Read();
                            break;

                        case "Properties":
                            this.m_properties.Deserialize(r);
                            break;

                        case "Limit":
                            // A failed read of the base limit fragment fails the whole fragment.
                            if (base.ReadBaseFragment(r))
                            {
                                break;
                            }
                            return false;

                        case "Compiled":
                            r.Read();
                            this._compiledAssemblyBytes64 = r.ReadString();
                            r.Read();
                            break;

                        default:
                            // Unrecognized element names advance the reader by one node.
                            r.Read();
                            break;
                    }
                }
            }
            else
            {
                // An empty element has no children, so only the attributes read above take effect.
                r.Read();
            }
            return true;
        }

        protected override bool writeFragment(XmlWriter w, LicenseSerializationContext context)
        {
            // Attributes go first because they must be written before any child element.
            if (this._language != null)
            {
                w.WriteAttributeString("language", this._language);
            }
            if (this._shouldPreCompile)
            {
                w.WriteAttributeString("shouldPreCompile", "true");
            }
            if (this._validateScript != null)
            {
                w.WriteStartElement("Validate");
                // Scripts are written as CDATA so that code characters such as < and & need no
                // escaping.
                w.WriteCData(this._validateScript);
                w.WriteEndElement();
            }
            if (this._grantedScript != null)
            {
                w.WriteStartElement("Granted");
                w.WriteCData(this._grantedScript);
                w.WriteEndElement();
            }
            if (this.m_properties.Count > 0)
            {
                this.m_properties.Serialize(w, "Properties");
            }
            if (this._shouldPreCompile)
            {
                // The assembly is built only when no stored bytes exist and the context is
                // CurrentProcessContext. Compiling for serialization produces an on-disk assembly
                // whose type ends in _0, and its file is read back in full and kept as base64.
                if ((this._compiledAssemblyBytes64 == null) && (context == LicenseSerializationContext.CurrentProcessContext))
                {
                    this.compileScript(true);
                    using (FileStream stream = new FileStream(this._type.Assembly.Location, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        byte[] buffer = new byte[(int) stream.Length];
                        stream.Read(buffer, 0, buffer.Length);
                        this._compiledAssemblyBytes64 = Convert.ToBase64String(buffer);
                    }
                }
                w.WriteStartElement("Compiled");
                w.WriteString(this._compiledAssemblyBytes64);
                w.WriteEndElement();
            }
            return true;
        }
    }
}
