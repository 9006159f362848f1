/*
 * Resolves localization keys into text from embedded resources, and fills simple named
 * placeholders in templates. ResourceLocalizer walks a call stack to find an assembly that carries
 * a matching resource set. It then reads the string and optionally formats it with arguments. Its
 * object and control helpers find public string members or control Text values that start with '#'
 * and feed them through Translate, caching one ResourceManager per assembly for the localizer's
 * lifetime. StringTemplates substitutes placeholders, strips marked sections and hands out
 * per-context counters.
 */
namespace ZaltaVex.Licensing.v3 {
    using ZaltaVex.Licensing.v3;
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Collections;
    using System.Reflection;
    using System.Windows.Forms;
    using System.Resources;
    using System.Drawing.Text;
    using System.Security.Policy;
    
    internal sealed class ResourceLocalizer {
        private string baseName;

        /// <summary>
        /// Keyed by assembly hash code. A value is either the ResourceManager found for that
        /// assembly or a plain object marking that the search already failed, so failed assemblies
        /// are skipped without rescanning.
        /// </summary>
        private Hashtable resourceManagers = new Hashtable();

        public ResourceLocalizer() {
        }

        public ResourceLocalizer(string baseName) {
            this.baseName = baseName;
        }

        public string BaseName {
            get {
                return this.baseName;
            }
        }

        /// <summary>
        /// Returns null for a null name and accepts keys with or without a leading '#'. The active
        /// license context's creation stack is tried first, and its answer is used only if it
        /// differs from the key. Otherwise the current stack is searched, skipping Translate's own
        /// frame, so that the frame closest to the caller comes first.
        /// </summary>
        public string Translate(string name, bool callerOnly, params object[] args) {
            if ((name == null)) {
                return null;
            }
            // A localizer built with the parameterless constructor has no base name, and this
            // guard runs before any lookup.
            ArgumentGuard.NotNull(this.baseName, "this.ResourceName");
            if (((name.Length > 0) 
                        && (name[0] == '#'))) {
                name = name.Substring(1);
            }
            SecureLicenseContext context = SecureLicenseProvider.ActiveContext;
            if ((context != null)) {
                if ((context.CreationStack != null)) {
                    string text = this.TranslateFromStack(name, context.CreationStack, callerOnly, args);
                    if ((text != name)) {
                        return text;
                    }
                }
            }
            System.Diagnostics.StackTrace stack = new System.Diagnostics.StackTrace(1, false);
            return this.TranslateFromStack(name, stack, callerOnly, args);
        }

