/*
 * Lets a license limit run C# or VB script text, or a named static method, to decide whether the
 * license is valid and whether it is granted. CreateCodeProvider wraps each script body in a
 * static Validate or Granted method on a generated class in this namespace. CheckCompile compiles
 * that class with CodeDOM and caches its Type in configType. Validate and Granted then call those
 * methods, or, for "invoke::" strings, a method found by reflection and cached in mi or mi2. With
 * ShouldPreCompile set, saving for the Cfg filter compiles to a DLL on disk and stores its bytes
 * as Base64 in a Compiled element. Later runs write those bytes back to a file and load them
 * instead of compiling again.
 */
namespace ZaltaVex.Licensing.v3
{
    using System;
    using System.CodeDom;
    using System.CodeDom.Compiler;
    using System.ComponentModel;
    using System.IO;
    using System.Reflection;
    using System.Text;
    using System.Windows.Forms;
    using System.Xml;

    /// <summary>
    /// Represents a limit that is validated by a script.
    /// </summary>
    [Serializable]
    internal sealed class ScriptLimit : SuperFormLimit
    {
        /// <summary>
        /// Type holding the compiled Validate and Granted methods. Null means no compile has
        /// happened yet, and typeof(Object) is a marker meaning no script needs compiling.
        /// </summary>
        private Type configType;
        /// <summary>
        /// Base64 image of the precompiled script assembly. OnSaveXml fills it when saving for Cfg,
        /// it is read back from the Compiled element, and CheckCompile loads it at runtime.
        /// </summary>
        private string compiled;
        /// <summary>
        /// Reflected target of an "invoke::" ValidateScript, resolved on first use by ParseMethod
        /// and reused afterwards.
        /// </summary>
        private MethodInfo mi;
        /// <summary>
        /// Reflected target of an "invoke::" GrantedScript, cached the same way as mi.
        /// </summary>
        private MethodInfo mi2;
        /// <summary>
        /// Null or empty is treated as C# by CreateCodeProvider.
        /// </summary>
        private string language;
        private string validateScript;
        private string grantedScript;
        private LicenseValuesDictionary properties = new LicenseValuesDictionary();
        private bool shouldPreCompile;

        /// <summary>
        /// Initializes a new instance of the <see cref="ScriptLimit"/> class.
        /// </summary>
        public ScriptLimit()
        {
            // Reports any edit to the Properties collection through OnItemChanged under the name
            // "Properties", as the scalar setters do for their own names.
            this.properties.Changed += new FeatureEventHandler(this.Properties_Changed);
        }

        private void Properties_Changed(object sender, CollectionChangeArgs e)
        {
            this.OnItemChanged(sender, "Properties", e);
        }

        /// <summary>
        /// Gets or sets the language used to compile the scripts.
        /// </summary>
        /// <remarks>
        /// <para>Valid values are <b>CS</b>, <b>C#</b>, <b>CSHARP</b>, <b>VB</b>,
        /// <b>Visual Basic</b> and <b>VB.Net</b>.</para>
        /// <para>The default value is CSHARP.</para>
        /// </remarks>
        /// <exception cref="SecureLicenseException">
        /// when set to an invalid value
        /// </exception>
        public string Language
        {
            get { return this.language; }
            set
            {
                this.EnsureMutable();

                if (this.language != value)
                {
                    // Null is allowed here and later means C#. Any other value must appear in this
                    // list, which has to stay in step with the switch in CreateCodeProvider.
                    if (value != null)
                    {
                        // The check ignores case through ToUpper, so "c#" or "Vb.Net" are accepted
                        // and stored exactly as given.
                        switch (value.ToUpper())
                        {
                            case "CS":
                            case "C#":
                            case "CSHARP":
                            case "VB":
                            case "VISUAL BASIC":
                            case "VB.NET":
                                break;
                            default:
                                throw new SecureLicenseException("E_InvalidScriptLanguage");
                        }
                    }

                    this.language = value;
                    this.OnItemChanged("Language");
                }
            }
        }

