/*
 * Looks up localized strings for tokens written with a leading '#', choosing which assembly's
 * embedded resources to read by walking a call stack. GetString first tries the stack trace stored
 * on the current SecureLicenseContext, then the live stack. TryStackTrace maps each frame to its
 * assembly, finds a matching ResourceManager there and caches the result per assembly in
 * _managers. LocalizeObject and LocalizeControl walk object graphs or control trees, sending each
 * '#' token through GetString, and each call keeps its own visited list so no object is handled
 * twice.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Resources;
using System.Reflection;
using System.Reflection.Emit;
using System.Collections;
using System.Windows.Forms; // for localization

namespace ZaltaVex.Licensing.v3
{
    /// <summary>
    /// An instance holds one preferred resource name and a per-assembly cache, so reusing one
    /// instance avoids rescanning manifest resources on later lookups.
    /// </summary>
    internal sealed class StaticResources
    {
        #region Construction and Properties

        /// <summary>
        /// Tried first as the suffix of a manifest resource name; stays null when the default
        /// constructor is used.
        /// </summary>
        private string _resourceName;
        /// <summary>
        /// Keyed by the assembly's hash code; a value is either a ResourceManager or a bare object
        /// marking an assembly already found to have no matching resources.
        /// </summary>
        private Hashtable _managers = new Hashtable();

        /// <summary>
        /// Default constructor
        /// </summary>
        public StaticResources() { }

        /// <summary>
        /// Parameterized Constructor
        /// </summary>
        /// <param name="resourceName">The name of the resource file to load, without extension.</param>
        public StaticResources(string resourceName)
        {
            _resourceName = resourceName;
        }

        /// <summary>
        /// Gets the name of the resource used by this instance.
        /// </summary>
        public string ResourceName
        {
            get { return _resourceName; }
        }
        #endregion

        #region GetString

        /// <summary>
        /// Retrieves the specified string from the resource file.
        /// </summary>
        /// <param name="name">The token name of the string to retrieve from the resource file.
        /// Can contain an optional # prefix which will be stripped off.</param>
        /// <returns>The string resource, or if not found, the name.</returns>
        public string GetString(string name, bool inherit, params object[] args)
        {
            // A null token yields null, while a token that is not found yields the stripped token
            // itself.
            if (name == null) return null;
            Check.NotNull(_resourceName, "this.ResourceName");

            // Only one leading '#' is removed, so "##Title" is looked up as "#Title".
            if (name.Length > 0 && name[0] == '#') // strip off the special prefix
                name = name.Substring(1);

            // first try the stack trace of SecureLicenseManager to see if we know about our resources
            SecureLicenseContext ctx = SecureLicenseManager.CurrentContext;
            // The context's saved stack can show the licensed caller's assemblies even when the
            // live stack passes through other code.
            if (ctx != null && ctx.StackTrace != null)
            {
                string v = TryStackTrace(name, ctx.StackTrace, inherit, args);
                // A result that differs from the stripped name means some assembly supplied the
                // string; an equal result sends the search on to the live stack.
                if (v != name) return v;
            }

            // couldn't find our resources there - try the current stack trace
            StackTrace trace = new StackTrace(1, false);

            // try to find resource based on stack trace
            return TryStackTrace(name, trace, inherit, args);
        }

        private string TryStackTrace(string name, StackTrace trace, bool inherit, object[] args)
        {
            StackFrame[] frames = trace.GetFrames();
            // Without inherit only the nearest frame outside this class (LocalizeObject/LocalizeControl) is searched.
            int first = 0;
            while (!inherit && frames != null && first < frames.Length - 1 && frames[first].GetMethod() != null
                && frames[first].GetMethod().DeclaringType == typeof(StaticResources))
                first++;
            // Example: without inherit, if frames 0 and 1 belong to StaticResources and frame 2 is
            // the caller, first becomes 2 and count 3, so the loop runs only for i = 2; with
            // inherit first stays 0 and every frame is visited, starting from the last.
            int count = (!inherit) ? first + 1 : trace.FrameCount;
            ResourceManager rm = null;

            // The assembly of frame 0 gives startName, a second candidate resource name tried in
            // each other assembly on the stack.
            Assembly asmStart = GetAssemblyFromStack(frames, 0);
            string startName = GetAssemblyName(asmStart);

            string output = name;
            ArrayList attempted = new ArrayList();
            // With inherit, frames are tried from the outermost caller inward. The first assembly
            // that yields a string wins, so outer callers can override inner ones. Without
            // inherit, only the nearest frame outside this class is tried.
            for (int i = count - 1; i >= first; i--)
            {
                Assembly asm = null;

                asm = GetAssemblyFromStack(frames, i);
                if (asm == null) continue;
                // ignore assemblies where we've already tried, which is important when using -r:
                // or when .net uses different assemblies for producer/consumer
                if (attempted.Contains(asm.GetHashCode())) continue;
                attempted.Add(asm.GetHashCode());

                // ignore certain system assemblies
                string fullName = asm.FullName;
                // Dynamic assemblies built with Reflection.Emit are skipped along with framework
                // assemblies matched by name prefix; being a prefix test, it also skips any
                // assembly whose name merely starts with "System".
                if (asm == null || asm is AssemblyBuilder || fullName.StartsWith("mscorlib") ||
                    fullName.StartsWith("System") ||
                    fullName.StartsWith("Microsoft.") ||
                    fullName.StartsWith("vshost")) continue;

                // Cache lookup: null means this assembly has not been scanned yet.
                object m = _managers[asm.GetHashCode()];
                if (m == null)
                {
                    // attempt multiple possibilities of resource names
                    rm = FindResourceManager(_resourceName, asm);
                    // Candidate names are tried in order: the configured name, the starting
                    // assembly's short name, then this assembly's own short name.
                    if (rm == null && asmStart != null && asmStart != asm)
                        rm = FindResourceManager(startName, asm);
                    if (rm == null) rm = FindResourceManager(GetAssemblyName(asm), asm);
                    if (rm == null) 
                    {
                        // The sentinel stops later calls from rescanning an assembly that has no
                        // matching resources.
                        _managers[asm.GetHashCode()] = new object();
                        continue;
                    }
                }
                else
                {
                    // A cached sentinel fails this cast and the assembly is skipped.
                    rm = m as ResourceManager;
                    if (rm == null) continue;
                }

                // Any exception from the lookup is only written to debug output, and the next
                // frame's assembly is tried.
                try
                {
                    output = rm.GetString(name);
                }
                catch (FileNotFoundException ex)
                {
                    Debug.WriteLine(ex.ToString());
                    continue;
                }
                catch (global::System.Resources.MissingManifestResourceException ex)
                {
                    Debug.WriteLine(ex.ToString());
                    continue;
                }
                catch (Exception ex)
                {
                    Debug.WriteLine(ex.ToString());
                    continue;
                }
                // A null result, or one equal to the token, counts as not found, so the search
                // moves on to the next frame.
                if (output == name || output == null) continue;

                if (args == null || args.Length == 0) return output;

                // Example: a resource "Expires in {0} days" with args {5} returns "Expires in 5
                // days"; exceptions from string.Format are not caught here.
                return string.Format(output, args);
            }

            // Callers detect failure by comparing the result with the token they passed.
            return name; // could not find, just return token
        }

        private static string GetAssemblyName(Assembly asm)
        {
            string name = asm.FullName;
            name = name.Substring(0, name.IndexOf(','));
            name = name.Trim();
            return name.Replace(' ', '_');
        }

        private static Assembly GetAssemblyFromStack(StackFrame[] frames, int index)
        {
            // Any failure, such as an index out of range or a frame whose method has no declaring
            // type, ends in a null result, which callers skip.
            Assembly asm = null;
            try
            {
                StackFrame frame = frames[index];
                MethodBase method = frame.GetMethod();
                asm = method.DeclaringType.Assembly;
            }
            catch { Debug.WriteLine("Exception while searching stack trace in StaticResources."); }
            return asm;
        }

        /// <summary>
        /// Starting at index, steps past frames whose assembly is unknown or is the one holding
        /// this code, leaving index on the frame returned; returns null if no such frame remains.
        /// </summary>
        private static Assembly GetFirstAssemblyNotMe(StackFrame[] frames, ref int index)
        {
            Assembly asm = null;
            Assembly me = Assembly.GetExecutingAssembly();

            // find first assembly which isn't me
            while (index < frames.Length)
            {
                asm = GetAssemblyFromStack(frames, index);
                if (asm == null || asm == me)
                {
                    index++;
                    continue;
                }
                else
                    return asm;
            }

            return null;
        }

        private ResourceManager FindResourceManager(string resourceName, Assembly asm)
        {
            ResourceManager rm = null;

            string name, baseName;

            foreach (string n in asm.GetManifestResourceNames())
            {
                name = n;
                // Example: for resourceName "Strings" (7 chars) and manifest name
                // "App.Strings.resources" (21 chars), the case-insensitive compare starts at 21 -
                // 7 - 10 = 4 and matches "Strings", and baseName becomes "App.Strings".
                if (name.Length - 10 < resourceName.Length) continue;

                if (string.Compare(name,
                    name.Length - resourceName.Length - 10,
                    resourceName, 0, resourceName.Length, true) == 0)
                {
                    baseName = name.Substring(0, name.Length - 10);
                    rm = new ResourceManager(baseName, asm);
                    // The manager is cached under the assembly whichever candidate name found it,
                    // so later calls reuse it without trying the names again.
                    _managers[asm.GetHashCode()] = rm;
                    break;
                }
            }
            return rm;
        }

        #endregion

        #region LocalizeObject

        /// <summary>
        /// Localizes the content of an object.
        /// </summary>
        public void LocalizeObject(object root, bool inherit, bool includeChildren, params object[] args)
        {
            ArrayList stack = new ArrayList();
            // LocalizeObject passes a null type filter, so every reachable child is eligible.
            LocalizeObjectInternal(root, inherit, includeChildren, stack, null, args);
        }

        private void LocalizeObjectInternal(object root, bool inherit, bool includeChildren, ArrayList stack, string childType, object[] args)
        {
            // The visited list stops cycles between objects that refer to each other from
            // recursing without end.
            if (root == null || stack.Contains(root)) return;

            stack.Add(root);

            // find properties
            Type type = root.GetType();

            // Get all public properties and set them to local resource strings
            MemberInfo[] list = type.GetMembers(BindingFlags.Public | BindingFlags.Instance | BindingFlags.GetProperty | BindingFlags.GetField);
            // Empty argument array used to read and write properties that take no index.
            object[] index = new object[0];

            foreach (MemberInfo prop in list)
            {
                PropertyInfo pi = prop as PropertyInfo;
                if (pi != null)
                {
                    if (pi.PropertyType != typeof(string)) continue;
                    // Only plain read-write string properties are rewritten; indexers are left
                    // alone.
                    if (!pi.CanWrite || !pi.CanRead || pi.GetIndexParameters().Length > 0) continue;

                    string v;
                    // A getter that throws just causes the property to be skipped.
                    try { v = pi.GetValue(root, index) as string; } catch { continue; }
                    if (v == null || v.Length <= 1 || v[0] != '#') continue;

                    string n = v.Substring(1);
                    v = GetString(n, inherit, args);
                    // Unresolved tokens keep their '#', so a later call can still resolve them.
                    if (v == n) continue;

                    pi.SetValue(root, v, index);
                }
                else
                {
                    FieldInfo fi = prop as FieldInfo;
                    if (fi != null)
                    {
                        if (fi.FieldType != typeof(string)) continue;

                        string v = fi.GetValue(root) as string;
                        if (v == null || v.Length <= 1 || v[0] != '#') continue;

                        string n = v.Substring(1);
                        v = GetString(n, inherit, args);
                        if (v == n) continue;

                        fi.SetValue(root, v);
                    }
                }
            }
            
            // Children are visited only after all of this object's own strings are done, and the
            // same member list is reused.
            if (includeChildren)
            {
                foreach (MemberInfo prop in list)
                {
                    PropertyInfo pi = prop as PropertyInfo;
                    if (pi != null && pi.CanRead)
                    {
                        // Value types and strings hold no nested objects worth walking.
                        if (pi.PropertyType.IsValueType || pi.PropertyType == typeof(string)) continue;

                        try
                        {
                            object child = pi.GetValue(root, index);
                            // Exceptions thrown while reading the member or localizing its value
                            // are ignored, so one bad member does not stop the rest.
                            LocalizeChild(inherit, stack, childType, args, child);
                        }
                        catch { } // ignore exceptions from reading properties
                    }

                    FieldInfo fi = prop as FieldInfo;
                    if (fi != null)
                    {
                        if (fi.FieldType.IsValueType || fi.FieldType == typeof(string)) continue;

                        try
                        {
                            object child = fi.GetValue(root);

                            LocalizeChild(inherit, stack, childType, args, child);
                        }
                        catch { } // ignore exceptions from reading fields
                    }
                }
            }
        }

        private void LocalizeChild(bool inherit, ArrayList stack, string childType, object[] args, object child)
        {
            // A collection itself is not localized; each of its elements is, always with
            // includeChildren on.
            if (child is IEnumerable)
            {
                foreach (object sub in (IEnumerable)child)
                {
                    if (child != null && (childType == null || IsOfType(child.GetType(), childType)))
                    {
                        LocalizeObjectInternal(sub, inherit, true, stack, childType, args);
                    }
                }
            }
            else
            {
                if (child != null && (childType == null || IsOfType(child.GetType(), childType)))
                {
                    LocalizeObjectInternal(child, inherit, true, stack, childType, args);
                }
            }
        }

        /// <summary>
        /// Matches by simple type name up the base-type chain, without testing object itself unless
        /// passed directly. Example: for a Button and "Control", Button and ButtonBase fail and
        /// Control matches.
        /// </summary>
        private static bool IsOfType(Type type, string stringType)
        {
            while (type != null)
            {
                if (type.Name == stringType) return true;

                type = type.BaseType;
                if (type == typeof(object)) break;
            }

            return false;
        }

        #endregion

        #region LocalizeControl

        /// <summary>
        /// Localizes the strings of a Control, including its child controls.
        /// This is a special version of LocalizeObject that knows about Control.Controls.
        /// </summary>
        public void LocalizeControl(Control root, bool inherit, bool includeChildren, params object[] args)
        {
            ArrayList stack = new ArrayList();
            LocalizeControl(root, inherit, includeChildren, args, stack);
        }

        private void LocalizeControl(Control root, bool inherit, bool includeChildren, object[] args, ArrayList stack)
        {
            if (root == null || stack.Contains(root)) return;

            // Unlike LocalizeObject, Text is replaced even when the lookup fails, leaving the
            // token without its '#'.
            if (IsAutoName(root.Text)) root.Text = GetString(root.Text.Substring(1), inherit, args);

            LicenseCodeTextBox ext = root as LicenseCodeTextBox;
            // LicenseCodeTextBox also carries a Prompt string that is localized the same way.
            if (ext != null && IsAutoName(ext.Prompt)) ext.Prompt = GetString(ext.Prompt.Substring(1), inherit, args);

            if (includeChildren)
            {
                // The control is marked visited only when descending, since without children there
                // is no recursion to guard.
                stack.Add(root);
                foreach (Control c in root.Controls)
                    LocalizeControl(c, inherit, true, args, stack);
            }
        }

        #endregion

        // utility function
        public static bool IsAutoName(string name)
        {
            // A lone "#" is not a token; at least one character must follow it.
            if (name != null && name.Length > 1 && name[0] == '#') return true;
            return false;
        }
    }
}