        /// <summary>
        /// With callerOnly only frame 0, the innermost, is checked. Otherwise frames are visited
        /// from the outermost inward, so the outermost assembly that yields a translation wins.
        /// Returns the key unchanged when no assembly supplies a differing, non-null string.
        /// </summary>
        private string TranslateFromStack(string name, System.Diagnostics.StackTrace stack, bool callerOnly, object[] args) {
            System.Diagnostics.StackFrame[] frames = stack.GetFrames();
            int frameCount = 0;
            if (callerOnly) {
                frameCount = 1;
            }
            else {
                frameCount = stack.FrameCount;
            }
            System.Resources.ResourceManager manager = null;
            // The assembly at frame 0 lends its short name as a fallback resource name for the
            // other assemblies on the stack.
            System.Reflection.Assembly callingAssembly = ResourceLocalizer.GetFrameAssembly(frames, 0);
            string callingName = ResourceLocalizer.GetAssemblyShortName(callingAssembly);
            string text = name;
            // Holds hash codes of assemblies already examined in this walk, so an assembly
            // appearing in many frames is searched once.
            System.Collections.ArrayList visited = new System.Collections.ArrayList();
            for (int index = (frameCount - 1); index >= 0; index--) {
                System.Reflection.Assembly assembly = ResourceLocalizer.GetFrameAssembly(frames, index);
                if (((assembly == null) 
                            || visited.Contains(assembly.GetHashCode()))) {
                    continue;
                }
                visited.Add(assembly.GetHashCode());
                string fullName = assembly.FullName;
                // Dynamically emitted assemblies, and those whose full name begins with a
                // framework prefix, carry no application resources and are passed over.
                if ((((((assembly is System.Reflection.Emit.AssemblyBuilder) 
                            || fullName.StartsWith("mscorlib")) 
                            || fullName.StartsWith("System")) 
                            || fullName.StartsWith("Microsoft.")) 
                            || fullName.StartsWith("vshost"))) {
                    continue;
                }
                object cached = this.resourceManagers[assembly.GetHashCode()];
                if ((cached == null)) {
                    // Resource names are tried in order: the configured base name, then the
                    // calling assembly's short name when this is a different assembly, then this
                    // assembly's own short name.
                    manager = this.FindResourceManager(this.baseName, assembly);
                    if (((manager == null) 
                                && ((callingAssembly != null) 
                                && (callingAssembly != assembly)))) {
                        manager = this.FindResourceManager(callingName, assembly);
                    }
                    if ((manager == null)) {
                        manager = this.FindResourceManager(ResourceLocalizer.GetAssemblyShortName(assembly), assembly);
                    }
                    if ((manager == null)) {
                        // Records the failed search so later calls skip this assembly without
                        // scanning its manifest again.
                        this.resourceManagers[assembly.GetHashCode()] = new object();
                        continue;
                    }
                }
                else {
                    manager = cached as System.Resources.ResourceManager;
                    if ((manager == null)) {
                        continue;
                    }
                }
                // Any failure while reading, such as a missing satellite or manifest resource,
                // moves on to the next frame instead of ending the search.
                try {
                    text = manager.GetString(name);
                }
                catch (System.IO.FileNotFoundException ) {
                    continue;
                }
                catch (System.Resources.MissingManifestResourceException ) {
                    continue;
                }
                catch (System.Exception ) {
                    continue;
                }
                // A string equal to the key, or a missing one, counts as untranslated, so the walk
                // continues.
                if (((text == name) 
                            || (text == null))) {
                    continue;
                }
                if (((args == null) 
                            || (args.Length == 0))) {
                    return text;
                }
                // Arguments are applied only when some are given, so translated text containing
                // braces is returned as is when there are none.
                return string.Format(text, args);
            }
            return name;
        }

        private static string GetAssemblyShortName(System.Reflection.Assembly assembly) {
            string name = assembly.FullName;
            if ((name.IndexOf(',') != -1)) {
                name = name.Substring(0, name.IndexOf(',')).Trim();
            }
            return name.Replace(' ', '_');
        }

        /// <summary>
        /// Returns null instead of throwing when the index is out of range or the frame has no
        /// method or declaring type.
        /// </summary>
        private static System.Reflection.Assembly GetFrameAssembly(System.Diagnostics.StackFrame[] frames, int index) {
            System.Reflection.Assembly assembly = null;
            try {
                System.Diagnostics.StackFrame frame = frames[index];
                System.Reflection.MethodBase method = frame.GetMethod();
                assembly = method.DeclaringType.Assembly;
            }
            catch {
            }
            return assembly;
        }

        private static System.Reflection.Assembly FindForeignAssembly(System.Diagnostics.StackFrame[] frames, ref int index) {
            System.Reflection.Assembly executing = System.Reflection.Assembly.GetExecutingAssembly();
            while ((index < frames.Length)) {
                System.Reflection.Assembly assembly = ResourceLocalizer.GetFrameAssembly(frames, index);
                if (((assembly != null) 
                            && (assembly != executing))) {
                    return assembly;
                }
                index = (index + 1);
            }
            return null;
        }

        /// <summary>
        /// Picks the first manifest resource whose name, ignoring its last 10 characters, ends with
        /// resourceName, compared case-insensitively. For "App.Strings.resources" (21 chars) and
        /// "Strings", characters 4 to 10 are compared, and the base name becomes "App.Strings". A
        /// match is also written to the cache.
        /// </summary>
        private System.Resources.ResourceManager FindResourceManager(string resourceName, System.Reflection.Assembly assembly) {
            System.Resources.ResourceManager manager = null;
            string[] names = assembly.GetManifestResourceNames();
            int index = 0;
            while ((index < names.Length)) {
                string candidate = names[index];
                if ((((candidate.Length - 10) >= resourceName.Length) 
                            && (string.Compare(candidate, ((candidate.Length - resourceName.Length) - 10), resourceName, 0, resourceName.Length, true) == 0))) {
                    string manifestBaseName = candidate.Substring(0, (candidate.Length - 10));
                    manager = new System.Resources.ResourceManager(manifestBaseName, assembly);
                    this.resourceManagers[assembly.GetHashCode()] = manager;
                    break;
                }
                index = (index + 1);
            }
            return manager;
        }

