/*
 * Argument checks that throw ArgumentNullException or ArgumentOutOfRangeException, plus
 * stack-walking queries about who called the method that is asking. Each IsCalledFrom query builds
 * a stack trace that skips its own frame and hands it to FindCaller. FindCaller steps past
 * ArgumentGuard frames to find the asking method, then past repeats of that method to find its
 * caller. The query then compares that caller's type or assembly with the one wanted, and answers
 * false whenever a frame, method or declaring type cannot be read.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Reflection.Emit;

internal class ArgumentGuard
{
	private ArgumentGuard()
	{
	}

	/// <summary>
	/// Native strong-name check from the .NET Framework runtime; IsStrongNameValid reads only its
	/// out flags, not its return value.
	/// </summary>
	[DllImport("mscoree.dll", CharSet=CharSet.Unicode)]
	private static extern int StrongNameSignatureVerification([MarshalAs(UnmanagedType.LPWStr), In] string strongName, [In] int dwInFlags, out int dwOutFlags);

	public static void ThrowIfNull(object value, string paramName, string message)
	{
		if (value == null)
			throw new System.ArgumentNullException(paramName, message);
	}

	public static void ThrowIfNull(object value, string paramName)
		=> ThrowIfNull(value, paramName, null);

	/// <summary>
	/// Empty strings are reported with ArgumentNullException, the same exception type as null.
	/// </summary>
	public static void ThrowIfNullOrEmpty(string value, string paramName, string message)
	{
		if (value == null || value.Length == 0)
			throw new ArgumentNullException(paramName, message);
	}

	public static void ThrowIfNullOrEmpty(string str, string arg)
		=> ThrowIfNullOrEmpty(str, arg, null);

	/// <summary>
	/// Passes only when value is strictly above limit, so value == limit throws; the other range
	/// checks differ only in which side of limit they allow.
	/// </summary>
	public static void ThrowIfNotGreater(int value, int limit, string paramName)
	{
		if (value > limit) {
			return;
		}
		throw new ArgumentOutOfRangeException(paramName, value, null);
	}

	public static void ThrowIfLess(int value, int limit, string paramName)
	{
		if (value >= limit)
			return;
		throw new ArgumentOutOfRangeException(paramName, value, null);
	}

	public static void ThrowIfNotLess(int value, int limit, string paramName)
	{
		if (value < limit)
			return;
		throw new ArgumentOutOfRangeException(paramName, value, null);
	}

	public static void ThrowIfGreater(int value, int limit, string paramName)
	{
		if (value <= limit)
			return;
		throw new ArgumentOutOfRangeException(paramName, value, null);
	}

	public static bool IsCalledFromType(Type type)
	{
		MethodBase mb;
		MethodBase check = FindCaller(new StackTrace(1, false), out mb);
		if (mb == null || mb.DeclaringType == null || check == null || check.DeclaringType == null)
			return false;
		return type.IsAssignableFrom(check.DeclaringType);
	}

	/// <summary>
	/// True when the caller's declaring type is the asking method's type or derives from it, so a
	/// subclass calling in counts as the same type.
	/// </summary>
	public static bool IsCalledFromSameType()
	{
		MethodBase mb;
		MethodBase check = FindCaller(new StackTrace(1, false), out mb);
		if (mb == null || mb.DeclaringType == null || check == null || check.DeclaringType == null)
			return false;
		return mb.DeclaringType.IsAssignableFrom(check.DeclaringType);
	}

	public static bool IsCalledFromAssembly(Assembly assembly)
	{
		MethodBase mb;
		MethodBase check = FindCaller(new StackTrace(1, false), out mb);

		if (mb == null || mb.DeclaringType == null || check == null || check.DeclaringType == null)
			return false;

		var refType = check.ReflectedType;
		if (assembly != refType.Assembly)
			return false;
		return true;
	}

	/// <summary>
	/// GetCallingAssembly is taken here, so it names the asking method's assembly; FindCaller skips
	/// this extra ArgumentGuard frame, and the answer is true when the asker's caller lives in the
	/// asker's own assembly.
	/// </summary>
	public static bool IsCalledFromCallingAssembly()
		=> IsCalledFromAssembly(Assembly.GetCallingAssembly());

	/// <summary>
	/// Worked case: UseLimitMonitor's constructor calls UseLimit.GetInitialUsage, which calls
	/// IsCalledFromType; the trace starts at GetInitialUsage, so method is GetInitialUsage and the
	/// next frame, the monitor constructor, is returned.
	/// </summary>
	private static MethodBase FindCaller(StackTrace trace, out MethodBase method)
	{
		int num = 0;
		method = null;
		StackFrame frame = null;

		for (; num < trace.FrameCount; num++) {
			frame = trace.GetFrame(num);
			if (frame == null)
				return null;
			method = frame.GetMethod();
			if (method == null || method.DeclaringType == null)
				return null;
			if (method.DeclaringType != typeof(ArgumentGuard))
				break;

			method = null;
		}
		if (method == null)
			return null;

		num++;

		for (; num < trace.FrameCount; num++) {
			var xframe = trace.GetFrame(num);
			if (xframe == null)
				return null;
			var check = xframe.GetMethod();
			if (check == null || check.DeclaringType == null)
				return null;
			// A frame with the same type and name counts as the same method, such as an overload
			// or recursion, and is skipped. It is returned instead if it is a constructor facing a
			// non-constructor, or if its parameter types differ over the shorter list.
			if (method.DeclaringType == check.DeclaringType && method.Name == check.Name) {
				if (method.IsConstructor) {
					if (!check.IsConstructor)
						return check;
					continue;
				}
				if (check.IsConstructor)
					return check;
				var tmeth1 = method as MethodInfo;
				var tmeth2 = check as MethodInfo;
				var p1 = tmeth1.GetParameters();
				var p2 = tmeth2.GetParameters();
				if (p1 == null && p2 == null)
					return check;
				if (p2 != null) {
					if (p1 == null)
						return check;

					for (int i = 0; i < p2.Length; i++) {
						if (i >= p1.Length)
							break;
						if (p1[i].ParameterType != p2[i].ParameterType)
							return check;
					}
				}
			}
			else
				return check;
		}
		return null;
	}

	public static bool IsStrongNameValid(string path)
	{
		int num;

		StrongNameSignatureVerification(path, 1, out num);

		return num == 1;
	}
}
