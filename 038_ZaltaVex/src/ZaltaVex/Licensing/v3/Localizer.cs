/*
 * Resolves string keys to localized text by searching the ResourceManagers of the assemblies found
 * on a call stack, and applies that lookup to '#'-prefixed strings in object graphs and in Windows
 * Forms control trees. GetString strips the '#', tries the stack trace held by
 * LicenseValidator.bin first and otherwise the caller's own stack, and hands each trace to
 * LookupString. LookupString finds a manager per assembly through FindResourceManager. Both share
 * the resourceManagers cache for the lifetime of the instance. LocalizeObject and LocalizeControl
 * walk their graphs, keep a list of visited nodes to stop on cycles, and route every key through
 * GetString.
 */
namespace ZaltaVex.Licensing.v3 {
  using ZaltaVex.Licensing.v3;
  using System;
  using System.ComponentModel;
  using System.Reflection;
  using System.Reflection.Emit;
  using System.Resources;
  using System.Collections;
  using System.Collections.Generic;
  using System.Diagnostics;
  using System.Windows.Forms;
  internal sealed class Localizer {
    /// <summary>
    /// First resource name tried in each assembly; it stays null when the parameterless constructor
    /// is used.
    /// </summary>
    private string baseResourceName;
    /// <summary>
    /// Keyed by assembly.GetHashCode(); a value is either a ResourceManager or a plain object
    /// marking an assembly where no manager was found, so its manifest is never scanned again. It
    /// is filled by LookupString and FindResourceManager and is never cleared.
    /// </summary>
    private System.Collections.Hashtable resourceManagers = new System.Collections.Hashtable();

    public Localizer() { }

    /// <summary>
    /// Initializes the localizer with a particular resource name. 
    /// </summary>
    /// <param name="resourceName"></param>
    public Localizer(string resourceName) {
      baseResourceName = resourceName;
    }

    /// <summary>
    /// The name of the resource on the assembly used when looking up strings 
    /// </summary>
    public string ResourceName {
            get { return baseResourceName; }
    }

    /// <summary>
    /// Returns the first localized string resource that matches the provided name, or the name value if not found
    /// </summary>
    /// <param name="name">The name of the string resource to find</param>
    /// <returns></returns>
    public string GetString(string name, bool searchAllFrames, params object[] args) {
      if (name == null) {
        return null;
      }

      ArgumentChecker.aly(baseResourceName, "this.ResourceName");

      // Stripping one leading '#' makes "#Title" and "Title" look up the same key.
      if (name.Length > 0 && name[0] == '#') name = name.Substring(1);

      // A result equal to name means nothing matched on that trace, so the lookup falls through to
      // the current stack.
      LicenseContext context = LicenseValidator.bin;
      if (context != null && context.y_ != null) {
        string result = LookupString(name, context.y_, searchAllFrames, args);
        if (result != name) return result;
      }

      // Skipping one frame makes frame 0 the method that called GetString.
      StackTrace st = new System.Diagnostics.StackTrace(1, false);
      return LookupString(name, st, searchAllFrames, args);
    }

    /// <summary>
    /// Returns the first non-null resource value that differs from name, formatted with args when
    /// any are given. Returns name itself when nothing matches, which is how GetString detects a
    /// miss.
    /// </summary>
    private string LookupString(string name, System.Diagnostics.StackTrace trace, bool searchAllFrames, object[] args) {
      System.Diagnostics.StackFrame[] frames = trace.GetFrames();
      // Without searchAllFrames only frame 0, the immediate caller, is searched.
      int frameCount = (!searchAllFrames) ? 1 : trace.FrameCount;
      System.Resources.ResourceManager manager = null;
      // The short name of frame 0's assembly becomes a second resource name tried in the other
      // assemblies on the stack.
      Assembly firstAssembly = GetFrameAssembly(frames, 0);
      string resourceName = GetAssemblyResourceName(firstAssembly);
      string retVal = name;
      System.Collections.ArrayList alreadyChecked = new ArrayList();

      // The walk runs from the outermost frame down to frame 0 and stops at the first hit, so an
      // assembly higher up the stack wins over the immediate caller.
      for (int i = frameCount - 1; i >= 0; i--) {
        Assembly assembly = null;
        assembly = GetFrameAssembly(frames, i);
        if (assembly == null) { continue; }
        // Each assembly is tried once, even when many frames belong to it.
        if (alreadyChecked.Contains(assembly.GetHashCode())) { continue; }
        alreadyChecked.Add(assembly.GetHashCode());
        string fullName = assembly.FullName;
        // Dynamic assemblies and assemblies whose full name starts with the listed framework or
        // host prefixes are never searched.
        if (assembly is AssemblyBuilder) { continue; }
        if (fullName.StartsWith("mscorlib") || fullName.StartsWith("System") ||
          fullName.StartsWith("Microsoft.") || fullName.StartsWith("vshost")) { continue; }
        object cached = resourceManagers[assembly.GetHashCode()];

        if (cached != null) {
          manager = cached as ResourceManager;
          if (manager == null) { continue; }
        } else {
          manager = this.FindResourceManager(baseResourceName, assembly);
          // Resource names are tried in order: baseResourceName, then the name of frame 0's
          // assembly, then the assembly's own short name. The first manager found is cached for
          // the assembly and reused for all later keys.
          if (manager == null && firstAssembly != null && firstAssembly != assembly) { manager = this.FindResourceManager(resourceName, assembly); }
          if (manager == null) { manager = this.FindResourceManager(GetAssemblyResourceName(assembly), assembly); }
          if (manager == null) { resourceManagers[assembly.GetHashCode()] = new object(); continue; }
        }

        // Any exception while reading the resource moves on to the next assembly instead of
        // failing the lookup.
        try {
          retVal = manager.GetString(name);
        } catch (System.IO.FileNotFoundException) {
          continue;
        } catch (System.Resources.MissingManifestResourceException) {
          continue;
        } catch (Exception) {
          continue;
        }
        if (retVal == name || retVal == null) { continue; }
        if (args == null || args.Length == 0) { return retVal; }
        return String.Format(retVal, args);
      }
      return name;
    }