        /// <summary>
        /// Rewrites public instance string fields and read/write string properties whose value is a
        /// '#' key, and with recurse also walks reachable objects. Each call starts a fresh visited
        /// list.
        /// </summary>
        public void TranslateObject(object target, bool callerOnly, bool recurse, params object[] args) {
            System.Collections.ArrayList visited = new System.Collections.ArrayList();
            this.TranslateObjectCore(target, callerOnly, recurse, visited, null, args);
        }

        private void TranslateObjectCore(object target, bool callerOnly, bool recurse, System.Collections.ArrayList visited, string typeFilter, object[] args) {
            if ((target == null)) {
                return;
            }
            // ArrayList.Contains compares with Equals, so this stops cycles and repeat visits,
            // including objects that report equality with one already seen.
            if (visited.Contains(target)) {
                return;
            }
            visited.Add(target);
            System.Type type = target.GetType();
            // GetMembers also returns methods and events here; only members that cast to
            // PropertyInfo or FieldInfo are handled below.
            System.Reflection.MemberInfo[] members = type.GetMembers((System.Reflection.BindingFlags.GetField 
                            | (System.Reflection.BindingFlags.GetProperty 
                            | (System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public))));
            object[] noArgs = new object[0];
            int index = 0;
            while ((index < members.Length)) {
                System.Reflection.MemberInfo member = members[index];
                System.Reflection.PropertyInfo property = member as System.Reflection.PropertyInfo;
                if ((property != null)) {
                    if (((property.PropertyType == typeof(string)) 
                                && (property.CanWrite && property.CanRead))) {
                        string value = property.GetValue(target, noArgs) as string;
                        if ((((value != null) 
                                    && (value.Length > 1)) 
                                    && (value[0] == '#'))) {
                            string key = value.Substring(1);
                            value = this.Translate(key, callerOnly, args);
                            // Written back only when a translation was found; an untranslated key
                            // leaves the member holding its original '#'-prefixed value.
                            if ((value != key)) {
                                property.SetValue(target, value, noArgs);
                            }
                        }
                    }
                }
                else {
                    System.Reflection.FieldInfo field = member as System.Reflection.FieldInfo;
                    if (((field != null) 
                                && (field.FieldType == typeof(string)))) {
                        string value = field.GetValue(target) as string;
                        if ((((value != null) 
                                    && (value.Length > 1)) 
                                    && (value[0] == '#'))) {
                            string key = value.Substring(1);
                            value = this.Translate(key, callerOnly, args);
                            if ((value != key)) {
                                field.SetValue(target, value);
                            }
                        }
                    }
                }
                index++;
            }
            // Runs after all of this object's own strings are translated. Value types and strings
            // are skipped, so strings are never enumerated as characters. A getter or nested pass
            // that throws only skips that member.
            if (recurse) {
                index = 0;
                while ((index < members.Length)) {
                    System.Reflection.MemberInfo member = members[index];
                    index++;
                    System.Reflection.PropertyInfo property = member as System.Reflection.PropertyInfo;
                    if (((property != null) 
                                && property.CanRead)) {
                        if ((property.PropertyType.IsValueType 
                                    || (property.PropertyType == typeof(string)))) {
                            continue;
                        }
                        try {
                            object child = property.GetValue(target, noArgs);
                            this.TranslateChild(callerOnly, visited, typeFilter, args, child);
                        }
                        catch {
                        }
                    }
                    System.Reflection.FieldInfo field = member as System.Reflection.FieldInfo;
                    if ((((field != null) 
                                && (field.FieldType.IsValueType == false)) 
                                && (field.FieldType == typeof(string)) == false)) {
                        try {
                            object child = field.GetValue(target);
                            this.TranslateChild(callerOnly, visited, typeFilter, args, child);
                        }
                        catch {
                        }
                    }
                }
            }
        }

