/*
 * Argument checks that throw ArgumentNullException or ArgumentOutOfRangeException, stack-walking
 * checks on who called a method, and a strong-name signature check through mscoree. Every caller
 * check goes through GetCallingMethod. It skips Guard's own frames to find the method that asked,
 * then climbs past frames it treats as that same method to reach the first distinct caller. Each
 * check skips its own frame when building the StackTrace, and any frame with no method or no
 * declaring type makes it return false.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;

namespace ZaltaVex.Licensing.v3
{
    internal class Guard
    {
        [DllImport("mscoree", EntryPoint = "StrongNameSignatureVerification", CharSet = CharSet.Unicode)]
        private static extern int StrongNameSignatureVerification(string strongNamePath, [In]int forceVerification, out int verified);

        private Guard() {}

        #region Methods

        public static void ThrowIfNullWithMessage(object param, string paramName, string message)
        {
            if (param == null)
                throw new ArgumentNullException(paramName, message);
        }

        public static void ThrowIfNull(object param, string paramName)
        {
            ThrowIfNullWithMessage(param, paramName, null);
        }

        /// <summary>
        /// An empty string is reported with ArgumentNullException, the same as null.
        /// </summary>
        public static void ThrowIfNullOrEmpty(string param, string paramName, string message)
        {
            if (param == null || param.Length == 0)
                throw new ArgumentNullException(paramName, message);
        }

        public static void ThrowIfNullOrEmpty(string param, string paramName)
        {
            ThrowIfNullOrEmpty(param, paramName, null);
        }

        /// <summary>
        /// Passes only when param is strictly above min, so min 0 rejects 0; ThrowIfLessThan below
        /// is the inclusive form.
        /// </summary>
        public static void ThrowIfNotGreaterThan(int param, int min, string paramName)
        {
            if (param > min) return;
            throw new ArgumentOutOfRangeException(paramName, param, null);
        }

        public static void ThrowIfLessThan(int param, int min, string paramName)
        {
            if (param >= min) return;
            throw new ArgumentOutOfRangeException(paramName, param, null);
        }

        /// <summary>
        /// Passes only when param is strictly below max, so max 10 rejects 10; ThrowIfGreaterThan
        /// below is the inclusive form.
        /// </summary>
        public static void ThrowIfNotLessThan(int param, int max, string paramName)
        {
            if (param < max) return;
            throw new ArgumentOutOfRangeException(paramName, param, null);
        }

        public static void ThrowIfGreaterThan(int param, int max, string paramName)
        {
            if (param <= max) return;
            throw new ArgumentOutOfRangeException(paramName, param, null);
        }

        /// <summary>
        /// Returns <see langword="true"/> if the calling method's Declaring Type derives 
        /// from or implements this type.
        /// </summary>
        public static bool IsCallerAssignableTo(Type inType)
        {
            MethodBase method;
            // For example, UsageMonitor's constructor calls UseLimit.GetInitialUses, which calls
            // this check. The method is then GetInitialUses, the caller is the UsageMonitor
            // constructor, and the check is true for typeof(UsageMonitor).
            MethodBase caller = GetCallingMethod(new StackTrace(1, false), out method);
            if (method == null || method.DeclaringType == null)
                return false;
            if (caller == null || caller.DeclaringType == null)
                return false;
            return inType.IsAssignableFrom(caller.DeclaringType);
        }

        public static bool IsCallerOfSameType()
        {
            MethodBase method;
            MethodBase caller = GetCallingMethod(new StackTrace(1, false), out method);
            if (method == null || method.DeclaringType == null)
                return false;
            if (caller == null || caller.DeclaringType == null)
                return false;
            // Compares against the type of the method that invoked the check, so a call from
            // another member of that type, or of a subtype, returns true.
            return method.DeclaringType.IsAssignableFrom(caller.DeclaringType);
        }

        public static bool IsCallerFromAssembly(Assembly assembly)
        {
            MethodBase method;
            MethodBase caller = GetCallingMethod(new StackTrace(1, false), out method);
            if (method == null || method.DeclaringType == null)
                return false;
            if (caller == null || caller.DeclaringType == null)
                return false;
            // The caller's ReflectedType, not its DeclaringType, supplies the assembly being
            // compared.
            return assembly == caller.ReflectedType.Assembly;
        }

        public static bool IsCallingAssembly()
        {
            // GetCallingAssembly here gives the assembly of the method that invoked
            // IsCallingAssembly. The result is therefore whether that method's own caller lives in
            // the same assembly.
            return IsCallerFromAssembly(Assembly.GetCallingAssembly());
        }

        /// <summary>
        /// Walks the frames outward. The out parameter receives the first method not declared by
        /// Guard, and the return value is the next frame that differs from it, or null if none
        /// does.
        /// </summary>
        private static MethodBase GetCallingMethod(StackTrace trace, out MethodBase method)
        {
            int i = 0;
            method = null;
            while (i < trace.FrameCount)
            {
                StackFrame stackFrame = trace.GetFrame(i);
                if (stackFrame == null) return null;
                method = stackFrame.GetMethod();
                if (method == null || method.DeclaringType == null)
                    return null;
                if (method.DeclaringType != typeof(Guard))
                    break;
                // The frame is reset and skipped here, so chains of Guard helpers, such as
                // IsCallingAssembly through IsCallerFromAssembly, are stepped over.
                method = null;
                ++i;
            }

            if (method == null) return null;
            ++i;
            while (i < trace.FrameCount)
            {
                StackFrame frame = trace.GetFrame(i);
                if (frame == null) return null;

                MethodBase ret = frame.GetMethod();
                if (ret == null || ret.DeclaringType == null)
                    return null;

                // A frame from another type, or a method with another name, is the caller.
                if (method.DeclaringType != ret.DeclaringType || method.Name != ret.Name)
                    return ret;

                // With the same type and name, a constructor paired with a non-constructor (or the
                // reverse) counts as a different member.
                if (method.IsConstructor)
                {
                    if (!ret.IsConstructor)
                        return ret;
                }
                else if (ret.IsConstructor)
                    return ret;
                else
                {
                    // Two same-named methods are compared by parameter type, up to the shorter
                    // list. Foo(int) called from Foo(string) returns the caller, while Foo(int)
                    // called from Foo(int, int) is treated as the same method and skipped, like
                    // recursion.
                    MethodInfo mth = method as MethodInfo;
                    MethodInfo mthInfo2 = ret as MethodInfo;
                    ParameterInfo[] parameters = mth.GetParameters();
                    ParameterInfo[] infoArray2 = mthInfo2.GetParameters();
                    if (parameters == null && infoArray2 == null)
                        return ret;
                    if (infoArray2 != null)
                    {
                        if (parameters == null)
                            return ret;
                        for (int j = 0; j < infoArray2.Length && j < parameters.Length; j++)
                        {
                            if (parameters[j].ParameterType != infoArray2[j].ParameterType)
                                return ret;
                        }
                    }
                }
                ++i;
            }

            // The stack ran out before a distinct caller appeared.
            return null;
        }

        #endregion //Methods

        /// <summary>
        /// Forces verification of the file at path. The result comes only from the out flag
        /// equalling 1; the function's own return value is not read.
        /// </summary>
        public static bool IsStrongNameValid(string path)
        {
            int verifyResult;
            StrongNameSignatureVerification(path, 1, out verifyResult);
            return verifyResult == 1;
        }
    }
}
