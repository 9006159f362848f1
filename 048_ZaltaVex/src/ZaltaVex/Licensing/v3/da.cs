/*
 * Turns "#"-prefixed keys into localized text by searching the embedded resources of assemblies
 * found on a stack trace, and applies that lookup to the public string members of object graphs
 * and to the Text of Windows Forms control trees. The stack used is the current license context's
 * creation trace when one exists, and otherwise the caller's own stack. Resource managers found
 * per assembly are cached on the Localizer instance, so repeated lookups reuse them.
 * TemplateEngine is a set of static helpers: it fills {name} placeholders, cuts out marked
 * HTML-comment sections and hands out per-context counters.
 */
namespace ZaltaVex.Licensing.v3 {
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Reflection;
    using System.Resources;
    using System.Text;
    using System.Windows.Forms;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Runtime.Versioning;

    internal sealed class Localizer
    {
        private string resourceName;
        /// <summary>
        /// Keyed by assembly hash code; each value is either a ResourceManager or a plain object
        /// that marks an assembly already searched without a match, so that search is not repeated.
        /// </summary>
        private Hashtable resourceManagers = new Hashtable();

        public Localizer()
        {
        }

        public Localizer(string resourceName)
        {
            this.resourceName = resourceName;
        }

        public string ResourceName
        {
            get  { return resourceName; }
        }

        /// <summary>
        /// Returns null for a null name and strips one leading '#'. A lookup whose result equals
        /// the key counts as a miss, so the creation-trace search falls through to the live stack.
        /// </summary>
        public string Translate(string name, bool searchAllFrames, params object[] args)
        {
            if (name == null)
            {
                return null;
            }
            // The parameterless constructor leaves resourceName null, and that value is what this
            // check receives.
            LicenseGuard.RequireNotNull(resourceName, "this.ResourceName");
            if (name.Length > 0 && name[0] == '#')
            {
                name = name.Substring(1);
            }
            SecureLicenseContext context = SecureLicenseProvider.CurrentContext;
            if (context != null && context.CreationTrace != null)
            {
                string result = TranslateFromStack(name, context.CreationTrace, searchAllFrames, args);
                if (result != name)
                {
                    return result;
                }
            }
            // Skipping one frame drops Translate itself, so frame 0 is whoever called Translate.
            StackTrace trace = new StackTrace(1, false);
            return TranslateFromStack(name, trace, searchAllFrames, args);
        }

        private string TranslateFromStack(string name, StackTrace trace, bool searchAllFrames, object[] args)
        {
            StackFrame[] stackFrames = trace.GetFrames();
            // Without searchAllFrames only frame 0, the direct caller, is examined; with it the
            // loop runs from the outermost frame inward, so outer assemblies are tried first.
            int frameCount = searchAllFrames ? trace.FrameCount : 1;
            ResourceManager resourceManager = null;
            Assembly callerAssembly = GetFrameAssembly(stackFrames, 0);
            string callerAssemblyName = callerAssembly != null ? GetAssemblyShortName(callerAssembly) : null;
            string result = name;
            // Holds assembly hash codes so each assembly is searched at most once per call even if
            // it owns many frames.
            ArrayList checkedAssemblies = new ArrayList();
            for (int frameIndex = frameCount - 1; frameIndex >= 0; frameIndex--)
            {
                Assembly assembly = GetFrameAssembly(stackFrames, frameIndex);
                if (assembly == null || checkedAssemblies.Contains(assembly.GetHashCode()))
                {
                    continue;
                }
                checkedAssemblies.Add(assembly.GetHashCode());
                string assemblyName = assembly.FullName;
                // Dynamic assemblies and those whose full name starts with a framework or host
                // prefix are never searched; the "System" prefix also matches any other assembly
                // whose name begins with those letters.
                if (assembly is System.Reflection.Emit.AssemblyBuilder || assemblyName.StartsWith("mscorlib") || assemblyName.StartsWith("System") || assemblyName.StartsWith("Microsoft.") || assemblyName.StartsWith("vshost"))
                {
                    continue;
                }
                object cached = resourceManagers[assembly.GetHashCode()];
                if (cached == null)
                {
                    // Three base names are tried in turn: the configured resourceName, then the
                    // short name of the caller's assembly (only when that is a different
                    // assembly), then this assembly's own short name. A match is cached inside
                    // FindResourceManager.
                    resourceManager = FindResourceManager(resourceName, assembly);
                    if (resourceManager == null && callerAssembly != null && callerAssembly != assembly)
                    {
                        resourceManager = FindResourceManager(callerAssemblyName, assembly);
                    }
                    if (resourceManager == null)
                    {
                        resourceManager = FindResourceManager(GetAssemblyShortName(assembly), assembly);
                    }
                    if (resourceManager == null)
                    {
                        resourceManagers[assembly.GetHashCode()] = new object();
                        continue;
                    }
                }
                else
                {
                    resourceManager = cached as ResourceManager;
                    if (resourceManager == null)
                    {
                        continue;
                    }
                }
                // Any failure reading the string is treated as a miss and the next frame is tried.
                try
                {
                    result = resourceManager.GetString(name);
                }
                catch (System.IO.FileNotFoundException)
                {
                    continue;
                }
                catch (System.Resources.MissingManifestResourceException)
                {
                    continue;
                }
                catch (Exception)
                {
                    continue;
                }
                // A null result or one equal to the key falls through; if every frame misses, the
                // key itself is returned.
                if (result == name || result == null)
                {
                    continue;
                }
                if (args == null || args.Length == 0)
                {
                    return result;
                }
                // Arguments are applied only after a hit, so a missing key is returned
                // unformatted.
                return string.Format(result, args);
            }
            return name;
        }