    private static string GetAssemblyResourceName(Assembly assembly) {
      string resourceName = assembly.FullName;
      resourceName = resourceName.Substring(0, resourceName.IndexOf(',')).Trim();
      return resourceName.Replace(' ', '_');
    }

    /// <summary>
    /// Any failure yields null: a bad index, a missing method or a missing declaring type. Callers
    /// skip null assemblies.
    /// </summary>
    private static Assembly GetFrameAssembly(System.Diagnostics.StackFrame[] frames, int index) {
      Assembly assembly = null;
      try {
        System.Diagnostics.StackFrame frame = frames[index];
        System.Reflection.MethodBase mb = frame.GetMethod();
        assembly = mb.DeclaringType.Assembly;
      } catch {
      }
      return assembly;
    }

    /// <summary>
    /// Advances frameOffset past frames whose assembly is null or is the executing assembly. It
    /// returns the first other assembly and leaves frameOffset on its frame, or returns null once
    /// the frames run out.
    /// </summary>
    private static Assembly GetCallingAssembly(System.Diagnostics.StackFrame[] frames, ref int frameOffset) {
      Assembly caller = null;
      Assembly l_this = System.Reflection.Assembly.GetExecutingAssembly();
      while (frameOffset < frames.Length) {
        caller = GetFrameAssembly(frames, frameOffset);
        if (caller == null || caller == l_this) {
          frameOffset++;
        } else {
          return caller;
        }
      }
      return null;
    }

    private System.Resources.ResourceManager FindResourceManager(string resourceName, Assembly assembly) {
      ResourceManager manager = null;
      string baseName;
      foreach (string manifestName in assembly.GetManifestResourceNames()) {
        // Matching is case-insensitive and ignores the last 10 characters of the manifest name.
        // Example: for resourceName "Strings" (7 chars) and a 30-character manifest name,
        // characters 13 to 19 must equal "Strings", and the first 20 characters become the base
        // name.
        if (manifestName.Length - 10 >= resourceName.Length && string.Compare(manifestName, manifestName.Length - resourceName.Length - 10, resourceName, 0, resourceName.Length, true) == 0) {
          baseName = manifestName.Substring(0, manifestName.Length - 10);
          manager = new ResourceManager(baseName, assembly);
          // A successful find also fills the cache, so LookupString reuses this manager for the
          // assembly.
          resourceManagers[assembly.GetHashCode()] = manager;
          break;
        }
      }
      return manager;
    }

    /// <summary>
    /// fromResources is passed on to GetString as searchAllFrames. typeName starts as null, so
    /// every child object is accepted.
    /// </summary>
    public void LocalizeObject(object target, bool fromResources, bool recurse, params object[] args) {
      System.Collections.ArrayList objectsSeen = new ArrayList();
      this.LocalizeObjectMembers(target, fromResources, recurse, objectsSeen, null, args);
    }

