namespace ZaltaVex.Licensing.v3 {
    /// <summary>
    /// Static helpers for argument validation, caller checks and strong name verification.
    /// </summary>
    internal class SecurityGuard {
        /// <summary>
        /// Validates that an object is not null.
        /// </summary>
        /// <param name="value">The object to validate.</param>
        /// <param name="argumentName">The name of the argument.</param>
        /// <param name="exceptionMessage">The message of the exception if the object is null.</param>
        public static void ThrowIfNullWithMessage(object value, string argumentName, string exceptionMessage) {
            if (value == null) {
                throw new System.ArgumentNullException(argumentName, exceptionMessage);
            }
        }

        /// <summary>
        /// Validates that an object is not null.
        /// </summary>
        /// <param name="value">The object to validate.</param>
        /// <param name="argumentName">The name of the argument.</param>
        public static void ThrowIfNull(object value, string argumentName) {
            ThrowIfNullWithMessage(value, argumentName, null);
        }

        /// <summary>
        /// Validates that a string is not null or empty.
        /// </summary>
        /// <param name="value">The string to validate.</param>
        /// <param name="argumentName">The name of the argument.</param>
        /// <param name="exceptionMessage">The message of the exception if the string is null or empty.</param>
        public static void ThrowIfNullOrEmptyWithMessage(string value, string argumentName, string exceptionMessage) {
            // An empty string raises ArgumentNullException as well, not ArgumentException, so
            // callers catch one exception type for both cases.
            if (value == null || value.Length == 0) {
                throw new System.ArgumentNullException(argumentName, exceptionMessage);
            }
        }

        /// <summary>
        /// Validates that a string is not null or empty.
        /// </summary>
        /// <param name="value">The string to validate.</param>
        /// <param name="argumentName">The name of the argument.</param>
        public static void ThrowIfNullOrEmpty(string value, string argumentName) {
            ThrowIfNullOrEmptyWithMessage(value, argumentName, null);
        }

        /// <summary>
        /// Validates that a value is greater than another value of the same number type.
        /// </summary>
        /// <param name="value">The value to validate.</param>
        /// <param name="minValue">The minimum allowed value.</param>
        /// <param name="argumentName">The name of the argument.</param>
        public static void ThrowIfNotGreaterThan(int value, int minValue, string argumentName) {
            if (value > minValue) {
                return;
            }
            // A value equal to minValue also fails, because the bound is exclusive. For example,
            // with minValue 0 the value 0 throws and 1 passes.
            throw new System.ArgumentOutOfRangeException(argumentName, (object)value, (string)null);
        }

        /// <summary>
        /// Validates that a value is greater or equal than another value of the same number type.
        /// </summary>
        /// <param name="value">The value to validate.</param>
        /// <param name="minValue">The minimum allowed value.</param>
        /// <param name="argumentName">The name of the argument.</param>
        public static void ThrowIfLessThan(int value, int minValue, string argumentName) {
            // The bound is inclusive, so a value equal to minValue passes.
            if (value >= minValue) {
                return;
            }
            throw new System.ArgumentOutOfRangeException(argumentName, (object)value, (string)null);
        }

        /// <summary>
        /// Validates that a value is less than another value of the same number type.
        /// </summary>
        /// <param name="value">The value to validate.</param>
        /// <param name="maxValue">The maximum allowed value.</param>
        /// <param name="argumentName">The name of the argument.</param>
        public static void ThrowIfNotLessThan(int value, int maxValue, string argumentName) {
            // The bound is exclusive. With maxValue 10, the value 10 throws and 9 passes.
            if (value < maxValue) {
                return;
            }
            throw new System.ArgumentOutOfRangeException(argumentName, (object)value, (string)null);
        }

