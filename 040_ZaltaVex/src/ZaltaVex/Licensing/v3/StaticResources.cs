using System;
using System.Collections;
using System.Reflection;
using System.Resources;
using System.Diagnostics;
using System.Windows.Forms;

namespace ZaltaVex.Licensing.v3
{
	/// <summary>
	/// Localizes C# objects by reading embedded resources
	/// </summary>
	public sealed class StaticResources
	{
		private string _resourceName;
		private Hashtable _managers = new Hashtable();

		public StaticResources()
		{
		}

		public StaticResources(string resourceName)
		{
			_resourceName = resourceName;
		}

		/// <summary>
		/// Gets the resource name that is being used to search for resources.
		/// </summary>
		public string ResourceName
		{
			get
			{
				return _resourceName;
			}
		}

		/// <summary>
		/// Returns the text for the given string resource, stripping a leading #. 
		/// This will execute <see cref="String.Format(String,Object[])"/>
		/// on the resulting string if a non-null args parameter is supplied. You can
		/// have any number of optional parameters, which must be specified as {0}, {1},
		/// etc in the resource file string.
		/// </summary>
		/// <param name="name">the resource name</param>
		/// <param name="inherit">Determines whether this method should use stack 
		/// inheritance to determine the resource assembly or to only use the immediate
		/// parent assembly.</param>
		/// <param name="args">optional formatting arguments.</param>
		/// <returns>If found, the localized string; 
		/// otherwise, <c>name</c>.</returns>
		/// <exception cref="System.FormatException">The format of Format override's 
		/// format item failed or the index of a format item is out of range.</exception>
		public string GetString(string name, bool inherit, params object[] args)
		{
			// Strip the # just in case...
			if (name == null)
				return null;
			// A null name is returned as null before anything else, but a missing ResourceName
			// throws even for names that would not be found.
			Check.NotNull(_resourceName, "this.ResourceName");
			if (name == null) 
				throw new ArgumentNullException("name");
			if (name.Length > 0 && name[0] == '#')
				name = name.Substring(1);

			// First attempt to digg into the calling context for a license context
			// stack trace which will start searching after the Windows Forms 
			// components have been passed. If a match is not found this way we
			// try the normal calling assembly.
			SecureLicenseContext ctx = SecureLicenseManager.CurrentContext;
			// The license context's stack trace is tried first because it is captured further up
			// than this call; this process' own trace is the fallback.
			StackTrace trace;
			if (ctx != null && ctx.StackTrace != null)
			{
				string formatted = TryStackTrace(name, ctx.StackTrace, inherit, args);
				// An unchanged name means no assembly on that trace had a translation.
				if (name != formatted)
					return formatted;				
			}
			// OK, no context to digg into, so get this process' executing trace.
			trace = new StackTrace(1, false);
			return TryStackTrace(name, trace, inherit, args);
		}

