/*
 * Lets a license run custom check code as a limit, either script source in C# or Visual Basic
 * compiled at runtime through CodeDom, or an "invoke::" reference to an existing public static
 * method found by reflection. Validate and Granted call EnsureCompiled first. It keeps a cached
 * compiledType, loads a base64 assembly stored with the license, or has BuildCodeDom build a fresh
 * compile unit and compiles it. Setting either script clears the cached type and the stored
 * assembly, so the next call compiles the new text. With ShouldPreCompile on, a signing save
 * compiles the scripts and embeds the assembly bytes in a Compiled element, which ReadFromXml
 * restores for later runs.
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

    [Serializable]
    public sealed class ScriptLimit : SuperFormLimit
    {
        /// <summary>
        /// Type that holds the generated static Validate and Granted methods. Null means nothing
        /// has been compiled yet. typeof(object) is a marker meaning that both scripts are null or
        /// invoke:: references, so there is nothing to compile.
        /// </summary>
        private Type compiledType;
        /// <summary>
        /// Base64 text of a precompiled assembly, read from or written to the Compiled element.
        /// Both script setters set it back to null so that code built from old script text is not
        /// loaded again.
        /// </summary>
        private string compiledAssembly;
        /// <summary>
        /// MethodInfo for an invoke:: validate script, resolved by ResolveInvokeMethod on the first
        /// Validate call and reused after that; grantedMethod plays the same role for Granted.
        /// </summary>
        private System.Reflection.MethodInfo validateMethod;
        private System.Reflection.MethodInfo grantedMethod;
        private string language;
        private string validateScript;
        private string grantedScript;
        private bool shouldPreCompile;
        /// <summary>
        /// Extra values stored with the limit; the constructor hooks its Changed event so edits
        /// reach this limit's change notification.
        /// </summary>
        private LicenseValuesDictionary properties = new LicenseValuesDictionary();

        public ScriptLimit()
        {
            // Passes each edit of the dictionary on as a collection change of this limit under the
            // name "Properties".
            this.properties.Changed += new ExpirationHandler(this.OnPropertiesChanged);
        }

        private void OnPropertiesChanged(object sender, ChangedEventArgs e)
        {
            this.OnCollectionChanged(sender, "Properties", e);
        }

        /// <summary>
        /// Fills the unit with one namespace, named after this class's namespace, holding one type
        /// named typeName. It adds a public static Validate and/or Granted method whose body is the
        /// raw script text, then returns the provider that matches Language. Each method takes
        /// (Context, Limit, License) and returns ValidationResult, the same order as the argument
        /// arrays that Validate and Granted pass to Invoke.
        /// </summary>
        private System.CodeDom.Compiler.CodeDomProvider BuildCodeDom(System.CodeDom.CodeCompileUnit unit, string typeName)
        {
            System.CodeDom.Compiler.CodeDomProvider provider = null;
            string scriptLanguage = this.language;
            // A null or empty Language falls back to C#, so a license with no language attribute
            // compiles its scripts as C#.
            if ((scriptLanguage == null) || (scriptLanguage.Length == 0))
            {
                scriptLanguage = "CSHARP";
            }
            // Matching ignores case through ToUpper, and the spellings accepted here are the same
            // six that the Language setter allows.
            switch (scriptLanguage.ToUpper())
            {
                case "CSHARP":
                case "C#":
                case "CS":
                    provider = new Microsoft.CSharp.CSharpCodeProvider();
                    break;

                case "VB":
                case "VISUAL BASIC":
                case "VB.NET":
                    provider = new Microsoft.VisualBasic.VBCodeProvider();
                    break;

                default:
                    throw new SecureLicenseException("E_InvalidScriptLanguage");
            }
            System.CodeDom.CodeNamespace codeNamespace = new System.CodeDom.CodeNamespace(typeof(ScriptLimit).Namespace);
            unit.Namespaces.Add(codeNamespace);
            System.CodeDom.CodeTypeDeclaration typeDeclaration = new System.CodeDom.CodeTypeDeclaration(typeName);
            codeNamespace.Types.Add(typeDeclaration);
            System.CodeDom.CodeMemberMethod method = null;
            if (this.validateScript != null)
            {
                method = new System.CodeDom.CodeMemberMethod();
                method.Name = "Validate";
                method.Attributes = System.CodeDom.MemberAttributes.Public | System.CodeDom.MemberAttributes.Static;
                method.Parameters.Add(new System.CodeDom.CodeParameterDeclarationExpression(typeof(LicenseContext), "Context"));
                method.Parameters.Add(new System.CodeDom.CodeParameterDeclarationExpression(typeof(ScriptLimit), "Limit"));
                method.Parameters.Add(new System.CodeDom.CodeParameterDeclarationExpression(typeof(SecureLicense), "License"));
                // The script text becomes the whole method body as a snippet, so it must supply
                // its own return statements; the compiler sees no other code in the method.
                method.Statements.Add(new System.CodeDom.CodeSnippetStatement(this.validateScript));
                method.ReturnType = new System.CodeDom.CodeTypeReference(typeof(ValidationResult));
                typeDeclaration.Members.Add(method);
            }
            if (this.grantedScript != null)
            {
                method = new System.CodeDom.CodeMemberMethod();
                method.Name = "Granted";
                method.Attributes = System.CodeDom.MemberAttributes.Public | System.CodeDom.MemberAttributes.Static;
                method.Parameters.Add(new System.CodeDom.CodeParameterDeclarationExpression(typeof(LicenseContext), "Context"));
                method.Parameters.Add(new System.CodeDom.CodeParameterDeclarationExpression(typeof(ScriptLimit), "Limit"));
                method.Parameters.Add(new System.CodeDom.CodeParameterDeclarationExpression(typeof(SecureLicense), "License"));
                method.Statements.Add(new System.CodeDom.CodeSnippetStatement(this.grantedScript));
                method.ReturnType = new System.CodeDom.CodeTypeReference(typeof(ValidationResult));
                typeDeclaration.Members.Add(method);
            }
            return provider;
        }

        /// <summary>
        /// Sets compiledType once; later calls return at once until a script setter or ReadFromXml
        /// clears it. forSave is true only when called from WriteToXml. It then skips loading a
        /// stored assembly and names the type with a fixed suffix 0 so the type can be found again
        /// after reload.
        /// </summary>
        private void EnsureCompiled(bool forSave)
        {
            if (this.compiledType == null)
            {
                // Both scripts are null or invoke:: references, so there is no source to compile.
                // typeof(object) is stored as a non-null marker so this check is not repeated on
                // later calls.
                if (((this.validateScript == null) || this.validateScript.StartsWith("invoke::")) && ((this.grantedScript == null) || this.grantedScript.StartsWith("invoke::")))
                {
                    this.compiledType = typeof(object);
                }
                else
                {
                    // A stored assembly is tried only at run time (not when saving) and only with
                    // ShouldPreCompile on. Any exception in this block is swallowed and control
                    // falls through to compiling from source.
                    if ((!forSave && (this.compiledAssembly != null)) && this.shouldPreCompile)
                    {
                        try
                        {
                            byte[] assemblyBytes = Convert.FromBase64String(this.compiledAssembly);
                            string path = null;
                            // Tries up to four places to write the bytes: a temp file, the
                            // domain's DynamicDirectory (skipped with continue when it is null),
                            // the common application data folder, and a Temp folder next to the
                            // system folder. The first write that succeeds ends the loop with
                            // break; a write that fails is swallowed and the next place is tried.
                            for (int attempt = 0; attempt < 4; attempt++)
                            {
                                try
                                {
                                    switch (attempt)
                                    {
                                        case 0:
                                            path = System.IO.Path.GetTempFileName();
                                            break;

                                        case 1:
                                            if (AppDomain.CurrentDomain.DynamicDirectory == null)
                                            {
                                                continue;
                                            }
                                            // Names the file after LimitId so each limit writes
                                            // its own file; for example, a LimitId of 7 gives
                                            // SCRIPT_7.dll.
                                            path = System.IO.Path.Combine(AppDomain.CurrentDomain.DynamicDirectory, string.Format("SCRIPT_{0}.dll", base.LimitId));
                                            break;

                                        case 2:
                                            path = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), string.Format("SCRIPT_{0}.dll", base.LimitId));
                                            break;

                                        case 3:
                                            path = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), string.Format(@"..\Temp\SCRIPT_{0}.dll", base.LimitId));
                                            break;
                                    }
                                    using (System.IO.FileStream stream = new System.IO.FileStream(path, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.None))
                                    {
                                        stream.Write(assemblyBytes, 0, assemblyBytes.Length);
                                        stream.Flush();
                                        stream.Close();
                                    }
                                    break;
                                }
                                catch
                                {
                                }
                            }
                            // Loads from the path the loop set last. An exception here is caught
                            // by the outer catch, which leads to compiling from source.
                            System.Reflection.Assembly assembly = System.Reflection.Assembly.LoadFile(path);
                            // The stored assembly was compiled with forSave true, so its type is
                            // named SCRIPT_<LimitId>_0 in this namespace. The lookup ignores case
                            // and returns null rather than throwing when the type is missing.
                            this.compiledType = assembly.GetType(string.Format("{0}.SCRIPT_{1}_0", typeof(ScriptLimit).Namespace, base.LimitId), false, true);
                            if (this.compiledType != null)
                            {
                                return;
                            }
                            // The file is deleted only when the expected type is missing; after a
                            // successful load it stays on disk because the assembly was loaded
                            // from it.
                            System.IO.File.Delete(path);
                        }
                        catch
                        {
                        }
                    }
                    string typeName = string.Format("SCRIPT_{0}_{1}", base.LimitId, forSave ? 0L : DateTime.Now.Ticks);
                    System.CodeDom.CodeCompileUnit unit = new System.CodeDom.CodeCompileUnit();
                    System.CodeDom.Compiler.CodeDomProvider provider = this.BuildCodeDom(unit, typeName);
                    System.CodeDom.Compiler.ICodeCompiler compiler = provider.CreateCompiler();
                    // References System, Windows Forms and this library's own assembly, which
                    // declares the types in the generated method signatures.
                    System.CodeDom.Compiler.CompilerParameters parameters = new System.CodeDom.Compiler.CompilerParameters(new string[] { "System.dll", "System.Windows.Forms.dll", typeof(ScriptLimit).Assembly.Location });
                    // Only a save with ShouldPreCompile on writes the assembly to disk, because
                    // WriteToXml then reads its bytes from compiledType.Assembly.Location; every
                    // other compile stays in memory.
                    parameters.GenerateInMemory = !this.shouldPreCompile || !forSave;
                    parameters.IncludeDebugInformation = false;
                    System.CodeDom.Compiler.CompilerResults results = compiler.CompileAssemblyFromDom(parameters, unit);
                    // Joins every compiler error text, one per line, into DetailedMessage so the
                    // caller can see why the script did not compile.
                    if (results.Errors.HasErrors)
                    {
                        SecureLicenseException exception = new SecureLicenseException("E_CouldNotCompileScript");
                        System.Text.StringBuilder details = new System.Text.StringBuilder();
                        foreach (System.CodeDom.Compiler.CompilerError error in results.Errors)
                        {
                            details.Append(error.ErrorText);
                            details.Append(Environment.NewLine);
                        }
                        exception.DetailedMessage = details.ToString();
                        throw exception;
                    }
                    // throwOnError is true, so a missing type raises an exception here instead of
                    // leaving compiledType null.
                    this.compiledType = results.CompiledAssembly.GetType(typeof(ScriptLimit).Namespace + '.' + typeName, true, true);
                }
            }
        }

        /// <summary>
        /// Runs the validate script first and returns at once any result other than Valid; when the
        /// script returns Valid, or there is no validate script, the base class's Validate decides.
        /// </summary>
        public override ValidationResult Validate(LicenseContext context)
        {
            if (this.validateScript != null)
            {
                this.EnsureCompiled(false);
                ValidationResult result;
                // An invoke:: script calls an existing static method with the same context, limit
                // and license arguments; its MethodInfo is resolved once and cached in
                // validateMethod.
                if (this.validateScript.StartsWith("invoke::"))
                {
                    if (this.validateMethod == null)
                    {
                        this.validateMethod = ResolveInvokeMethod(this.validateScript);
                    }
                    result = (ValidationResult) this.validateMethod.Invoke(null, System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.IgnoreCase, null, new object[] { context, this, base.License }, null);
                }
                else
                {
                    // Source scripts call the generated static Validate method on the type that
                    // EnsureCompiled just set.
                    result = (ValidationResult) this.compiledType.GetMethod("Validate").Invoke(null, new object[] { context, this, base.License });
                }
                if (result != ValidationResult.Valid)
                {
                    return result;
                }
            }
            return base.Validate(context);
        }

        /// <summary>
        /// Parses "invoke::TypeName.Method,Assembly". The 8-character prefix is skipped; the last
        /// dot before the first comma separates the type from the method, and the text after the
        /// comma names the assembly. Example: "invoke::My.Checks.Run,Lib" gives type
        /// "My.Checks,Lib" and method "Run".
        /// </summary>
        private static System.Reflection.MethodInfo ResolveInvokeMethod(string signature)
        {
            Type type;
            int commaIndex = signature.IndexOf(',');
            int dotIndex = signature.LastIndexOf('.', commaIndex);
            // Type.GetType with throwOnError true raises an exception when the type or assembly
            // cannot be found.
            type = Type.GetType(signature.Substring(8, dotIndex - 8) + "," + signature.Substring(commaIndex + 1), true);
            string methodName = signature.Substring(dotIndex + 1, (commaIndex - dotIndex) - 1);
            // Only public static methods qualify, matched ignoring case; when none matches, the
            // call ends in E_InvalidInvokeSignature.
            System.Reflection.MethodInfo method = type.GetMethod(methodName, System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.IgnoreCase);
            if (method == null)
            {
                throw new SecureLicenseException("E_InvalidInvokeSignature");
            }
            return method;
        }

        /// <summary>
        /// Same flow as Validate, but it uses the granted script, the cached grantedMethod and the
        /// generated Granted method.
        /// </summary>
        public override ValidationResult Granted(LicenseContext context)
        {
            if (this.grantedScript != null)
            {
                this.EnsureCompiled(false);
                ValidationResult result;
                if (this.grantedScript.StartsWith("invoke::"))
                {
                    if (this.grantedMethod == null)
                    {
                        this.grantedMethod = ResolveInvokeMethod(this.grantedScript);
                    }
                    result = (ValidationResult) this.grantedMethod.Invoke(null, System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.IgnoreCase, null, new object[] { context, this, base.License }, null);
                }
                else
                {
                    result = (ValidationResult) this.compiledType.GetMethod("Granted").Invoke(null, new object[] { context, this, base.License });
                }
                if (result != ValidationResult.Valid)
                {
                    return result;
                }
            }
            return base.Validate(context);
        }

        /// <summary>
        /// Accepts null, which means C# at compile time, or one of six spellings compared ignoring
        /// case; any other value throws E_InvalidScriptLanguage.
        /// </summary>
        public string Language
        {
            get
            {
                return this.language;
            }
            set
            {
                this.AssertNotReadOnly();
                if (this.language != value)
                {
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
                    this.OnChanged("Language");
                }
            }
        }

        public string ValidateScript
        {
            get
            {
                return this.validateScript;
            }
            set
            {
                this.AssertNotReadOnly();
                // Checks the invoke:: syntax before storing, then clears compiledAssembly and
                // compiledType so the next Validate or save compiles the new text.
                if (this.validateScript != value)
                {
                    this.ValidateInvokeSignature(value);
                    this.validateScript = value;
                    this.OnChanged("ValidateScript");
                    this.compiledAssembly = null;
                    this.compiledType = null;
                }
            }
        }

        /// <summary>
        /// Checks only that an invoke:: string has a comma and a dot somewhere before it, the two
        /// positions ResolveInvokeMethod splits on. Whether the type and method exist is found out
        /// only on the first call.
        /// </summary>
        private void ValidateInvokeSignature(string script)
        {
            if ((script != null) && script.StartsWith("invoke::"))
            {
                int commaIndex = script.IndexOf(',');
                if (commaIndex == -1)
                {
                    throw new SecureLicenseException("E_InvalidInvokeSignature");
                }
                int dotIndex = script.LastIndexOf('.', commaIndex);
                if (dotIndex == -1)
                {
                    throw new SecureLicenseException("E_InvalidInvokeSignature");
                }
            }
        }

        public string GrantedScript
        {
            get
            {
                return this.grantedScript;
            }
            set
            {
                this.AssertNotReadOnly();
                if (this.grantedScript != value)
                {
                    this.ValidateInvokeSignature(value);
                    this.grantedScript = value;
                    this.OnChanged("GrantedScript");
                    this.compiledAssembly = null;
                    this.compiledType = null;
                }
            }
        }

        /// <summary>
        /// When set, a signing save embeds the compiled assembly, and at run time EnsureCompiled
        /// tries that assembly before compiling from source.
        /// </summary>
        public bool ShouldPreCompile
        {
            get
            {
                return this.shouldPreCompile;
            }
            set
            {
                this.AssertNotReadOnly();
                if (this.shouldPreCompile != value)
                {
                    this.shouldPreCompile = value;
                    this.OnChanged("ShouldPreCompile");
                }
            }
        }

        public LicenseValuesDictionary Properties
        {
            get
            {
                return this.properties;
            }
        }

        public override string Description
        {
            get
            {
                return SR.GetString("M_ScriptLimitDescription", new object[0]);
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
        /// Resets the scripts, properties and compiledType before reading so that values from an
        /// earlier load do not survive. compiledAssembly is replaced only when a Compiled element
        /// is present.
        /// </summary>
        protected override bool ReadFromXml(System.Xml.XmlReader reader)
        {
            this.validateScript = null;
            this.grantedScript = null;
            this.properties.Clear();
            this.compiledType = null;
            // Only the exact text "true" turns precompiling on; a missing attribute leaves it off.
            this.shouldPreCompile = reader.GetAttribute("shouldPreCompile") == "true";
            this.language = reader.GetAttribute("language");
            if (reader.IsEmptyElement)
            {
                reader.Read();
                return true;
            }
            reader.Read();
            // Walks the child nodes. A known element is consumed and the loop goes on from the
            // reader's new position. An unknown start element is passed over with Read. The first
            // node that is not a start element, the closing tag, is consumed and ends the loop.
            while (!reader.EOF)
            {
                if (reader.IsStartElement())
                {
                    string elementName;
                    if ((elementName = reader.Name) != null)
                    {
                        switch (elementName)
                        {
                            case "Validate":
                                // Read steps into the element, ReadString collects its text or
                                // CDATA content, and the second Read moves past the end tag.
                                reader.Read();
                                this.validateScript = reader.ReadString();
                                reader.Read();
                                continue;

                            case "Granted":
                                reader.Read();
                                this.grantedScript = reader.ReadString();
                                reader.Read();
                                continue;

                            case "Properties":
                                this.properties.ReadFromXml(reader);
                                continue;

                            case "Limit":
                                if (!base.ReadChildLimit(reader))
                                {
                                    return false;
                                }
                                continue;

                            case "Compiled":
                                reader.Read();
                                this.compiledAssembly = reader.ReadString();
                                reader.Read();
                                continue;
                        }
                    }
                    reader.Read();
                    continue;
                }
                reader.Read();
                break;
            }
            return true;
        }

        /// <summary>
        /// Writes attributes before any child element, as XmlWriter requires; the scripts go into
        /// CDATA sections so their source is stored without entity escaping.
        /// </summary>
        protected override bool WriteToXml(System.Xml.XmlWriter writer, LicenseSaveType context)
        {
            if (this.language != null)
            {
                writer.WriteAttributeString("language", this.language);
            }
            if (this.shouldPreCompile)
            {
                writer.WriteAttributeString("shouldPreCompile", "true");
            }
            if (this.validateScript != null)
            {
                writer.WriteStartElement("Validate");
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
            {
                this.properties.WriteToXml(writer, "Properties");
            }
            if (this.shouldPreCompile)
            {
                // Compiles and embeds only on a signing save when no assembly is stored yet; other
                // saves write the stored base64 text as it is.
                if ((this.compiledAssembly == null) && (context == LicenseSaveType.Signing))
                {
                    this.EnsureCompiled(true);
                    // Reads the DLL back from disk, which exists because a save with
                    // ShouldPreCompile on compiled with GenerateInMemory false.
                    using (System.IO.FileStream stream = new System.IO.FileStream(this.compiledType.Assembly.Location, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
                    {
                        byte[] assemblyBytes = new byte[stream.Length];
                        stream.Read(assemblyBytes, 0, assemblyBytes.Length);
                        this.compiledAssembly = Convert.ToBase64String(assemblyBytes);
                    }
                }
                writer.WriteStartElement("Compiled");
                writer.WriteString(this.compiledAssembly);
                writer.WriteEndElement();
            }
            return true;
        }
    }
}