        /// <summary>
        /// Validates that a value is less than or equal than another value of the same number type.
        /// </summary>
        /// <param name="value">The value to validate.</param>
        /// <param name="maxValue">The maximum allowed value.</param>
        /// <param name="argumentName">The name of the argument.</param>
        public static void ThrowIfGreaterThan(int value, int maxValue, string argumentName) {
            // The bound is inclusive, so a value equal to maxValue passes.
            if (value <= maxValue) {
                return;
            }
            throw new System.ArgumentOutOfRangeException(argumentName, (object)value, (string)null);
        }

        /// <summary>
        /// The function is exported from the runtime shim and takes a Unicode path. It is
        /// marshalled as a wide string to match.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("mscoree", EntryPoint = "StrongNameSignatureVerification", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern int VerifyStrongNameSignature([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] string filePath, [System.Runtime.InteropServices.In] int forceVerification, out int wasVerified);

        /// <summary>
        /// The private constructor keeps this class from being created, so it is used only through
        /// its static members.
        /// </summary>
        private SecurityGuard() {
        }

        /// <summary>
        /// Checks the calling method against a specific <see cref="System.Type"/> to see if it has permission to use License Library methods.
        /// </summary>
        /// <param name="type">The <see cref="System.Type"/> from which the calling method should have been called from.</param>
        /// <returns>Returns true if the calling method is assignable from the specified <see cref="System.Type"/>, otherwise false.</returns>
        public static bool IsCallerAssignableTo(System.Type type) {
            System.Reflection.MethodBase lAssert;
            // The stack trace skips this method's own frame. Any remaining frames from this class
            // are skipped again by GetCallingMethod, so wrappers inside this class do not change
            // the result.
            System.Reflection.MethodBase lCallingMethod = GetCallingMethod(new System.Diagnostics.StackTrace(1, false), out lAssert);
            if (lAssert == null || lAssert.DeclaringType == null || lCallingMethod == null || lCallingMethod.DeclaringType == null)
                return false;

            // The caller passes when its declaring type can be assigned to the given type, which
            // includes the type itself, its subclasses and its implementers.
            return type.IsAssignableFrom(lCallingMethod.DeclaringType);
        }

        /// <summary>
        /// Checks the calling method to see if they have permission to use License Library methods.
        /// </summary>
        /// <returns>Returns true if the calling method is assignable to the declaring type of the checked method, otherwise false.</returns>
        public static bool IsCallerOfDeclaringType() {
            System.Reflection.MethodBase lAssert;
            System.Reflection.MethodBase lCallingMethod = GetCallingMethod(new System.Diagnostics.StackTrace(1, false), out lAssert);
            if (lAssert == null || lAssert.DeclaringType == null || lCallingMethod == null || lCallingMethod.DeclaringType == null)
                return false;

            // The method that called into this class must itself be declared in the caller's type
            // or one of its base types or interfaces. A derived type calling a base method passes,
            // while an unrelated type fails.
            return lAssert.DeclaringType.IsAssignableFrom(lCallingMethod.DeclaringType);
        }

        /// <summary>
        /// Checks the calling method against a specific <see cref="System.Reflection.Assembly"/> to see if it has permission to use License Library methods.
        /// </summary>
        /// <param name="assembly">The <see cref="System.Reflection.Assembly"/> from which the calling method should have been called from.</param>
        /// <returns>Returns true if the calling method belongs to the specified <see cref="System.Reflection.Assembly"/>, otherwise false.</returns>
        public static bool IsCallerInAssembly(System.Reflection.Assembly assembly) {
            System.Reflection.MethodBase lAssert;
            System.Reflection.MethodBase lCallingMethod = GetCallingMethod(new System.Diagnostics.StackTrace(1, false), out lAssert);
            if (lAssert == null || lAssert.DeclaringType == null || lCallingMethod == null || lCallingMethod.DeclaringType == null)
                return false;

            // The assembly is compared by reference with the assembly of the caller's reflected
            // type, so an assembly loaded twice into separate contexts does not match.
            if (assembly != lCallingMethod.ReflectedType.Assembly)
                return false;

            return true;
        }

