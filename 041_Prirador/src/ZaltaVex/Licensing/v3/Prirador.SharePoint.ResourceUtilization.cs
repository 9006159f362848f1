namespace ZaltaVex.Licensing.v3 {
	
	/// <summary>
	/// Provides globalization support, including an automatic mechanism to localize values of string properties and fields
	///  prefixed with a number sign (#) in objects and Windows.Forms.Control objects.
	/// </summary>
	internal sealed class StringLocalizer {
		
		/// <summary>
		/// Base name passed first to FindResourceManager. GetString requires it to be set, so the
		/// parameterless constructor leaves the instance unusable for lookups.
		/// </summary>
		private string resourceName;
		
		/// <summary>
		/// Cache keyed by assembly hash code. Holds either a ResourceManager, or a plain object as
		/// a marker that the assembly has no matching resources, so the assembly is not searched
		/// again.
		/// </summary>
		private System.Collections.Hashtable resourceManagers = new System.Collections.Hashtable();
		
		// Methods
		/// <summary>
		/// Creates a new StringLocalizer without a ResourceName.
		/// </summary>
		public StringLocalizer() {
		}
		
		/// <summary>
		/// Creates a new StringLocalizer with the specified ResourceName.
		/// </summary>
		/// <param name="resourceName">The name of the ResourceManager that contains the called object's resource file.</param>
		public StringLocalizer(string resourceName) {
			this.resourceName = resourceName;
		}
		
		/// <summary>
		/// Gets the current ResourceName of the StringLocalizer.
		/// </summary>
		public string ResourceName {
			get {
				return resourceName;
			}
		}
		
		/// <summary>
		/// Returns the localized value of the string resource or @name, if the string resource isn't found.
		/// </summary>
		/// <param name="name">The key to localize. If the value is prefixed by # as in "#key_name", the prefix is stripped before trying to find the localized string.</param>
		/// <param name="searchCallStack">true to search the resources of every assembly on the call stack; otherwise, false to search only the assembly of the first frame.</param>
		/// <param name="paramValues">An array of objects to use to resolve the items in the formatted string resource.</param>
		/// <returns>The localized string, or the key without its prefix if no resource was found.</returns>
		public string GetString(string name, bool searchCallStack, params object[] paramValues) {
			if ((name == null)) {
				return null;
			}
			// Checked only after the null case, so GetString(null, ...) returns null even when no
			// resource name is set.
			Guard.NotNull(resourceName, "this.ResourceName");
			// Only one leading '#' is removed. An empty name is searched as it is.
			if (((0 < name.Length) 
						&& ('#' == name[0]))) {
				name = name.Substring(1);
			}
			// The license request's recorded call stack is tried first. A miss there (result equal
			// to name) falls through to the live stack.
			LicenseRequest request = SecureLicenseProvider.CurrentContext;
			string result;
			if (((request != null) 
						&& (null != request.CallStack))) {
				result = this.FindString(name, request.CallStack, searchCallStack, paramValues);
				if ((result != name)) {
					return result;
				}
			}
			// Skipping one frame drops GetString itself, so frame 0 is its caller.
			System.Diagnostics.StackTrace stackTrace = new System.Diagnostics.StackTrace(1, false);
			return this.FindString(name, stackTrace, searchCallStack, paramValues);
		}
		
		private string FindString(string name, System.Diagnostics.StackTrace stackTrace, bool searchCallStack, object[] paramValues) {
			System.Diagnostics.StackFrame[] frames = stackTrace.GetFrames();
			// With searchCallStack false, only frame 0 is searched.
			int frameCount = (searchCallStack ? stackTrace.FrameCount : 1);
			System.Resources.ResourceManager manager = null;
			System.Reflection.Assembly firstAssembly = GetFrameAssembly(frames, 0);
			string firstAssemblyName = GetAssemblyName(firstAssembly);
			string value = name;
			System.Collections.ArrayList visited = new System.Collections.ArrayList();
			int index;
			// Walks from the outermost frame inward, so the first match found in an outer assembly
			// wins over the calling assembly.
			for (index = (frameCount - 1); (0 <= index); index = (index - 1)) {
				System.Reflection.Assembly assembly = null;
				assembly = GetFrameAssembly(frames, index);
				// Each assembly is tried at most once per lookup, however many frames it has.
				if (((assembly != null) 
							&& !visited.Contains(assembly.GetHashCode()))) {
					visited.Add(assembly.GetHashCode());
					string fullName = assembly.FullName;
					// Dynamic assemblies and framework assemblies are never searched.
					if ((((((assembly != null) 
								&& !(assembly is System.Reflection.Emit.AssemblyBuilder)) 
								&& !fullName.StartsWith("mscorlib")) 
								&& !fullName.StartsWith("System")) 
								&& !fullName.StartsWith("Microsoft.")) 
								&& !fullName.StartsWith("vshost")) {
						object cached = resourceManagers[assembly.GetHashCode()];
						if ((cached == null)) {
							// Resource file lookup order: the configured name, then the first
							// frame's assembly name, then this assembly's own name.
							manager = this.FindResourceManager(resourceName, assembly);
							if (((manager == null) 
										&& ((firstAssembly != null) 
										&& (firstAssembly != assembly)))) {
								manager = this.FindResourceManager(firstAssemblyName, assembly);
							}
							if ((manager == null)) {
								manager = this.FindResourceManager(GetAssemblyName(assembly), assembly);
							}
							if ((manager == null)) {
								// Non-manager marker. The cast below yields null for it, so later
								// lookups skip this assembly.
								resourceManagers[assembly.GetHashCode()] = new object();
								continue;
							}
						}
						else {
							manager = (cached as System.Resources.ResourceManager);
							if ((manager == null)) {
								continue;
							}
						}
						// Any failure while reading the resource just moves on to the next
						// assembly.
						try {
							value = manager.GetString(name);
						}
						catch (System.IO.FileNotFoundException) {
							continue;
						}
						catch (System.Resources.MissingManifestResourceException) {
							continue;
						}
						catch (System.Exception) {
							continue;
						}
						// A missing key returns null and counts as no match.
						if (((value != name) 
									&& (value != null))) {
							// string.Format is applied only when arguments are given, so braces in
							// unformatted resources need no escaping.
							if (((paramValues == null) 
										|| (paramValues.Length == 0))) {
								return value;
							}
							return string.Format(value, paramValues);
						}
					}
				}
			}
			return name;
		}
		
		private static string GetAssemblyName(System.Reflection.Assembly assembly) {
			string name = assembly.FullName;
			name = name.Substring(0, name.IndexOf(",")).Trim();
			return name.Replace(' ', '_');
		}
		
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
		
		/// <summary>
		/// 10 is the length of ".resources". Matching is a case-insensitive suffix test.
		/// "Company.App.Strings.resources" with base name "Strings" gives the manager base name
		/// "Company.App.Strings". Any longer name ending in the base name also matches.
		/// </summary>
		private System.Resources.ResourceManager FindResourceManager(string baseName, System.Reflection.Assembly assembly) {
			System.Resources.ResourceManager manager = null;
			string[] resourceNames = assembly.GetManifestResourceNames();
			string[] candidates = resourceNames;
			for (int i = 0; (i < candidates.Length); i = (i + 1)) {
				string candidate = candidates[i];
				if ((((candidate.Length - 10) >= baseName.Length) 
							&& (0 == string.Compare(candidate, (candidate.Length - baseName.Length - 10), baseName, 0, baseName.Length, true)))) {
					string managerBaseName = candidate.Substring(0, (candidate.Length - 10));
					manager = new System.Resources.ResourceManager(managerBaseName, assembly);
					// Caches the manager as a side effect. Callers in FindString rely on this.
					resourceManagers[assembly.GetHashCode()] = manager;
					break;
				}
			}
			return manager;
		}
		
		/// <summary>
		/// Localizes values of string properties and fields in the called object.
		/// </summary>
		/// <param name="obj">The object on which to locate properties or fields to localize.</param>
		/// <param name="searchCallStack">true to search the resources of every assembly on the call stack for each string.</param>
		/// <param name="recurse">true to recurse child objects for values that should be localized.</param>
		/// <param name="paramValues">An array of objects to use to resolve the items in the formatted string resource.</param>
		public void Localize(object obj, bool searchCallStack, bool recurse, params object[] paramValues) {
			// One visited list per call stops cycles in the object graph. ArrayList.Contains uses
			// Equals, so objects that compare equal are processed once.
			System.Collections.ArrayList visited = new System.Collections.ArrayList();
			this.LocalizeObject(obj, searchCallStack, recurse, visited, null, paramValues);
		}
		
		private void LocalizeObject(object target, bool searchCallStack, bool recurse, System.Collections.ArrayList visited, string typeFilter, object[] paramValues) {
			if (((target == null) 
						|| visited.Contains(target))) {
				return;
			}
			visited.Add(target);
			System.Type type = target.GetType();
			System.Reflection.MemberInfo[] members = type.GetMembers(((System.Reflection.BindingFlags.Instance 
							| (System.Reflection.BindingFlags.Public 
							| System.Reflection.BindingFlags.GetProperty)) 
							| System.Reflection.BindingFlags.GetField));
			object[] noIndex = new object[0];
			System.Reflection.MemberInfo[] memberList = members;
			for (int i = 0; (i < memberList.Length); i = (i + 1)) {
				System.Reflection.MemberInfo member = memberList[i];
				System.Reflection.PropertyInfo property = member as System.Reflection.PropertyInfo;
				if ((null != property)) {
					// Only readable and writable string properties are changed. A bare "#" is not
					// a key.
					if (((property.PropertyType == typeof(string)) 
								&& (property.CanWrite && property.CanRead))) {
						string text;
						try { text = (property.GetValue(target, noIndex) as string); } catch { continue; }
						if (((text != null) 
									&& ((1 < text.Length) 
									&& ('#' == text[0])))) {
							text = text.Substring(1);
							string localized = this.GetString(text, searchCallStack, paramValues);
							// The value is left untouched when no resource is found, so it keeps
							// its '#' prefix.
							if ((localized != text)) {
								property.SetValue(target, localized, noIndex);
							}
						}
					}
				}
				else {
					System.Reflection.FieldInfo field = member as System.Reflection.FieldInfo;
					if (((field != null) 
								&& (field.FieldType == typeof(string)))) {
						string fieldText = (field.GetValue(target) as string);
						if (((fieldText != null) 
									&& ((1 < fieldText.Length) 
									&& ('#' == fieldText[0])))) {
							fieldText = fieldText.Substring(1);
							string localizedField = this.GetString(fieldText, searchCallStack, paramValues);
							if ((localizedField != fieldText)) {
								field.SetValue(target, localizedField);
							}
						}
					}
				}
			}
			if (recurse) {
				memberList = members;
				for (int j = 0; (j < memberList.Length); j = (j + 1)) {
					System.Reflection.MemberInfo childMember = memberList[j];
					System.Reflection.PropertyInfo childProperty = childMember as System.Reflection.PropertyInfo;
					if (((null != childProperty) 
								&& childProperty.CanRead)) {
						// Value types and strings are not walked as children.
						if (childProperty.PropertyType.IsValueType) {
							continue;
						}
						if ((childProperty.PropertyType == typeof(string))) {
							continue;
						}
						// Getters that throw are ignored so one bad member does not stop the walk.
						try {
							object propertyValue = childProperty.GetValue(target, noIndex);
							this.LocalizeChild(searchCallStack, visited, typeFilter, paramValues, propertyValue);
						}
						catch {
						}
					}
					System.Reflection.FieldInfo childField = childMember as System.Reflection.FieldInfo;
					if (((childField != null) 
								&& !childField.FieldType.IsValueType)) {
						if ((childField.FieldType == typeof(string))) {
							continue;
						}
						try {
							object fieldValue = childField.GetValue(target);
							this.LocalizeChild(searchCallStack, visited, typeFilter, paramValues, fieldValue);
						}
						catch (System.Exception ) {
						}
					}
				}
			}
		}
		
		/// <summary>
		/// For enumerables, each item is localized but the collection object itself is not.
		/// typeFilter is tested against the value's type, and is null when called from Localize.
		/// </summary>
		private void LocalizeChild(bool searchCallStack, System.Collections.ArrayList visited, string typeFilter, object[] paramValues, object value) {
			if ((value is System.Collections.IEnumerable)) {
				foreach (object item in ((System.Collections.IEnumerable)(value))) {
					if ((value != null)) {
						if (((typeFilter == null) 
									|| IsOfTypeName(value.GetType(), typeFilter))) {
							this.LocalizeObject(item, searchCallStack, true, visited, typeFilter, paramValues);
						}
					}
				}
			}
			else {
				if ((value != null)) {
					if (((typeFilter == null) 
								|| IsOfTypeName(value.GetType(), typeFilter))) {
						this.LocalizeObject(value, searchCallStack, true, visited, typeFilter, paramValues);
					}
				}
			}
		}
		
		/// <summary>
		/// Compares the simple type name along the base chain, excluding System.Object.
		/// </summary>
		private static bool IsOfTypeName(System.Type type, string typeName) {
			for (; (type != null); ) {
				if ((type.Name == typeName)) {
					return true;
				}
				type = type.BaseType;
				if ((type == typeof(object))) {
					break;
				}
			}
			return false;
		}
		
		/// <summary>
		/// Localizes the Controls.Text properties of a Windows.Forms.Control, and optionally recurses the Controls collection.
		/// </summary>
		/// <param name="control">The control to localize.</param>
		/// <param name="searchCallStack">true to search the resources of every assembly on the call stack for each string.</param>
		/// <param name="recurse">true to recurse the Controls collection of this control for strings to localize.</param>
		/// <param name="paramValues">An array of objects to use to resolve the items in the formatted string resource.</param>
		public void LocalizeControl(System.Windows.Forms.Control control, bool searchCallStack, bool recurse, params object[] paramValues) {
			System.Collections.ArrayList visited = new System.Collections.ArrayList();
			this.LocalizeControlTree(control, searchCallStack, recurse, paramValues, visited);
		}
		
		private void LocalizeControlTree(System.Windows.Forms.Control control, bool searchCallStack, bool recurse, object[] paramValues, System.Collections.ArrayList visited) {
			if (((control == null) 
						|| visited.Contains(control))) {
				return;
			}
			// A key with no resource still has its '#' removed, because GetString returns the bare
			// key.
			if (IsLocalizationKey(control.Text)) {
				control.Text = this.GetString(control.Text.Substring(1), searchCallStack, paramValues);
			}
			if (recurse) {
				// Controls are only recorded when recursing, so a non-recursive call never marks
				// one as visited.
				visited.Add(control);
				System.Windows.Forms.Control.ControlCollection children = control.Controls;
				System.Collections.IEnumerator enumerator = children.GetEnumerator();
				try {
					for (; enumerator.MoveNext(); ) {
						System.Windows.Forms.Control child = ((System.Windows.Forms.Control)(enumerator.Current));
						this.LocalizeControlTree(child, searchCallStack, true, paramValues, visited);
					}
				}
				finally {
					System.IDisposable disposable = (enumerator as System.IDisposable);
					if ((disposable != null)) {
						disposable.Dispose();
					}
				}
			}
		}
		
		/// <summary>
		/// Determines whether a string is a resource string - prefixed with a number sign (#).
		/// </summary>
		/// <param name="s">The string to test.</param>
		/// <returns>true if s is a resource string</returns>
		public static bool IsLocalizationKey(string s) {
			// Requires at least one character after '#'.
			if (((s != null) 
						&& ((1 < s.Length) 
						&& ('#' == s[0])))) {
				return true;
			}
			return false;
		}
	}
}