        /// <summary>
        /// Gets or sets the script that validates this limit.
        /// </summary>
        /// <remarks>
        /// <para>Please read the <a href="U_License">License Limits</a> section of
        /// the SDK to find examples of scripts.</para>
        /// </remarks>
        public string ValidateScript
        {
            get { return this.validateScript; }
            set
            {
                this.EnsureMutable();

                if (this.validateScript != value)
                {
                    // Rejects a malformed "invoke::" string before anything is assigned, so a bad
                    // value leaves the previous script in place.
                    this.ValidateScriptStart(value);

                    this.validateScript = value;
                    this.OnItemChanged("ValidateScript");

                    // Drops the stored assembly bytes and the compiled type so the next
                    // CheckCompile rebuilds from the new text.
                    this.compiled = null;
                    this.configType = null;
                }
            }
        }

        private void ValidateScriptStart(string script)
        {
            if (script != null)
            {
                // The expected form is "invoke::Type.Method,Assembly". There must be a comma, and
                // a dot somewhere before it to split the type from the method. For example,
                // "invoke::My.Checks.Run,MyLib" passes, while "invoke::Run,MyLib" throws.
                if (script.StartsWith("invoke::"))
                {
                    int comma = script.IndexOf(',');

                    if (comma == -1)
                    {
                        throw new SecureLicenseException("E_InvalidInvokeSignature");
                    }

                    // LastIndexOf with a start index searches backwards from the comma, so it
                    // finds the dot nearest before the comma.
                    if (script.LastIndexOf('.', comma) == -1)
                    {
                        throw new SecureLicenseException("E_InvalidInvokeSignature");
                    }
                }
            }
        }