        /// <summary>
        /// Checks the calling method to see if they have permission to use License Library methods.
        /// </summary>
        /// <returns>Returns true if the calling method belongs to the calling <see cref="System.Reflection.Assembly"/>, otherwise false.</returns>
        public static bool IsCallerInCallingAssembly() {
            // GetCallingAssembly here gives the assembly that called this method. That assembly is
            // then compared with the assembly of whoever called into it.
            return SecurityGuard.IsCallerInAssembly(System.Reflection.Assembly.GetCallingAssembly());
        }

        /// <summary>
        /// Retrieves the calling method by walking the stack.
        /// </summary>
        /// <param name="stackTrace">The <see cref="System.Diagnostics.StackTrace"/> that will be walked to retrieve the calling
        /// method.</param>
        /// <param name="assert">Receives the first method on the stack that is not declared in this class.</param>
        /// <returns>A <see cref="System.Reflection.MethodBase"/> representing the calling method.</returns>
        private static System.Reflection.MethodBase GetCallingMethod(System.Diagnostics.StackTrace stackTrace, out System.Reflection.MethodBase assert) {
            int lFrameIndex = 0;
            assert = null;
            System.Diagnostics.StackFrame lFrame = null;

            // Walk from the innermost frame outward past every frame declared in this class. The
            // first method from any other type is the one whose caller is checked.
            for (; lFrameIndex < stackTrace.FrameCount; lFrameIndex++) {
                lFrame = stackTrace.GetFrame(lFrameIndex);
                // A frame or method that cannot be resolved ends the walk with null. Every public
                // check then returns false rather than guessing.
                if (lFrame == null)
                    return null;
                assert = lFrame.GetMethod();
                if (assert == null || assert.DeclaringType == null)
                    return null;
                if (assert.DeclaringType != typeof(SecurityGuard))
                    break;
                assert = null;
            }
            // Only frames from this class were on the stack, so there is no outside method whose
            // caller could be found.
            if (assert == null)
                return null;

            // Skip the frame that returned the first outside method, so the second loop starts
            // with the frame that called it.
            lFrameIndex++;

            for (; lFrameIndex < stackTrace.FrameCount; lFrameIndex++) {
                System.Diagnostics.StackFrame lTempFrame = stackTrace.GetFrame(lFrameIndex);
                if (lTempFrame == null)
                    return null;
                System.Reflection.MethodBase lTempMethod = lTempFrame.GetMethod();
                if (lTempMethod == null || lTempMethod.DeclaringType == null)
                    return null;

                // A frame whose method differs in declaring type or name from the first outside
                // method is taken as its caller. Frames that match it are treated as the same
                // method calling itself or an overload, and are skipped.
                if (assert.DeclaringType != lTempMethod.DeclaringType || assert.Name != lTempMethod.Name)
                    return lTempMethod;
                else if (assert.IsConstructor) {
                    if (!lTempMethod.IsConstructor)
                        return lTempMethod;
                }
                else {
                    // A method and a constructor never count as the same method, even when the
                    // declaring type and name match.
                    if (lTempMethod.IsConstructor)
                        return lTempMethod;
                    else {
                        System.Reflection.MethodInfo lMethod1 = (assert as System.Reflection.MethodInfo);
                        System.Reflection.MethodInfo lMethod2 = (lTempMethod as System.Reflection.MethodInfo);
                        System.Reflection.ParameterInfo[] lParams1 = lMethod1.GetParameters();
                        System.Reflection.ParameterInfo[] lParams2 = lMethod2.GetParameters();

                        if (lParams1 == null && lParams2 == null)
                            return lTempMethod;
                        else if (lParams2 != null) {
                            if (lParams1 == null)
                                return lTempMethod;
                            else {
                                // Parameter types are compared position by position, only up to
                                // the shorter list. A method whose parameter list is a prefix of
                                // the other's is treated as the same method, and its frame is
                                // skipped.
                                for (int i = 0; i < lParams2.Length; i++) {
                                    if (i >= lParams1.Length)
                                        break;
                                    if (lParams1[i].ParameterType != lParams2[i].ParameterType)
                                        return lTempMethod;
                                }
                            }
                        }
                    }
                }
            }

            // The stack ran out before a different method was found, which the public checks also
            // report as false.
            return null;
        }