		private string TryStackTrace(string name, StackTrace trace,
			bool inherit, object[] args)
		{
			StackFrame[] frames = trace.GetFrames();
			// Without inherit only the nearest frame outside this class (LocalizeObject/LocalizeControl) is searched.
			int first = 0;
			while (!inherit && frames != null && first < frames.Length - 1 && frames[first].GetMethod() != null
				&& frames[first].GetMethod().DeclaringType == typeof(StaticResources))
				first++;
			int count = inherit ? trace.FrameCount : first + 1;
			// Search up the stack to the specified depth and try to find a
			// supplied localized resource. We start with the outermost frame
			// and work our way back down.
			ResourceManager manager = null;
			// The nearest caller's assembly name is the second resource name tried in every other
			// assembly.
			Assembly baseAssembly = GetAssemblyFromStack(frames, 0);
			string baseAssemblyBame = GetAssemblyName(baseAssembly);
			string ret = name;
			// Each assembly is tried once even when it appears in many frames.
			ArrayList loadedAssemblyIds = new ArrayList();
			// Outermost frame first, so an outer assembly's translation wins over an inner one.
			for (int i = count - 1; i >= first; i--)
			{
				Assembly asm = null;
				asm = GetAssemblyFromStack(frames, i);
				if (asm == null || loadedAssemblyIds.Contains(asm.GetHashCode()))
					continue;
				loadedAssemblyIds.Add(asm.GetHashCode());
				string asmName = asm.FullName;
				// Framework, host and dynamic assemblies are never searched.
				if (asm == null || asm is System.Reflection.Emit.AssemblyBuilder
					|| asmName.StartsWith("mscorlib")
					|| asmName.StartsWith("System")
					|| asmName.StartsWith("Microsoft.")
					|| asmName.StartsWith("vshost"))
					continue;
				// Get a resource manager for this assembly...
				object o = _managers[asm.GetHashCode()];
				if (o == null)
				{
					// Resource names are tried in order: the configured name, the nearest caller's
					// assembly name, then this assembly's own name.
					manager = FindResourceManager(_resourceName, asm);
					if (manager == null)
					{
						// Try to find this same resource name with this assembly one level above...
						if (baseAssembly != null && baseAssembly != asm)
						{
							manager = FindResourceManager(baseAssemblyBame, asm);
						}
					}
					if (manager == null)
					{
						manager = FindResourceManager(GetAssemblyName(asm), asm);
					}
					if (manager == null)
					{
						// A plain object caches the miss so later calls skip this assembly without
						// scanning its manifest again.
						_managers[asm.GetHashCode()] = new Object();
						continue;
					}
				}
				else if ((manager = o as ResourceManager) == null)
				{
					continue;
				}
				// ...and feed it the resource name
				try
				{
					// A lookup that throws only skips this assembly; the search goes on to the
					// next frame.
					ret = manager.GetString(name);
				}
				catch (System.IO.FileNotFoundException)
				{
					continue;
				}
				catch (System.Resources.MissingManifestResourceException)
				{
					continue;
				}
				catch (Exception) { continue; }
				// The first assembly that returns a different, non-null text ends the search.
				if (ret != name && ret != null)
				{
					if (args == null || args.Length == 0)
						return ret;
					// Args are formatted only when at least one is given, so a braced resource
					// text without args is returned unchanged.
					return string.Format(ret, args);
				}
			}
			return name;
		}

		private static string GetAssemblyName(Assembly asm)
		{
			// The full name "My App, Version=..." becomes "My App", then "My_App", to match a
			// resource file name.
			string asmName = asm.FullName;
			asmName = asmName.Substring(0, asmName.IndexOf(',')).Trim();
			return asmName.Replace(' ', '_');
		}

		private static Assembly GetAssemblyFromStack(StackFrame[] frames, int index)
		{
			Assembly asm = null;
			try
			{
				asm = frames[index].GetMethod().DeclaringType.Assembly;
			}
			catch { }
			return asm;
		}

		private static Assembly GetFirstAssemblyNotMe(StackFrame[] frames, ref int index)
		{
			Assembly asm = null;
			Assembly our = Assembly.GetExecutingAssembly();
			while (index < frames.Length)
			{
				asm = GetAssemblyFromStack(frames, index);
				if (asm == null || asm == our)
				{
					index++;
					continue;
				}
				return asm;
			}

			return null;
		}

		private ResourceManager FindResourceManager(string resourceName, Assembly asm)
		{
			ResourceManager manager = null;
			string[] names = asm.GetManifestResourceNames();
			foreach (string baseName in names)
			{
				// The 10 is the length of ".resources"; the manifest name must be long enough to
				// end in resourceName plus that suffix.
				if (baseName.Length - 10 < resourceName.Length)
					continue;
				// Case-insensitive suffix match: "Foo.Strings.resources" matches "strings" and
				// yields base name "Foo.Strings".
				if (string.Compare(baseName, baseName.Length - resourceName.Length - 10,
					resourceName, 0, resourceName.Length, true) != 0)
					continue;
				manager = new ResourceManager(baseName.Substring(0, baseName.Length - 10),
					asm);
				// The first match is cached for this assembly and the scan stops.
				_managers[asm.GetHashCode()] = manager;
				break;
			}
			return manager;
		}

		/// <summary>
		/// Localizes an object's public properties of type <see cref="String"/> by searching
		/// realm for a resource string that matches the property's current value.
		/// </summary>
		/// <param name="root">the object to be localized.</param>
		/// <param name="inherit">Determines if this method should search inherited resources
		/// to find a match -- true -- or only search the immediate calling assembly.</param>
		/// <param name="includeChildren">determines if child objects at the first level
		/// only will also be localized</param>
		/// <param name="args">optional formatting arguments to <see cref="String.Format(String,Object[])"/></param>
		public void LocalizeObject(object root, bool inherit, bool includeChildren, params object[] args)
		{
			ArrayList stack = new ArrayList();
			LocalizeObjectInternal(root, inherit, includeChildren, stack, null, args);
		}