        /// <summary>
        /// An enumerable child is not translated itself; each of its items is. The type filter is
        /// tested against the child's type, not each item's. TranslateObject passes a null filter,
        /// which lets every child through.
        /// </summary>
        private void TranslateChild(bool callerOnly, System.Collections.ArrayList visited, string typeFilter, object[] args, object child) {
            System.Collections.IEnumerable items = (child as System.Collections.IEnumerable);
            if ((items != null)) {
                foreach (object item in items) {
                    if (((typeFilter == null) 
                                || ResourceLocalizer.IsTypeNamed(child.GetType(), typeFilter))) {
                        this.TranslateObjectCore(item, callerOnly, true, visited, typeFilter, args);
                    }
                }
            }
            else {
                if ((child != null)) {
                    if (((typeFilter == null) 
                                || ResourceLocalizer.IsTypeNamed(child.GetType(), typeFilter))) {
                        this.TranslateObjectCore(child, callerOnly, true, visited, typeFilter, args);
                    }
                }
            }
        }

        /// <summary>
        /// Compares simple type names, not namespaces, along the base-type chain. The chain stops
        /// before object, so "Object" matches only when object itself is passed.
        /// </summary>
        private static bool IsTypeNamed(System.Type type, string typeName) {
            while (type != null) {
                bool matches = (type.Name == typeName);
                if (matches) {
                    return true;
                }
                type = type.BaseType;
                if ((type == typeof(object))) {
                    break;
                }
            }
            return false;
        }

        public void TranslateControl(System.Windows.Forms.Control control, bool callerOnly, bool recurse, params object[] args) {
            System.Collections.ArrayList visited = new System.Collections.ArrayList();
            this.TranslateControlCore(control, callerOnly, recurse, args, visited);
        }

        /// <summary>
        /// A control whose Text is a key gets the translation, or the key without its '#' when none
        /// exists. Controls are recorded as visited only when recursing, which is also the only
        /// time children are reached.
        /// </summary>
        private void TranslateControlCore(System.Windows.Forms.Control control, bool callerOnly, bool recurse, object[] args, System.Collections.ArrayList visited) {
            if ((control != null)) {
                if (visited.Contains(control)) {
                    return;
                }
                bool isKey = ResourceLocalizer.IsLocalizationKey(control.Text);
                if (isKey) {
                    control.Text = this.Translate(control.Text.Substring(1), callerOnly, args);
                }
                if (recurse) {
                    visited.Add(control);
                    foreach (System.Windows.Forms.Control child in control.Controls) {
                        this.TranslateControlCore(child, callerOnly, true, args, visited);
                    }
                }
            }
        }

        /// <summary>
        /// A lone "#" is not a key; at least one character must follow the marker.
        /// </summary>
        public static bool IsLocalizationKey(string text) {
            if ((text != null)) {
                if ((text.Length > 1)) {
                    if ((text[0] == '#')) {
                        return true;
                    }
                }
            }
            return false;
        }
    }
    
    /// <summary>
    /// Private constructor: the class only exposes static helpers.
    /// </summary>
    internal sealed class StringTemplates {
        private StringTemplates() {
        }