        /// <summary>
        /// Checks if a specific assembly has strong name set.
        /// </summary>
        /// <param name="assemblyPath">The full path to the assembly.</param>
        /// <returns>Returns true if the assembly has a strong name, otherwise returns false.</returns>
        public static bool VerifyStrongName(string assemblyPath) {
            int lVerifyStrongNameResult;
            // With the force flag set to 1, the signature is checked even when verification is
            // skipped for the assembly. Only the out value decides the result, and a value of 1
            // means it was verified.
            VerifyStrongNameSignature(assemblyPath, 1, out lVerifyStrongNameResult);
            return (lVerifyStrongNameResult == 1);
        }
    }

    internal sealed class AssemblyResourceLoader : ResourceResolverBase {
        public AssemblyResourceLoader() {
        }

        public string Scheme {
            get {
                return "asmres";
            }
        }

        public bool Navigate {
            get {
                return true;
            }
        }

        /// <summary>
        /// Every non-null address is accepted. An assembly or resource that cannot be found shows
        /// up later as a null stream from OpenResourceStream.
        /// </summary>
        public bool IsUriAccepted(System.Uri uri) {
            if (uri == null) {
                throw new System.ArgumentNullException("uri");
            }
            return true;
        }

        public System.IO.Stream OpenResourceStream(System.Uri uri) {
            if (uri == null) {
                throw new System.ArgumentNullException("uri");
            }
            System.Reflection.Assembly lAssembly = null;
            try {
                lAssembly = System.Reflection.Assembly.Load(uri.Host);
                if (lAssembly == null)
                    return null;
            }
            catch {
                try {
                    foreach (System.Reflection.Assembly lTempAssembly in System.AppDomain.CurrentDomain.GetAssemblies()) {
                        // The loaded assemblies are matched by simple name, ignoring case, and the
                        // first match is used.
                        if (string.Compare(uri.Host, lTempAssembly.GetName().Name, true) == 0) {
                            lAssembly = lTempAssembly;
                            break;
                        }
                    }
                    if (lAssembly == null)
                        return null;
                }
                catch {
                    return null;
                }
            }

            int lStart = 0;
            // Leading slashes and backslashes are stripped, so "/Images/logo.png" becomes
            // "Images/logo.png".
            for (; uri.PathAndQuery.Length > lStart && (uri.PathAndQuery[lStart] == '/' || uri.PathAndQuery[lStart] == '\\'); lStart++) {
            }
            string lName = uri.PathAndQuery.Substring(lStart);
            // Path separators become dots to follow the manifest resource naming. For example,
            // "Images/logo.png" becomes "Images.logo.png".
            lName = lName.Replace('/', '.');
            lName = lName.Replace('\\', '.');

            System.IO.Stream lStream = lAssembly.GetManifestResourceStream(lName);
            if (lStream != null)
                return lStream;
            else {
                foreach (string lTempName in lAssembly.GetManifestResourceNames()) {
                    // When there is no exact match, the first resource whose name ends with the
                    // requested name, ignoring case, is used. This lets the address leave out the
                    // default namespace prefix. A request for "logo.png" matches
                    // "MyLib.Images.logo.png".
                    if (lTempName.Length >= lName.Length && string.Compare(lTempName, lTempName.Length - lName.Length, lName, 0, lName.Length, true) == 0)
                        return lAssembly.GetManifestResourceStream(lTempName);
                }

                return null;
            }
        }
    }
}
