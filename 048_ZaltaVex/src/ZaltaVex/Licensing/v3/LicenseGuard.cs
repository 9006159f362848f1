/*
 * Provides static argument checks that throw ArgumentNullException or ArgumentOutOfRangeException,
 * plus stack-walking helpers that find who called a given method. FindCaller skips frames declared
 * in LicenseGuard itself and takes the first outside frame as the method being protected. It then
 * walks past frames that look like the same method calling itself, and stops at the first frame
 * that clearly differs. The IsCaller predicates build a StackTrace one frame up and compare that
 * caller's declaring type or assembly. A native call checks a file's strong-name signature.
 */
using System;
using System.Security;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Windows.Forms;
using Microsoft.Win32.SafeHandles;
using System.Security.Cryptography;
using System.Xml.Serialization;

namespace ZaltaVex.Licensing.v3
{
    internal class LicenseGuard
    {
        /// <summary>
        /// The constructor is private, so the type is used only through its static members.
        /// </summary>
        private LicenseGuard() { }

        public static void ThrowIfNull(object value, string paramName, string message)
        {
            if (value == null)
                throw new ArgumentNullException(paramName, message);
        }

        public static void RequireNotNull(object value, string paramName)
        {
            LicenseGuard.ThrowIfNull(value, paramName, null);
        }

        /// <summary>
        /// An empty string is also rejected with ArgumentNullException rather than
        /// ArgumentException, so handlers for null arguments see empty input too.
        /// </summary>
        public static void ThrowIfNullOrEmpty(string value, string paramName, string message)
        {
            if (value == null || value.Length == 0)
                throw new ArgumentNullException(paramName, message);
        }

        public static void RequireNotNullOrEmpty(string value, string paramName)
        {
            LicenseGuard.ThrowIfNullOrEmpty(value, paramName, null);
        }

        /// <summary>
        /// The bound is strict: value 5 with limit 5 throws, and 6 passes. The exception carries
        /// the rejected value but no message.
        /// </summary>
        public static void RequireGreaterThan(int value, int limit, string paramName)
        {
            if (value > limit)
                return;
            throw new ArgumentOutOfRangeException(paramName, value, null);
        }

        /// <summary>
        /// The bound is inclusive: value 5 with limit 5 passes, and 4 throws.
        /// </summary>
        public static void RequireAtLeast(int value, int limit, string paramName)
        {
            if (value >= limit)
                return;
            throw new ArgumentOutOfRangeException(paramName, value, null);
        }

        /// <summary>
        /// The bound is strict from above: value 5 with limit 5 throws, and 4 passes.
        /// </summary>
        public static void RequireLessThan(int value, int limit, string paramName)
        {
            if (value < limit)
                return;
            throw new ArgumentOutOfRangeException(paramName, value, null);
        }

        /// <summary>
        /// The bound is inclusive from above: value 5 with limit 5 passes, and 6 throws.
        /// </summary>
        public static void RequireAtMost(int value, int limit, string paramName)
        {
            if (value <= limit)
                return;
            throw new ArgumentOutOfRangeException(paramName, value, null);
        }

        /// <summary>
        /// Returns true when the method that called into LicenseGuard was itself called from a
        /// method declared in type, or in a type assignable to it. A missing frame or declaring
        /// type gives false.
        /// </summary>
        public static bool IsCallerAssignableTo(Type type)
        {
            MethodBase method;
            // Skipping one frame drops this method, and FindCaller then skips any remaining
            // LicenseGuard frames.
            var caller = FindCaller(new StackTrace(1, false), out method);
            if (method == null || method.DeclaringType == null || caller == null || caller.DeclaringType == null)
                return false;
            return type.IsAssignableFrom(caller.DeclaringType);
        }

        /// <summary>
        /// Compares the protected method's own declaring type with its caller's declaring type. It
        /// is true when the caller is declared in the same type or in a subclass, for example a
        /// UseLimit method calling InitialUsage.
        /// </summary>
        public static bool IsCallerDerived()
        {
            MethodBase method;
            var caller = FindCaller(new StackTrace(1, false), out method);
            if (method == null || method.DeclaringType == null || caller == null || caller.DeclaringType == null)
                return false;
            return method.DeclaringType.IsAssignableFrom(caller.DeclaringType);
        }

