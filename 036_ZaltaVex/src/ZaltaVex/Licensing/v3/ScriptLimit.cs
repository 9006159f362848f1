/*
 * Lets a license run its own check, written either as C# or VB.NET script text or as an invoke::
 * pointer to a public static method in another assembly. CreateCodeDom wraps each script body in a
 * static method of a generated class. CompileIfNeeded compiles that class and keeps its type in
 * objectToValidate until either script changes. InvokeSignature resolves each invoke:: target once
 * and caches it in methodValidate or methodGranted. When ShouldPreCompile is set, WriteXml stores
 * the compiled assembly as base64 so that a later load can write it to disk and load it instead of
 * compiling again.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.CodeDom.Compiler;
using System.Reflection;
using System.CodeDom;
using System.IO;
using System.Xml;
using Microsoft.Win32;
namespace ZaltaVex.Licensing.v3
{
#region ScriptLimit

[Serializable()]
internal sealed class ScriptLimit : SuperFormLimit
{
    // Fields
    private Type objectToValidate;
    /// <summary>
    /// Base64 image of a precompiled assembly, read from or written to the Compiled element; script
    /// setters clear it so an image built from older text is not loaded.
    /// </summary>
    private string compiledBase64;
    /// <summary>
    /// Cached invoke:: targets, resolved by InvokeSignature on the first Validate or Granted call
    /// that needs them.
    /// </summary>
    private MethodInfo methodValidate;
    private MethodInfo methodGranted;
    private string language;
    private string validateScript;
    private string grantedScript;
    /// <summary>
    /// When set, WriteXml embeds the compiled assembly and CompileIfNeeded tries that image before
    /// compiling.
    /// </summary>
    private bool shouldPreCompile;
    private LicenseValuesDictionary properties;

    // Methods
    public ScriptLimit()
    {
        // Dictionary edits are reported as a change of the Properties member, the same way the
        // setters report theirs.
        properties = new LicenseValuesDictionary();
        properties.Changed += this.OnPropertiesChanged;
    }

    private void OnPropertiesChanged(object sender, CollectionChangedArgs e)
    {
        this.OnChanged(sender, "Properties", e);
    }

    // Properties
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
                    string str2;
                    // The accepted names, compared upper-cased, are the same cases CreateCodeDom
                    // switches on; null is allowed and later means C#.
                    if (((str2 = value.ToUpper()) != "CS") && (str2 != "C#") && (((str2 != "CSHARP") && (str2 != "VB")) && ((str2 != "VB.NET") && (str2 != "VISUAL BASIC"))))
                    {
                        throw new SecureLicenseException("E_InvalidScriptLanguage");
                    }
                }
                this.language = value;
                OnChanged("Language");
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
            if (this.validateScript != value)
            {
                // A malformed invoke:: string throws here and is never stored.
                CheckInvokeScript(value);
                this.validateScript = value;
                OnChanged("ValidateScript");
                // Dropping the image and the compiled type makes the next Validate, Granted or
                // precompile rebuild from the new text.
                this.compiledBase64 = null;
                this.objectToValidate = null;
            }
        }
    }

    /// <summary>
    /// Checks only the shape of an invoke:: string: it must contain a comma, with a dot somewhere
    /// before it to split type from method. Whether that type and method exist is found only when
    /// InvokeSignature runs on first use. Plain script text and null pass unchecked.
    /// </summary>
    private void CheckInvokeScript(string newValue)
    {
        if (newValue != null)
        {
            if (newValue.StartsWith("invoke::"))
            {
                int index = newValue.IndexOf(',');
                if (index == -1)
                {
                    throw new SecureLicenseException("E_InvalidInvokeSignature");
                }
                else if (newValue.LastIndexOf('.', index) == -1)
                {
                    throw new SecureLicenseException("E_InvalidInvokeSignature");
                }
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
                CheckInvokeScript(value);
                this.grantedScript = value;
                OnChanged("GrantedScript");
                this.compiledBase64 = null;
                this.objectToValidate = null;
            }
        }
    }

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
                OnChanged("ShouldPreCompile");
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
            return LocalizedStrings.GetString("M_ScriptLimitDescription");
        }
    }


    public override string Name
    {
        get
        {
            return "Script";
        }
    }


    private void CompileIfNeeded(bool forInclusion)
    {
        if (this.objectToValidate == null)
        {
            // Neither script needs compiling, so a non-null placeholder stops later calls from
            // trying again.
            if (((this.validateScript == null) || this.validateScript.StartsWith("invoke::")) && ((this.grantedScript == null) || this.grantedScript.StartsWith("invoke::")))
            {
                this.objectToValidate = typeof(object);
            }
            else
            {
                // A stored image is tried only when running the scripts with precompile on.
                // Compiling for inclusion always builds fresh, so that WriteXml can read the
                // result back from disk.
                if (!forInclusion && ((this.compiledBase64 != null) && this.shouldPreCompile))
                {
                    try
                    {
                        byte[] array = Convert.FromBase64String(this.compiledBase64);
                        string dllPath = null;
                        // Tries up to four places in order: a temp file, the domain's dynamic
                        // directory (skipped when null), the common application data folder, then
                        // a Temp folder beside the system folder. The first write that succeeds
                        // ends the loop, and a failed write moves on to the next place.
                        for (int i = 0; i < 4; i++)
                        {
                            try
                            {
                                switch (i)
                                {
                                    case 0:
                                        dllPath = Path.GetTempFileName();
                                        break;

                                    case 1:
                                        if (AppDomain.CurrentDomain.DynamicDirectory == null)
                                        {
                                            continue;
                                        }
                                        dllPath = Path.Combine(AppDomain.CurrentDomain.DynamicDirectory, string.Format("SCRIPT_{0}.dll", this.LimitId));
                                        break;

                                    case 2:
                                        dllPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), string.Format("SCRIPT_{0}.dll", this.LimitId));
                                        break;

                                    case 3:
                                        dllPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), string.Format(@"..\Temp\SCRIPT_{0}.dll", this.LimitId));
                                        break;
                                }
                                using (FileStream stream = new FileStream(dllPath, FileMode.Create, FileAccess.Write, FileShare.None))
                                {
                                    stream.Write(array, 0, array.Length);
                                    stream.Flush();
                                    stream.Close();
                                }
                                break;
                            }
                            catch
                            {
                            }
                        }
                        Assembly assemblyToLoad = Assembly.LoadFile(dllPath);
                        // Precompiled images always use the suffix 0 that CompileIfNeeded(true)
                        // gives the class, e.g. LimitId 7 gives SCRIPT_7_0 in this namespace.
                        this.objectToValidate = assemblyToLoad.GetType(string.Format("{0}.SCRIPT_{1}_0", typeof(ScriptLimit).Namespace, this.LimitId), false, true);
                        if (this.objectToValidate != null)
                        {
                            return;
                        }
                        // If the type is missing, the written file is deleted and a fresh compile
                        // follows; any exception on this path also falls through to that compile.
                        File.Delete(dllPath);
                    }
                    catch
                    {
                    }
                }
                // For inclusion the suffix is 0 so the stored type has a known name; otherwise the
                // current tick count makes each in-memory class name different from earlier
                // compiles.
                string typeName = string.Format("SCRIPT_{0}_{1}", this.LimitId, forInclusion ? ((long)0) : DateTime.Now.Ticks);
                CodeCompileUnit e = new CodeCompileUnit();
                ICodeCompiler compiler = CreateCodeDom(e, typeName).CreateCompiler();
                // Scripts can use types from System, Windows Forms and this library, such as
                // ValidationContext and SecureLicense.
                CompilerParameters options = new CompilerParameters(new string[] { "System.dll", "System.Windows.Forms.dll", typeof(ScriptLimit).Assembly.Location });
                // Only a precompile for inclusion is written to disk, because WriteXml then reads
                // the file at the assembly's Location.
                options.GenerateInMemory = !this.shouldPreCompile || !forInclusion;
                options.IncludeDebugInformation = false;
                CompilerResults results = compiler.CompileAssemblyFromDom(options, e);
                if (results.Errors.HasErrors)
                {
                    // All compiler messages go into DetailedMessage, one per line.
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
                // The type lookup ignores case and throws if the class is missing.
                this.objectToValidate = results.CompiledAssembly.GetType(typeof(ScriptLimit).Namespace + "." + typeName, true, true);
            }
        }
    }

    /// <summary>
    /// Adds to compileUnit one namespace, equal to this class's namespace, holding class className.
    /// It returns the provider for the chosen language, and a null or empty language means C#.
    /// </summary>
    private CodeDomProvider CreateCodeDom(CodeCompileUnit compileUnit, string className)
    {
        CodeDomProvider provider = null;
        string str = this.language;
        if ((str == null) || (str.Length == 0))
        {
            str = "CSHARP";
        }
        switch (str.ToUpper())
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
        CodeNamespace namespace2 = new CodeNamespace(typeof(ScriptLimit).Namespace);
        compileUnit.Namespaces.Add(namespace2);
        CodeTypeDeclaration declaration = new CodeTypeDeclaration(className);
        namespace2.Types.Add(declaration);
        CodeMemberMethod method = null;
        // Each script is pasted verbatim as the body of a public static method taking Context,
        // Limit and License, so the text must itself return a ValidationResult in the chosen
        // language.
        if (this.validateScript != null)
        {
            method = new CodeMemberMethod();
            method.Name = "Validate";
            method.Attributes = MemberAttributes.Static | MemberAttributes.Public;
            method.Parameters.Add(new CodeParameterDeclarationExpression(typeof(ValidationContext), "Context"));
            method.Parameters.Add(new CodeParameterDeclarationExpression(typeof(ScriptLimit), "Limit"));
            method.Parameters.Add(new CodeParameterDeclarationExpression(typeof(SecureLicense), "License"));
            method.Statements.Add(new CodeSnippetStatement(this.validateScript));
            method.ReturnType = new CodeTypeReference(typeof(ValidationResult));
            declaration.Members.Add(method);
        }
        // A null script produces no method, and Validate and Granted never look one up in that
        // case.
        if (this.grantedScript != null)
        {
            method = new CodeMemberMethod();
            method.Name = "Granted";
            method.Attributes = MemberAttributes.Static | MemberAttributes.Public;
            method.Parameters.Add(new CodeParameterDeclarationExpression(typeof(ValidationContext), "Context"));
            method.Parameters.Add(new CodeParameterDeclarationExpression(typeof(ScriptLimit), "Limit"));
            method.Parameters.Add(new CodeParameterDeclarationExpression(typeof(SecureLicense), "License"));
            method.Statements.Add(new CodeSnippetStatement(this.grantedScript));
            method.ReturnType = new CodeTypeReference(typeof(ValidationResult));
            declaration.Members.Add(method);
        }
        return provider;
    }

    /// <summary>
    /// A script result other than Valid is returned at once; a Valid result or a null script falls
    /// through to base.Validate.
    /// </summary>
    public override ValidationResult Validate(ValidationContext context)
    {
        if (this.validateScript != null)
        {
            // This runs even for an invoke:: script, because the other script may be plain text
            // that needs the compiled type.
            CompileIfNeeded(false);
            ValidationResult result;
            if (this.validateScript.StartsWith("invoke::"))
            {
                if (this.methodValidate == null)
                {
                    this.methodValidate = InvokeSignature(this.validateScript);
                }
                // The call is static and passes the same three arguments that a compiled script
                // receives.
                result = (ValidationResult)this.methodValidate.Invoke(null, BindingFlags.Static | BindingFlags.IgnoreCase | BindingFlags.Public, null, new object[] { context, this, this.License }, null);
            }
            else
            {
                result = (ValidationResult)this.objectToValidate.GetMethod("Validate").Invoke(null, new object[] { context, this, this.License });
            }
            if (result != ValidationResult.Valid)
            {
                return result;
            }
        }
        return base.Validate(context);
    }

    /// <summary>
    /// Splits "invoke::Ns.Type.Method,Asm" at the comma and at the last dot before it. The 8
    /// characters of invoke:: are skipped, giving type Ns.Type, assembly text Asm and method
    /// Method. The method is looked up as public static, ignoring case, and a missing method
    /// throws.
    /// </summary>
    private static MethodInfo InvokeSignature(string signature)
    {
        int index = signature.IndexOf(',');
        int num2 = signature.LastIndexOf('.', index);
        Type type2 = AssemblyIdentity.LoadType(signature.Substring(8, num2 - 8) + "," + signature.Substring(index + 1), true);
        string name = signature.Substring(num2 + 1, (index - num2) - 1);
        MethodInfo method = type2.GetMethod(name, BindingFlags.Static | BindingFlags.IgnoreCase | BindingFlags.Public);
        if (method == null)
        {
            throw new SecureLicenseException("E_InvalidInvokeSignature");
        }
        return method;
    }

    /// <summary>
    /// Works like Validate but runs the Granted script and caches its own invoke:: method; a Valid
    /// result or a null script returns base.Validate.
    /// </summary>
    public override ValidationResult Granted(ValidationContext context)
    {
        if (this.grantedScript != null)
        {
            CompileIfNeeded(false);
            ValidationResult result;
            if (this.grantedScript.StartsWith("invoke::"))
            {
                if (this.methodGranted == null)
                {
                    this.methodGranted = InvokeSignature(this.grantedScript);
                }
                result = (ValidationResult)this.methodGranted.Invoke(null, BindingFlags.Static | BindingFlags.IgnoreCase | BindingFlags.Public, null, new object[] { context, this, License }, null);
            }
            else
            {
                result = (ValidationResult)this.objectToValidate.GetMethod("Granted").Invoke(null, new object[] { context, this, this.License });
            }
            if (result != ValidationResult.Valid)
            {
                return result;
            }
        }
        return base.Validate(context);
    }

    /// <summary>
    /// Clears the scripts, properties and cached type first, so a reused instance keeps nothing
    /// from earlier XML. compiledBase64 changes only when a Compiled element is present. The
    /// attributes are read while the reader is still on the start element.
    /// </summary>
    protected override bool ReadXml(XmlReader reader)
    {
        this.validateScript = null;
        this.grantedScript = null;
        this.properties.Clear();
        this.objectToValidate = null;
        this.shouldPreCompile = reader.GetAttribute("shouldPreCompile") == "true";
        this.language = reader.GetAttribute("language");
        // An empty element has no children, so the reader steps past it and the method finishes.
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
                    case "Validate":
                        // Steps inside the element, reads its text (CDATA included), then steps
                        // past the end tag.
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
                        // The dictionary reads its own element and leaves the reader after it.
                        this.properties.ReadXml(reader);
                        continue;

                    case "Limit":
                        if (this.ReadChildLimit(reader))
                        {
                            continue;
                        }
                        return false;

                    case "Compiled":
                        reader.Read();
                        this.compiledBase64 = reader.ReadString();
                        reader.Read();
                        continue;

                    default:
                        reader.Read();
                        continue;
                }
            }
            // A node that is not a start element here is this element's end tag, so it is consumed
            // and the loop stops.
            reader.Read();
            break;
        }
        return true;
    }

    /// <summary>
    /// Writes the attributes first, then child elements that ReadXml recognises. Scripts go in
    /// CDATA so their code text needs no escaping.
    /// </summary>
    protected override bool WriteXml(XmlWriter writer, SerializationContext importance)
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
            this.properties.WriteXml(writer, "Properties");
        }
        if (this.shouldPreCompile)
        {
            // Only a Full serialization builds a missing image; any other context writes whatever
            // image is already cached.
            if ((this.compiledBase64 == null) && (importance == SerializationContext.Full))
            {
                // Compiling for inclusion puts the assembly on disk, so its bytes can be read from
                // Location.
                this.CompileIfNeeded(true);
                using (FileStream stream = new FileStream(this.objectToValidate.Assembly.Location, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    byte[] array = new byte[stream.Length];
                    stream.Read(array, 0, array.Length);
                    this.compiledBase64 = Convert.ToBase64String(array);
                }
            }
            writer.WriteStartElement("Compiled");
            writer.WriteString(this.compiledBase64);
            writer.WriteEndElement();
        }
        return true;
    }
}

#endregion

}