        /// <summary>
        /// Replaces each {name} whose text equals an entry in names, ignoring case, with the value
        /// at the same index, and leaves unknown placeholders in place. E.g. "Hello {Name}" with
        /// names {"name"} and values {"Bob"} finds '{' at 6 and '}' at 11. It compares the 4
        /// characters between them and gives "Hello Bob". values must be at least as long as names.
        /// </summary>
        public static string FormatTemplate(string template, string[] names, string[] values) {
            if ((template == null)) {
                return null;
            }
            int underscore = template.IndexOf('_');
            // A template containing an underscore is looked up through ResourceStrings before
            // substitution.
            if ((underscore > -1)) {
                template = ResourceStrings.GetString(template, new object[0]);
            }
            System.Text.StringBuilder builder = new System.Text.StringBuilder(template);
            string text = builder.ToString();
            int start = text.IndexOf('{');
            while ((start > -1)) {
                // "{{" is reduced to a single '{'. The search resumes past it, so the remaining
                // brace is not read as a placeholder start.
                if (((start < (text.Length - 1)) 
                            && (text[(start + 1)] == '{'))) {
                    builder.Remove(start, 1);
                    text = builder.ToString();
                    start = text.IndexOf('{', (start + 1));
                    continue;
                }
                int end = text.IndexOf('}', start);
                if ((end == -1)) {
                    break;
                }
                // Doubled closing braces after a placeholder are collapsed to one before the name
                // is measured.
                while (((end < (text.Length - 1)) 
                            && (text[(end + 1)] == '}'))) {
                    builder.Remove(end, 1);
                    text = builder.ToString();
                    end = text.IndexOf('}', end);
                }
                if ((end == -1)) {
                    break;
                }
                if ((end > (start + 1))) {
                    string replacement = "";
                    bool found = false;
                    if (((names != null) 
                                && (names.Length > 0))) {
                        int index = 0;
                        while ((index < names.Length)) {
                            if ((((names[index] != null) 
                                        && (names[index].Length == (end - start - 1))) 
                                        && (string.Compare(text, (start + 1), names[index], 0, (end - start - 1), true) == 0))) {
                                found = true;
                                replacement = values[index];
                                // A null value, or one equal to its own name, falls back to the
                                // resource string when the name starts with "UI_". Any other null
                                // becomes empty text.
                                if (((replacement == null) 
                                            || (replacement == names[index]))) {
                                    if (names[index].StartsWith("UI_")) {
                                        replacement = ResourceStrings.GetString(names[index], new object[0]);
                                    }
                                }
                                if ((replacement == null)) {
                                    replacement = "";
                                }
                                break;
                            }
                            index = (index + 1);
                        }
                    }
                    if (found) {
                        builder.Remove(start, ((end - start) + 1));
                        builder.Insert(start, replacement);
                        // The search resumes after the inserted value, so braces inside a
                        // replacement are never expanded.
                        end = (start + replacement.Length);
                        text = builder.ToString();
                    }
                    else {
                        // An unmatched name is kept, and scanning continues from just after its
                        // '{'.
                        end = (start + 1);
                    }
                }
                if ((end >= text.Length)) {
                    break;
                }
                start = text.IndexOf('{', end);
            }
            return text;
        }

        /// <summary>
        /// Removes the block running from "&lt;!-- section START --&gt;" through "&lt;!-- section
        /// END --&gt;" plus one following character, such as a line break. Text without a start
        /// marker comes back unchanged. A start without an end cuts everything from the start
        /// marker on.
        /// </summary>
        public static string ReplaceSection(string text, string section) {
            if (((text == null) 
                        || (section == null))) {
                return text;
            }
            int start = text.IndexOf(string.Format("<!-- {0} START -->", section));
            if ((start == -1)) {
                return text;
            }
            string endMarker = string.Format("<!-- {0} END -->", section);
            int end = text.IndexOf(endMarker, start);
            if ((end == -1)) {
                return text.Substring(0, start);
            }
            // Math.Min keeps the cut in range when the end marker is the last thing in the text.
            return (text.Substring(0, start) + text.Substring(Math.Min((end + endMarker.Length + 1), text.Length)));
        }

        /// <summary>
        /// Keeps a counter in the context's metadata and returns its next value as text: "1" on
        /// first use, then "2", "3" and so on. The stored value must be a boxed int, or the cast
        /// below throws.
        /// </summary>
        public static string NextInstanceId(SecureLicenseContext context) {
            if ((context == null)) {
                throw new ArgumentNullException("context");
            }
            object next;
            object current = context.Metadata["__TemplateInstanceId"];
            if ((current == null)) {
                next = 1;
            }
            else {
                int previous = ((int)(current));
                next = (previous + 1);
            }
            context.Metadata["__TemplateInstanceId"] = next;
            int id = ((int)(next));
            return id.ToString();
        }
    }
}