        private static string GetAssemblyShortName(Assembly assembly)
        {
            string name = assembly.FullName;
            name = name.Substring(0, name.IndexOf(',')).Trim();
            return name.Replace(' ', '_');
        }

        private static Assembly GetFrameAssembly(StackFrame[] frames, int index)
        {
            Assembly result = null;
            try
            {
                // Any failure, such as an index past the end or a method without a declaring type,
                // makes this return null so the caller skips the frame.
                result = frames[index].GetMethod().DeclaringType.Assembly;
            }
            catch
            {
            }
            return result;
        }

        private ResourceManager FindResourceManager(string name, Assembly assembly)
        {
            string[] resourceNames = assembly.GetManifestResourceNames();
            for (int i = 0; i < resourceNames.Length; i++)
            {
                string resourceName = resourceNames[i];
                // Matches any manifest resource whose name, with its last ten characters removed,
                // ends with name, ignoring case. For "App.Strings.resources" (21 chars) and name
                // "Strings" (7 chars), 21-10 >= 7 and the comparison starts at 21-7-10 = 4, where
                // "Strings" matches. Base name "App.Strings" is then used. Because this is a
                // suffix match, "App.MyStrings.resources" would match too, and the first match in
                // manifest order wins.
                if (resourceName.Length - 10 >= name.Length)
                {
                    if (string.Compare(resourceName, resourceName.Length - name.Length - 10, name, 0, name.Length, true) == 0)
                    {
                        ResourceManager rm = new System.Resources.ResourceManager(resourceName.Substring(0, resourceName.Length - 10), assembly);
                        resourceManagers[assembly.GetHashCode()] = rm;
                        return rm;
                    }
                }
            }
            return null;
        }

        public void TranslateObject(object target, bool searchAllFrames, bool recursive, params object[] args)
        {
            // The visited list, compared by Equals, stops cycles in the graph from recursing
            // forever.
            ArrayList visited = new ArrayList();
            TranslateObjectCore(target, searchAllFrames, recursive, visited, null, args);
        }