        /// <summary>
        /// Gets or sets the script that validates the
        /// <see cref="SecureLicense.Granted"/> event.
        /// </summary>
        /// <remarks>
        /// <para>Please read the <a href="U_License">License Limits</a> section of
        /// the SDK to find examples of scripts.</para>
        /// </remarks>
        public string GrantedScript
        {
            get { return this.grantedScript; }
            set
            {
                this.EnsureMutable();

                if (this.grantedScript != value)
                {
                    this.ValidateScriptStart(value);

                    this.grantedScript = value;
                    this.OnItemChanged("GrantedScript");

                    // Both script setters clear the same caches because a single generated class
                    // holds both methods.
                    this.compiled = null;
                    this.configType = null;
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [should pre compile].
        /// </summary>
        /// <value><c>true</c> if [should pre compile]; otherwise, <c>false</c>.</value>
        public bool ShouldPreCompile
        {
            get { return this.shouldPreCompile; }
            set
            {
                this.EnsureMutable();

                if (this.shouldPreCompile != value)
                {
                    this.shouldPreCompile = value;
                    this.OnItemChanged("ShouldPreCompile");
                }
            }
        }

        /// <summary>
        /// Gets a custom collection of values.
        /// </summary>
        /// <remarks>
        /// <para>The values are stored with the license and can
        /// be easily retrieved by the script.</para>
        /// </remarks>
        public LicenseValuesDictionary Properties
        {
            get { return this.properties; }
        }

        /// <summary>
        /// Returns the description for this <see cref="Limit"/> type.
        /// </summary>
        public override string Description
        {
            get
            {
                return LicenseLog.Format("M_ScriptLimitDescription", new object[0]);
            }
        }

        /// <summary>
        /// Returns the name for this <see cref="Limit"/> type.
        /// </summary>
        public override string Name
        {
            get
            {
                return "Script";
            }
        }

        /// <summary>
        /// Makes configType usable before a non-invoke script is called. isCompiling is true only
        /// from OnSaveXml, which needs a DLL on disk with a fixed class name. At runtime it first
        /// tries the stored precompiled bytes and falls back to compiling source into memory.
        /// </summary>
        private void CheckCompile(bool isCompiling)
        {
            if (this.configType != null)
            {
                return;
            }

            // When each script is either absent or an "invoke::" string, there is nothing to
            // compile. The Object marker makes later calls return at the first check.
            if (this.validateScript == null || this.validateScript.StartsWith("invoke::"))
            {
                if (this.grantedScript == null || this.grantedScript.StartsWith("invoke::"))
                {
                    configType = typeof(Object);
                    return;
                }
            }

            string className;

            // Runtime load of stored bytes happens only when pre-compilation is enabled and bytes
            // were saved. Any failure inside falls through to compiling from source.
            if (!isCompiling && this.compiled != null && this.shouldPreCompile)
            {
                try
                {
                    byte[] data = Convert.FromBase64String(this.compiled);
                    string fileName = null;

                    // Tries up to four locations in order and keeps the first one that can be
                    // created and written. Each failure is swallowed and the next location is
                    // tried. If all of them fail, fileName holds the last candidate, the load
                    // below throws, and the outer catch moves on to compiling.
                    for (int i = 0; i < 4; i++)
                    {
                        try
                        {
                            switch (i)
                            {
                                case 0:
                                    fileName = Path.GetTempFileName();
                                    break;
                                case 1:
                                    if (AppDomain.CurrentDomain.DynamicDirectory == null)
                                    {
                                        // Inside the switch, continue moves on to the next
                                        // candidate location rather than leaving the switch.
                                        continue;
                                    }

                                    // The file name includes LimitId so that several script limits
                                    // can keep separate DLLs.
                                    fileName = Path.Combine(AppDomain.CurrentDomain.DynamicDirectory, string.Format(
                                        "SCRIPT_{0}.dll",
                                        this.LimitId));
                                    break;
                                case 2:
                                    fileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), string.Format(
                                        "SCRIPT_{0}.dll",
                                        this.LimitId));
                                    break;
                                case 3:
                                    fileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), string.Format(
                                        @"..\Temp\SCRIPT_{0}.dll",
                                        this.LimitId));
                                    break;
                            }

                            using (FileStream stream = new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.None))
                            {
                                stream.Write(data, 0, data.Length);
                                stream.Flush();
                                stream.Close();
                            }

                            // A successful write ends the search, so fileName names the file just
                            // written.
                            break;
                        }
                        catch
                        {
                        }
                    }

                    Assembly asm = Assembly.LoadFile(fileName);
                    // Looks the type up without throwing and ignoring case. The name must match
                    // the one compiled with isCompiling true, which always ends in "_0". For
                    // LimitId 5 that is "SCRIPT_5_0".
                    this.configType = asm.GetType(string.Format(
                        "{0}.SCRIPT_{1}_0",
                        typeof(ScriptLimit).Namespace,
                        this.LimitId), false, true);

                    if (this.configType != null)
                    {
                        return;
                    }

                    // Removes the written file when it holds no matching type, then compiles from
                    // source below.
                    File.Delete(fileName); //Script didn't load
                }
                catch
                {
                }
            }

            // When compiling for save, the suffix is 0 to match the lookup above. At runtime the
            // suffix is DateTime.Now.Ticks, so repeated in-memory compiles in one process get
            // different class names.
            className = "SCRIPT_" + this.LimitId + "_" + (isCompiling ? 0 : DateTime.Now.Ticks);

            CodeCompileUnit ccu = new CodeCompileUnit();
            // CreateCodeProvider also fills ccu with the namespace, class and methods, so it must
            // run before CompileAssemblyFromDom.
            ICodeCompiler codeProvider = this.CreateCodeProvider(ccu, className).CreateCompiler();