    private void LocalizeObjectMembers(object target, bool fromResources, bool recurse, System.Collections.ArrayList objectsSeen, string typeName, object[] args) {
      // ArrayList.Contains compares with Equals, so an object equal to one already seen is skipped
      // as well.
      if (target == null || objectsSeen.Contains(target)) return;
      objectsSeen.Add(target);
      Type targetType = target.GetType();
      MemberInfo[] members = targetType.GetMembers(BindingFlags.Public | BindingFlags.Instance | BindingFlags.GetProperty | BindingFlags.GetField);
      object[] noIndex = new object[0];
      
      foreach (MemberInfo member in members) {
        
        //read properties
        PropertyInfo property = member as PropertyInfo;
        if (property != null) {
          // Only strings that are both readable and writable are replaced. A getter that throws
          // makes the loop skip the property.
          if (property.PropertyType == typeof(string) && property.CanWrite && property.CanRead) {
            string value;
            try { value = property.GetValue(target, noIndex) as string; } catch { continue; }
            if (value != null && (value.Length > 1) && value[0] == '#') {
              string key = value.Substring(1);
              value = GetString(key, fromResources, args);
              // GetString returns the key unchanged on a miss, so an unresolved "#Title" is left
              // as it was.
              if (value != key) {
                property.SetValue(target, value, noIndex);
              }
            }
          }
        } else {
          //check fields
          FieldInfo field = member as FieldInfo;
          if (field != null && field.FieldType == typeof(string)) {
            string value = field.GetValue(target) as string;
            if (value != null && (value.Length > 1) && value[0] == '#') {
              string key = value.Substring(1);
              value = GetString(key, fromResources, args);
              if (value != key) {
                field.SetValue(target, value);
              }
            }
          }
        }
      }

      // The second pass descends into reference-typed members only after the object's own strings
      // are done.
      if (!recurse) { return; }

      //read all the properties and fields again to localize the objects they reference
      foreach (MemberInfo member in members) {
        
        PropertyInfo property = member as PropertyInfo;
        if (property != null && property.CanRead) {
          if (property.PropertyType.IsValueType ||
            property.PropertyType == typeof(string)) { continue; }
          try {
            object child = property.GetValue(target, noIndex);
            this.LocalizeChild(fromResources, objectsSeen, typeName, args, child);
          } catch {
          }
        } else {
          FieldInfo field = member as FieldInfo;
          if (field != null && (false == field.FieldType.IsValueType) && field.FieldType != typeof(string)) {
            try {
              object child = field.GetValue(target);
              this.LocalizeChild(fromResources, objectsSeen, typeName, args, child);
            } catch {
            }
          }
        }
      }
    }

    /// <summary>
    /// For an enumerable child, each element is localized, but the typeName test is applied to the
    /// child's own type, not to the element's type.
    /// </summary>
    private void LocalizeChild(bool fromResources, System.Collections.ArrayList objectsSeen, string typeName, object[] args, object child) {
      if (child is IEnumerable) {
        foreach (object target in (System.Collections.IEnumerable)child) {
          if (child != null) {
            if (typeName == null || IsOfTypeName(child.GetType(), typeName)) {
              this.LocalizeObjectMembers(target, fromResources, true, objectsSeen, typeName, args);
            }
          }
        }
      } else {
        if (child != null) {
          if (typeName == null || IsOfTypeName(child.GetType(), typeName)) {
            this.LocalizeObjectMembers(child, fromResources, true, objectsSeen, typeName, args);
          }
        }
      }
    }

    /// <summary>
    /// Matches on the simple type name, walking base classes. The walk stops before object is
    /// reached through BaseType, so for C : B : object only "C" and "B" are checked.
    /// </summary>
    private static bool IsOfTypeName(Type type, string typeName) {
      while (type != (Type)null) {
        if (type.Name == typeName) {
          return true;
        }
        type = type.BaseType;
        if (type == typeof(object)) {
          break;
        }
      }
      return false;
    }


    /// <summary>
    /// Localizes the Text of the control and, if enabled, of its child controls 
    /// when it starts with a '#' character. 
    /// </summary>
    /// <param name="ctrl"></param>
    /// <param name="fromResources"></param>
    /// <param name="checkChildControls"></param>
    public void LocalizeControl(System.Windows.Forms.Control ctrl, bool fromResources, bool checkChildControls, params object[] args) {
      System.Collections.ArrayList controlsSeen = new ArrayList();
      this.LocalizeControlTree(ctrl, fromResources, checkChildControls, args, controlsSeen);
    }
    private void LocalizeControlTree(System.Windows.Forms.Control ctrl, bool fromResources, bool checkChildControls, object[] args, System.Collections.ArrayList controlsSeen) {
      if (ctrl == null) { return; }
      if (controlsSeen.Contains(ctrl)) { return; }
      // Unlike LocalizeObject, Text is always assigned, so on a miss "#Title" becomes "Title".
      if (IsLocalizationKey(ctrl.Text)) { ctrl.Text = GetString(ctrl.Text.Substring(1), fromResources, args); }

      if (checkChildControls) {
        // Controls are recorded as seen only when children are visited, since cycles can only
        // arise then.
        controlsSeen.Add(ctrl);
        foreach (Control child in ctrl.Controls) {
          this.LocalizeControlTree(child, fromResources, true, args, controlsSeen);
        }
      }
    }
    /// <summary>
    /// A lone "#" is not a key; at least one character must follow it.
    /// </summary>
    public static bool IsLocalizationKey(string text) {
      if (text != null && text.Length > 1 && text[0] == '#') {
        return true;
      } else {
        return false;
      }
    }
  }
}