		private void LocalizeObjectInternal(object root, bool inherit, bool includeChildren, 
			ArrayList stack, string childType, object[] args)
		{
			// Objects already visited are skipped, which stops reference cycles.
			if (root == null || stack.Contains(root))
				return;
			stack.Add(root);
			MemberInfo[] members = root.GetType().GetMembers(BindingFlags.Instance|BindingFlags.Public|BindingFlags.GetField|BindingFlags.GetProperty);
			object[] emptyArgs = new object[] { };			
			foreach (MemberInfo member in members)
			{
				PropertyInfo pi;
				if ((pi = member as PropertyInfo) != null)
				{
					// Only strings that can be both read and written back are translated.
					if (pi.PropertyType == typeof(string) && pi.CanWrite && pi.CanRead)
					{
						string s;
						try { s = pi.GetValue(root, emptyArgs) as string; } catch { continue; }
						// A lone "#" is left alone; anything longer is treated as a resource key.
						if (s != null && s.Length > 1 && s[0] == '#')
						{
							string r = s.Substring(1);
							s = GetString(r, inherit, args);
							// The value is written back only when a translation was found.
							if (s != r)
							{
								pi.SetValue(root, s, emptyArgs);
							}
						}
					}
				}
				else
				{
					FieldInfo fi;
					if ((fi = member as FieldInfo) != null)
					{
						if (fi.FieldType == typeof(string))
						{
							string s = fi.GetValue(root) as string;
							if (s != null && s.Length > 1 && s[0] == '#')
							{
								string r = s.Substring(1);
								s = GetString(r, inherit, args);
								if (s != r)
								{
									fi.SetValue(root, s);
								}
							}
						}
					}
				}
			}
			if (includeChildren)
			{
				foreach (MemberInfo member in members)
				{
					PropertyInfo pi;
					if ((pi = member as PropertyInfo) != null && pi.CanRead)
					{
						// Value types and strings have no children to descend into.
						if (pi.PropertyType.IsValueType || pi.PropertyType == typeof(string))
							continue;
						try
						{
							object o = pi.GetValue(root, emptyArgs);
							LocalizeChild(inherit, stack, childType, args, o);
						}
						catch { }
					}
					FieldInfo fi;
					if ((fi = member as FieldInfo) != null)
					{
						if (fi.FieldType.IsValueType || fi.FieldType == typeof(string))
							continue;
						try
						{
							object o = fi.GetValue(root);
							LocalizeChild(inherit, stack, childType, args, o);
						}
						catch { }
					}
				}
			}						
		}

		private void LocalizeChild(bool inherit, ArrayList stack, string childType, object[] args, object child)
		{
			// For collections each element is localized in turn, with its own children included.
			if (child is IEnumerable)
			{
				foreach (object o in (IEnumerable)child)
				{
					if (child == null)
						continue;
					if (childType != null && !IsOfType(child.GetType(), childType))
						continue;
					LocalizeObjectInternal(o, inherit, true, stack, childType, args);
				}
			}
			else
			{
				if (child == null)
					return;
				if (childType != null && !IsOfType(child.GetType(), childType))
					return;
				LocalizeObjectInternal(child, inherit, true, stack, childType, args);
			}
		}

		/// <summary>
		/// Matches the simple type name of the type or any base class up to, but not including,
		/// object.
		/// </summary>
		private static bool IsOfType(Type type, string stringType)
		{
			while (type != null)
			{
				if (type.Name == stringType)
					return true;
				type = type.BaseType;
				if (type == typeof(object))
					break;
			}
			return false;
		}

		public void LocalizeControl(Control root, bool inherit, bool includeChildren, 
			params object[] args)
		{
			ArrayList stack = new ArrayList();
			LocalizeControl(root, inherit, includeChildren, args, stack);
		}

		private void LocalizeControl(Control root, bool inherit, bool includeChildren, object[] args, ArrayList stack)
		{
			if (root == null || stack.Contains(root))
				return;
			// Check this ctrl for # prefixed text
			if (IsAutoName(root.Text))
			{
				// Text is replaced even when no translation exists, so "#Title" becomes "Title".
				root.Text = GetString(root.Text.Substring(1), inherit, args);
			}
			if (includeChildren)
			{
				// The control is marked visited only when children are walked, since only then can
				// it be reached again.
				stack.Add(root);
				// Now dive into each child...
				foreach (Control child in root.Controls)
				{
					LocalizeControl(child, inherit, true, args, stack);
				}
			}
		}

		public static bool IsAutoName(string name)
		{
			if (name != null && name.Length > 1 && name[0] == '#')
				return true;
			return false;
		}
	}
}