            // References this library's own assembly so script bodies can use LicenseContext2,
            // ScriptLimit, SecureLicense and ValidationResult.
            CompilerParameters parms = new CompilerParameters(new string[] {
                "System.dll",
                "System.Windows.Forms.dll",
                typeof (ScriptLimit).Assembly.Location });
            // Produces a file on disk only when pre-compiling for save, because OnSaveXml then
            // reads configType.Assembly.Location. Every other compile stays in memory.
            parms.GenerateInMemory = !shouldPreCompile || !isCompiling;
            parms.IncludeDebugInformation = false;

            CompilerResults cr = codeProvider.CompileAssemblyFromDom(parms, ccu);

            // Gathers every compiler error text, one per line, into DetailedMessage so the thrown
            // exception shows all of them together.
            if (cr.Errors.HasErrors)
            {
                SecureLicenseException e = new SecureLicenseException("E_CouldNotCompileScript");
                StringBuilder sw = new StringBuilder();

                foreach (CompilerError err in cr.Errors)
                {
                    sw.Append(err.ErrorText);
                    sw.Append(Environment.NewLine);
                }

                e.DetailedMessage = sw.ToString();
                throw e;
            }
            else
            {
                // throwOnError is true, so a class that the compile did not produce raises an
                // exception here.
                this.configType = cr.CompiledAssembly.GetType(typeof(ScriptLimit).Namespace + "." + className, true, true);
            }
        }

        /// <summary>
        /// Picks the CodeDOM provider for Language and builds the unit into ccu. It creates one
        /// class named className holding a public static Validate and/or Granted method. Each
        /// method takes (Context, Limit, License) and returns ValidationResult. The script text
        /// goes in verbatim as the method body, so it must be valid statements in the chosen
        /// language and must return a ValidationResult.
        /// </summary>
        private CodeDomProvider CreateCodeProvider(CodeCompileUnit ccu, string className)
        {
            string language = this.language;

            CodeDomProvider codeProvider;

            // Applies the C# default here because the field itself may stay null.
            if (language == null || language.Length == 0)
                language = "CSHARP";

            switch (language.ToUpper())
            {
                case "CSHARP":
                case "C#":
                case "CS":
                    codeProvider = new Microsoft.CSharp.CSharpCodeProvider();
                    break;
                case "VB":
                case "VISUAL BASIC":
                case "VB.NET":
                    codeProvider = new Microsoft.VisualBasic.VBCodeProvider();
                    break;
                default:
                    // The Language setter rejects unknown values, but OnLoadXml assigns the field
                    // directly, so an unknown value read from XML surfaces here.
                    throw new SecureLicenseException("E_InvalidScriptLanguage");
            }

            CodeNamespace ccn = new CodeNamespace(typeof(ScriptLimit).Namespace);
            ccu.Namespaces.Add(ccn);

            CodeTypeDeclaration ctd = new CodeTypeDeclaration(className);
            ccn.Types.Add(ctd);

            CodeMemberMethod cmm = null;

            if (this.validateScript != null)
            {
                cmm = new CodeMemberMethod();
                cmm.Name = "Validate";
                cmm.Attributes = MemberAttributes.Static | MemberAttributes.Public;
                cmm.Parameters.Add(new CodeParameterDeclarationExpression(typeof(LicenseContext2), "Context"));
                cmm.Parameters.Add(new CodeParameterDeclarationExpression(typeof(ScriptLimit), "Limit"));
                cmm.Parameters.Add(new CodeParameterDeclarationExpression(typeof(SecureLicense), "License"));
                // A snippet statement is inserted without any parsing, so syntax errors appear
                // only when the compiler runs.
                cmm.Statements.Add(new CodeSnippetStatement(this.validateScript));
                cmm.ReturnType = new CodeTypeReference(typeof(ValidationResult));
                ctd.Members.Add(cmm);
            }

            if (this.grantedScript != null)
            {
                cmm = new CodeMemberMethod();
                cmm.Name = "Granted";
                cmm.Attributes = MemberAttributes.Static | MemberAttributes.Public;
                cmm.Parameters.Add(new CodeParameterDeclarationExpression(typeof(LicenseContext2), "Context"));
                cmm.Parameters.Add(new CodeParameterDeclarationExpression(typeof(ScriptLimit), "Limit"));
                cmm.Parameters.Add(new CodeParameterDeclarationExpression(typeof(SecureLicense), "License"));
                cmm.Statements.Add(new CodeSnippetStatement(this.grantedScript));
                cmm.ReturnType = new CodeTypeReference(typeof(ValidationResult));
                ctd.Members.Add(cmm);
            }

            return codeProvider;
        }

        /// <summary>
        /// This method is called when it is time for the <see cref="Limit"/>
        /// to validate itself.
        /// </summary>
        /// <param name="context"></param>
        /// <returns>Valid if the validation succeeded, otherwise the result of the script.</returns>
        public override ValidationResult Validate(LicenseContext2 context)
        {
            // Works on a local copy of the script so the checks below all see the same value.
            string v = this.validateScript;

            if (v != null)
            {
                ValidationResult vr;

                bool shouldCompile = false;
                // Runtime mode: loads precompiled bytes or compiles into memory, and caches the
                // result in configType.
                this.CheckCompile(shouldCompile);

                if (v.StartsWith("invoke::"))
                {
                    if (this.mi == null)
                    {
                        // Parsed only on the first call, and the MethodInfo is reused afterwards.
                        this.mi = ParseMethod(this.validateScript);
                    }

                    // Calls the static target with the same three arguments the generated methods
                    // receive: context, this limit and its License.
                    vr = (ValidationResult)this.mi.Invoke(null, BindingFlags.Static | BindingFlags.Public | BindingFlags.IgnoreCase, null, new object[] { context, this, this.License }, null);
                }
                else
                {
                    vr = (ValidationResult)this.configType.GetMethod("Validate").Invoke(null, new object[] { context, this, this.License });
                }

                // Any result other than Valid is returned as is and skips the base class checks.
                if (vr != ValidationResult.Valid)
                {
                    return vr;
                }
            }

            return base.Validate(context);
        }

        /// <summary>
        /// Splits an "invoke::" string into a type and a method. The 8-character prefix is dropped,
        /// the text up to the last dot before the comma is the type name, the text after that dot
        /// is the method name, and the part after the comma is the assembly. For
        /// "invoke::My.Checks.Run,MyLib", comma is 21 and p is 17, giving type "My.Checks,MyLib"
        /// and method "Run".
        /// </summary>
        private static MethodInfo ParseMethod(string script)
        {
            int comma = script.IndexOf(',');
            int p = script.LastIndexOf('.', comma);

            Type t = AssemblyNameHelper.ResolveType(script.Substring(8, p - 8) + "," + script.Substring(comma + 1), true);
            string methodName = script.Substring(p + 1, comma - p - 1);

            // The method must be public and static, and its name is matched ignoring case. If no
            // such method exists, an exception is thrown.
            MethodInfo mi = t.GetMethod(methodName, BindingFlags.Static | BindingFlags.Public | BindingFlags.IgnoreCase);

            if (mi == null)
            {
                throw new SecureLicenseException("E_InvalidInvokeSignature");
            }

            return mi;
        }

        /// <summary>
        /// This method is called to validate if a <see cref="Limit"/> has
        /// been granted.
        /// </summary>
        /// <param name="context"></param>
        /// <returns>Valid if it has been granted, otherwise the result of the script.</returns>
        public override ValidationResult Granted(LicenseContext2 context)
        {
            // Same flow as Validate, but it uses the Granted script, the mi2 cache and the
            // generated Granted method.
            string g = this.grantedScript;

            if (g != null)
            {
                ValidationResult vr;

                bool shouldCompile = false;
                this.CheckCompile(shouldCompile);

                if (g.StartsWith("invoke::"))
                {
                    if (this.mi2 == null)
                    {
                        this.mi2 = ParseMethod(this.grantedScript);
                    }

                    vr = (ValidationResult)this.mi2.Invoke(null, BindingFlags.Static | BindingFlags.Public | BindingFlags.IgnoreCase, null, new object[] { context, this, this.License }, null);
                }
                else
                {
                    vr = (ValidationResult)this.configType.GetMethod("Granted").Invoke(null, new object[] { context, this, this.License });
                }

                // Only a Valid script result reaches the base class call below.
                if (vr != ValidationResult.Valid)
                {
                    return vr;
                }
            }

            return base.Validate(context);
        }

        /// <summary>
        /// Reconstitutes this <see cref="Limit"/> from an XML stream.
        /// </summary>
        /// <param name="reader"></param>
        protected override bool OnLoadXml(XmlReader reader)
        {
            // Resets the script state first so that an element missing from the XML leaves its
            // value null rather than keeping an earlier one.
            this.validateScript = null;
            this.grantedScript = null;
            this.properties.Clear();
            this.configType = null;
            // Only the exact text "true" turns pre-compilation on, and a missing attribute means
            // false.
            this.shouldPreCompile = reader.GetAttribute("shouldPreCompile") == "true";
            // Assigned directly, so the language check in the setter does not run on load.
            language = reader.GetAttribute("language");

            // An empty element has no children; reading past it finishes the load.
            if (reader.IsEmptyElement)
            {
                reader.Read();
                return true;
            }

            reader.Read();

            // Dispatches child elements by name. The first node that is not a start element,
            // normally the closing tag, is consumed and ends the loop.
            while (!reader.EOF)
            {
                if (reader.IsStartElement())
                {
                    switch (reader.Name)
                    {
                        case "Validate":
                            // Read steps into the content, ReadString collects the text or CDATA,
                            // and the final Read consumes the end tag.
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
                            // The nested Limit element carries the base class state; a failure
                            // there fails the whole load.
                            if (!this.OnLoadBase(reader))
                            {
                                return false;
                            }
                            break;
                        case "Compiled":
                            reader.Read();
                            this.compiled = reader.ReadString();
                            reader.Read();
                            break;
                        default:
                            // An unknown element advances only one node, so its children are then
                            // visited by this same loop.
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
        /// Saves this <see cref="Limit"/> to the specified XML stream.
        /// </summary>
        /// <param name="writer"></param>
        /// <param name="filter"></param>
        protected override bool OnSaveXml(XmlWriter writer, SyncState filter)
        {
            // Language is written only when set, which matches OnLoadXml reading a missing
            // attribute as null.
            if (this.language != null)
            {
                writer.WriteAttributeString("language", this.language);
            }

            if (this.shouldPreCompile)
            {
                writer.WriteAttributeString("shouldPreCompile", "true");
            }

            // Scripts go out as CDATA so their code characters need no escaping, and OnLoadXml
            // reads them back with ReadString.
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
                this.properties.WriteXml(writer, "Properties");
            }

            // A Compiled element is written only when pre-compilation is enabled.
            if (this.shouldPreCompile)
            {
                // Compiles only for the Cfg filter and only when no bytes are cached. Every other
                // save writes whatever compiled already holds.
                if (this.compiled == null && filter == SyncState.Cfg)
                {
                    // With isCompiling true and pre-compilation on, the assembly is written to
                    // disk, so its Location can be read below.
                    CheckCompile(true);

                    using (FileStream f = new FileStream(configType.Assembly.Location, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        // Reads the whole DLL into one buffer sized to the file length and stores
                        // it as Base64 for the Compiled element.
                        byte[] b = new byte[f.Length];
                        f.Read(b, 0, b.Length);
                        this.compiled = Convert.ToBase64String(b);
                    }
                }

                writer.WriteStartElement("Compiled");
                writer.WriteString(this.compiled);
                writer.WriteEndElement();
            }

            return true;
        }
    }
}