        private void TranslateObjectCore(object target, bool searchAllFrames, bool recursive, ArrayList visited, string typeFilter, object[] args)
        {
            if (target == null)
            {
                return;
            }
            if (visited.Contains(target))
            {
                return;
            }
            visited.Add(target);
            // The returned members also include methods and other member kinds; only properties
            // and fields are acted on below.
            MemberInfo[] members = target.GetType().GetMembers(BindingFlags.Public | BindingFlags.Instance | BindingFlags.GetProperty | BindingFlags.GetField);
            object[] noParams = new object[0];
            for (int i = 0; i < members.Length; i++)
            {
                MemberInfo mi = members[i];
                PropertyInfo pi = (mi as PropertyInfo);
                if (pi != null)
                {
                    // Only properties that can be both read and written are translated.
                    if (pi.PropertyType == typeof(System.String) && pi.CanWrite && pi.CanRead)
                    {
                        string str = (pi.GetValue(target, noParams) as string);
                        // A value needs at least one character after '#'. "##Key" gives key
                        // "#Key"; Translate strips that second '#', so even a miss returns "Key",
                        // which differs from the key and is written back.
                        if (str != null && str.Length > 1 && str[0] == '#')
                        {
                            string key = str.Substring(1);
                            str = Translate(key, searchAllFrames, args);
                            // A value is written only when the translation differs from the key,
                            // so an untranslated property keeps its '#' marker.
                            if (str != key)
                            {
                                pi.SetValue(target, str, noParams);
                            }
                        }
                    }
                }
                else
                {
                    FieldInfo fi = (mi as FieldInfo);
                    if (fi != null && fi.FieldType == typeof(System.String))
                    {
                        string str = (fi.GetValue(target) as string);
                        if (str != null && str.Length > 1 && str[0] == '#')
                        {
                            string key = str.Substring(1);
                            str = Translate(key, searchAllFrames, args);
                            if (str != key)
                            {
                                fi.SetValue(target, str);
                            }
                        }
                    }
                }
            }
            // Child objects are visited only after every string on this object has been handled.
            if (!recursive)
            {
                return;
            }
            for (int i = 0; i < members.Length; i++)
            {
                MemberInfo mi = members[i];
                PropertyInfo pi = (mi as PropertyInfo);
                if (pi != null && pi.CanRead)
                {
                    // Value types and strings are not descended into. A getter that throws is
                    // ignored, so one failing member does not stop the walk.
                    if (pi.PropertyType.IsValueType || pi.PropertyType == typeof(System.String))
                    {
                        continue;
                    }
                    try
                    {
                        object childValue = pi.GetValue(target, noParams);
                        TranslateChild(searchAllFrames, visited, typeFilter, args, childValue);
                    }
                    catch
                    {
                    }
                }
                FieldInfo fi = (mi as FieldInfo);
                if (fi != null && !fi.FieldType.IsValueType && fi.FieldType != typeof(System.String))
                {
                    try
                    {
                        object childValue = fi.GetValue(target);
                        TranslateChild(searchAllFrames, visited, typeFilter, args, childValue);
                    }
                    catch
                    {
                    }
                }
            }
        }

        private void TranslateChild(bool searchAllFrames, ArrayList visited, string typeFilter, object[] args, object child)
        {
            // For a collection each item is descended into. The type filter is checked against the
            // collection's own type, not the item's.
            IEnumerable items = child as IEnumerable;
            if (items != null)
            {
                foreach (object item in items)
                {
                    if (!(child != null && (typeFilter == null || IsOfTypeNamed(child.GetType(), typeFilter))))
                    {
                        continue;
                    }
                    TranslateObjectCore(item, searchAllFrames, true, visited, typeFilter, args);
                }
            }
            else if (child != null && (typeFilter == null || IsOfTypeNamed(child.GetType(), typeFilter)))
            {
                TranslateObjectCore(child, searchAllFrames, true, visited, typeFilter, args);
            }
        }

        /// <summary>
        /// Compares simple type names up the base chain and stops before System.Object, so "Object"
        /// matches only when the given type is object itself.
        /// </summary>
        private static bool IsOfTypeNamed(Type type, string typeName)
        {
            while (type != null)
            {
                if (type.Name == typeName)
                {
                    return true;
                }
                type = type.BaseType;
                if (type == typeof(object))
                {
                    break;
                }
            }
            return false;
        }

        public void TranslateControls(Control control, bool searchAllFrames, bool recursive, params object[] args)
        {
            ArrayList visited = new ArrayList();
            TranslateControlsCore(control, searchAllFrames, recursive, args, visited);
        }

        private void TranslateControlsCore(Control control, bool searchAllFrames, bool recursive, object[] args, ArrayList visited)
        {
            if (control == null)
            {
                return;
            }
            if (visited.Contains(control))
            {
                return;
            }
            // The result is assigned even on a miss, so an untranslated "#Title" becomes "Title"
            // without its marker.
            if (IsLocalizationKey(control.Text))
            {
                control.Text = Translate(control.Text.Substring(1), searchAllFrames, args);
            }
            if (!recursive)
            {
                return;
            }
            // A control is recorded only when recursing, so the visited list guards the child walk
            // against repeats.
            visited.Add(control);
            foreach (Control child in control.Controls)
            {
                TranslateControlsCore(child, searchAllFrames, true, args, visited);
            }
        }

        public static bool IsLocalizationKey(string value)
        {
            // A key is '#' followed by at least one character; "#" alone is left as literal text.
            return value != null && value.Length > 1 && value[0] == '#';
        }
    }