        /// <summary>
        /// The check is a reference comparison against the assembly of the caller's ReflectedType.
        /// It returns false under the same missing-frame conditions as the other predicates.
        /// </summary>
        public static bool IsCallerFromAssembly(Assembly assembly)
        {
            MethodBase method;
            var caller = FindCaller(new StackTrace(1, false), out method);
            if (method == null || method.DeclaringType == null || caller == null || caller.DeclaringType == null)
                return false;
            if (assembly != caller.ReflectedType.Assembly)
                return false;
            return true;
        }

        /// <summary>
        /// GetCallingAssembly here yields the assembly of the code that called this method. That
        /// same assembly must also hold the next caller up the stack.
        /// </summary>
        public static bool IsCallerFromCallingAssembly()
        {
            return IsCallerFromAssembly(Assembly.GetCallingAssembly());
        }

        /// <summary>
        /// Returns the frame that invoked the first non-LicenseGuard method on the stack, and sets
        /// method to that first method. It returns null when a frame or declaring type is
        /// unavailable or the stack runs out.
        /// </summary>
        private static MethodBase FindCaller(StackTrace trace, out MethodBase method)
        {
            method = null;
            int index = 0;
            // The first pass advances past LicenseGuard frames, so helper chains such as
            // RequireNotNull calling ThrowIfNull are not mistaken for the protected method.
            for (; index < trace.FrameCount; index++)
            {
                var frame = trace.GetFrame(index);
                if (frame == null)
                    return null;
                method = frame.GetMethod();
                if (method == null || method.DeclaringType == null)
                    return null;
                if (method.DeclaringType != typeof(LicenseGuard))
                    break;
                method = null;
            }
            if (method == null)
                return null;

            // The second pass starts just after the protected method. It skips frames that appear
            // to be the same method repeating and returns the first frame that differs.
            for (index++; index < trace.FrameCount; index++)
            {
                var frame = trace.GetFrame(index);
                if (frame == null)
                    return null;
                var caller = frame.GetMethod();
                if (caller == null || caller.DeclaringType == null)
                    return null;
                // A frame with a different declaring type or a different name always counts as a
                // distinct caller.
                if (method.DeclaringType != caller.DeclaringType || method.Name != caller.Name)
                    return caller;
                // Two constructors of the same type, such as one chaining to another, are skipped
                // as one. A constructor paired with an ordinary method counts as distinct.
                if (method.IsConstructor || caller.IsConstructor)
                {
                    if (method.IsConstructor && caller.IsConstructor)
                        continue;
                    return caller;
                }
                MethodInfo methodInfo1 = method as MethodInfo;
                MethodInfo methodInfo2 = caller as MethodInfo;
                ParameterInfo[] parameters1 = methodInfo1.GetParameters();
                ParameterInfo[] parameters2 = methodInfo2.GetParameters();
                if (parameters1 == null && parameters2 == null)
                    return caller;
                if (parameters2 == null)
                    continue;
                if (parameters1 == null)
                    return caller;
                // Only the shared leading parameters are compared. If they all match, the frame is
                // treated as the same method and the walk continues.
                for (int i = 0; i < parameters2.Length && i < parameters1.Length; i++)
                {
                    if (parameters1[i].ParameterType != parameters2[i].ParameterType)
                        return caller;
                }
            }
            return null;
        }

        /// <summary>
        /// Imports the runtime's strong-name verification from mscoree.dll. The out parameter
        /// receives the verification outcome.
        /// </summary>
        [DllImport("mscoree.dll", CharSet = CharSet.Unicode, EntryPoint = "StrongNameSignatureVerification")]
        static extern int _StrongNameSignatureVerification(string filePath, [In] int flags, out int result);

        public static bool VerifyStrongName(string filePath)
        {
            int result;
            // Only the out value decides the answer, and it must equal 1 for the signature to
            // count as verified.
            _StrongNameSignatureVerification(filePath, 1, out result);
            return result == 1;
        }
    }
}