    /// <summary>
    /// Only static members are used; the private constructor keeps the class from being
    /// instantiated.
    /// </summary>
    internal sealed class TemplateEngine
    {
        private TemplateEngine()
        {
        }

        public static string RenderTemplate(string template, string[] names, string[] values)
        {
            if (template == null)
            {
                return null;
            }
            // A template containing '_' is first replaced by the string ResourceStrings returns
            // for it.
            int underscoreIndex = template.IndexOf('_');
            if (underscoreIndex > -1)
            {
                template = ResourceStrings.GetString(template, new object[0]);
            }
            StringBuilder b = new System.Text.StringBuilder(template);
            string src = b.ToString();
            int start = src.IndexOf('{');
            while (start > -1)
            {
                // "{{" is reduced to one literal '{' and the search resumes after it, so the text
                // that follows is not read as a placeholder.
                if (start < src.Length - 1 && src[start + 1] == '{')
                {
                    b.Remove(start, 1);
                    src = b.ToString();
                    start = src.IndexOf('{', start + 1);
                    continue;
                }
                int end = src.IndexOf('}', start);
                if (end == -1)
                {
                    break;
                }
                // A run of '}' right after a placeholder is shortened one brace at a time until a
                // single '}' remains.
                while (end < src.Length - 1 && src[end + 1] == '}')
                {
                    b.Remove(end, 1);
                    src = b.ToString();
                    end = src.IndexOf('}', end);
                }
                if (end == -1)
                {
                    break;
                }
                if (end > start + 1)
                {
                    string rep = "";
                    bool found = false;
                    if (names != null && names.Length > 0)
                    {
                        for (int j = 0; j < names.Length; j++)
                        {
                            // Names match only at the exact placeholder length and ignore case.
                            // With names ["USER"] and values ["Ann"], "Hi {user}!" becomes "Hi
                            // Ann!".
                            if (names[j] != null && names[j].Length == end - start - 1 && string.Compare(src, start + 1, names[j], 0, end - start - 1, true) == 0)
                            {
                                found = true;
                                rep = values[j];
                                // A null value, or one equal to its own name, falls back to a
                                // resource lookup when the name starts with "UI_". A null that
                                // remains becomes an empty string.
                                if (rep == null || rep == names[j])
                                {
                                    if (names[j].StartsWith("UI_"))
                                    {
                                        rep = ResourceStrings.GetString(names[j], new object[0]);
                                    }
                                }
                                if (rep == null)
                                {
                                    rep = "";
                                }
                                break;
                            }
                        }
                    }
                    if (found)
                    {
                        b.Remove(start, end - start + 1);
                        b.Insert(start, rep);
                        // Scanning resumes after the inserted text, so braces inside a substituted
                        // value are never treated as placeholders.
                        end = start + rep.Length;
                        src = b.ToString();
                    }
                    else
                    {
                        // Unknown placeholders, and empty "{}" pairs, stay in the output
                        // unchanged.
                        end = start + 1;
                    }
                }
                if (end >= src.Length)
                {
                    break;
                }
                start = src.IndexOf('{', end);
            }
            return src;
        }

        public static string ReplaceMarkedSection(string text, string section)
        {
            if (text == null || section == null)
            {
                return text;
            }
            // Removes everything from the START marker through the END marker plus one more
            // character. For "a<!-- X START -->b<!-- X END -->\nc" and section "X", the result is
            // "ac". Without an END marker, the text is cut off at START.
            int startIndex = text.IndexOf(string.Format("<!-- {0} START -->", section));
            if (startIndex == -1)
            {
                return text;
            }
            string endMarker = string.Format("<!-- {0} END -->", section);
            int endIndex = text.IndexOf(endMarker, startIndex);
            if (endIndex == -1)
            {
                return text.Substring(0, startIndex);
            }
            return text.Substring(0, startIndex) + text.Substring(Math.Min(endIndex + endMarker.Length + 1, text.Length));
        }

        public static string GetNextInstanceId(SecureLicenseContext context)
        {
            if (context == null)
            {
                throw new ArgumentNullException("context");
            }
            // The counter lives in the context's Values, so each context numbers its instances
            // independently. The first call returns "1" and stores 2.
            object current = context.Values["__TemplateInstanceId"];
            int id = (current != null) ? (int)current : 1;
            context.Values["__TemplateInstanceId"] = id + 1;
            return id.ToString();
        }
    }
}
