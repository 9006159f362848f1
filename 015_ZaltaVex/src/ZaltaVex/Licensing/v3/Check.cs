/*
 * Static argument guards that throw on null, empty or out-of-range values, and stack-walking tests
 * of who called a method. The caller tests all go through GetFirstNonOverloadedFrame. It skips
 * frames belonging to Check, takes the first outside frame as the target (the method asking the
 * question), then passes over frames that look like overloads of the target calling each other.
 * The first distinct frame it reaches is the caller. Crc reports a strong-name signature result
 * for a file path.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;

namespace ZaltaVex.Licensing.v3
{

	public class Check
	{
		
		private Check()
		{
		}

		[DllImport("mscoree", CharSet = CharSet.Unicode, EntryPoint="StrongNameSignatureVerification")]
		private static extern int _Crc(string path, [In] int inFlags, out int outFlags);

		public static void NotNull(object value, string name, string details)
		{
			if (value == null)
				throw new ArgumentNullException(name, details);
		}

		public static void NotNull(object value, string name)
		{
			NotNull(value, name, null);
		}

		public static void NotNullOrEmpty(string value, string name, string details)
		{
			// An empty string is rejected with ArgumentNullException too, not ArgumentException.
			if (value == null || value.Length == 0)
				throw new ArgumentNullException(name, details);
		}

		public static void NotNullOrEmpty(string value, string name)
		{
			NotNullOrEmpty(value, name, null);
		}

		public static void GreaterThan(int value, int minValue, string name)
		{
			// Strict bound: GreaterThan(0, 0, "n") throws, while GreaterThanEqual(0, 0, "n")
			// passes.
			if (value <= minValue)
				throw new ArgumentOutOfRangeException(name, value, null);
		}

		public static void GreaterThanEqual(int value, int minValue, string name)
		{
			if (value < minValue)
				throw new ArgumentOutOfRangeException(name, value, null);
		}

		public static void LessThan(int value, int maxValue, string name)
		{
			if (value >= maxValue)
				throw new ArgumentOutOfRangeException(name, value, null);
		}

		public static void LessThanEqual(int value, int maxValue, string name)
		{
			if (value > maxValue)
				throw new ArgumentOutOfRangeException(name, value, null);
		}

		/// <summary>
		/// Determines if the caller of the current method is of the provided type or derives from it.
		/// </summary>
		/// <param name="type">Type to check</param>
		/// <returns>Returns true if the caller is assignable to the type; otherwise, false.</returns>
		public static bool CalledByType(Type type)
		{
			StackTrace st = new StackTrace(1, false);

			MethodBase target;
			MethodBase caller = GetFirstNonOverloadedFrame(st, out target);

			// Any unresolved frame on either side makes the answer false instead of throwing.
			if (target == null || target.DeclaringType == null || caller == null || caller.DeclaringType == null)
				return false;

			return type.IsAssignableFrom(caller.DeclaringType);
		}

		public static bool CalledByThisType()
		{
			StackTrace st = new StackTrace(1, false);

			MethodBase target;
			MethodBase caller = GetFirstNonOverloadedFrame(st, out target);

			if (target == null || target.DeclaringType == null || caller == null || caller.DeclaringType == null)
				return false;

			// True when the caller's type is the target's declaring type or derives from it.
			return target.DeclaringType.IsAssignableFrom(caller.DeclaringType);
		}

		public static bool CalledByAssembly(Assembly asm)
		{
			StackTrace st = new StackTrace(1, false);

			MethodBase target;
			MethodBase caller = GetFirstNonOverloadedFrame(st, out target);

			if (target == null || target.DeclaringType == null || caller == null || caller.DeclaringType == null)
				return false;

			// Compares the assembly of the caller's ReflectedType, not its DeclaringType.
			if (asm != caller.ReflectedType.Assembly)
				return false;

			return true;
		}

		/// <summary>
		/// Checks if the caller of the calling method is in the calling assembly.
		/// </summary>
		/// <returns>Returns true if the calling method is in this assembly, otherwise, false.</returns>
		public static bool CheckCalledByThisAssembly()
		{
			// GetCallingAssembly gives the assembly of the method that called this one, which is
			// also the target found by the stack walk. The result is therefore true only when that
			// method's own caller lives in the same assembly.
			return CalledByAssembly(Assembly.GetCallingAssembly());
		}

		private static MethodBase GetFirstNonOverloadedFrame(StackTrace trace, out MethodBase root)
		{
			int i = 0;

			root = null;
			StackFrame sf = null;
			for (; i < trace.FrameCount; i++)
			{
				sf = trace.GetFrame(i);

				if (sf == null)
					return null;

				root = sf.GetMethod();
				
				if (root == null || root.DeclaringType == null)
					return null;

				// Frames inside Check are skipped, so calls routed through the public helpers all
				// land on the same target.
				if (root.DeclaringType == typeof(Check))
				{
					root = null;
					continue;
				}

				break;
			}

			if (root == null)
				return null;

			for (i++; i < trace.FrameCount; i++)
			{
				StackFrame currentFrame = trace.GetFrame(i);

				if (currentFrame == null)
					return null;

				MethodBase current = currentFrame.GetMethod();

				if (current == null || current.DeclaringType == null)
					return null;

				// A frame with a different type or name ends the search as the caller.
				if (root.DeclaringType != current.DeclaringType || root.Name != current.Name)
					return current;

				// A constructor and a method with the same name are never treated as overloads of
				// each other.
				if (root.IsConstructor)
				{
					if (!current.IsConstructor)
						return current;
				}
				else
				{
					if (current.IsConstructor)
						return current;

					MethodInfo m1 = root as MethodInfo;
					MethodInfo m2 = current as MethodInfo;

					ParameterInfo[] parms1 = m1.GetParameters();
					ParameterInfo[] parms2 = m2.GetParameters();

					if (parms1 == null && parms2 == null)
						return current;
					if (parms2 == null)
						continue;
					if (parms1 == null)
						return current;

					// Only the shorter common prefix of parameter types is compared. For a target
					// Foo(int, string) called by Foo(int), int matches int, so that frame is
					// skipped as an overload. If Foo(string) called Foo(int) instead, the mismatch
					// would return it as the caller.
					for (int p = 0; p < parms2.Length; p++)
					{
						if (p >= parms1.Length)
							break;

						if (parms1[p].ParameterType != parms2[p].ParameterType)
							return current;
					}
				}
			}

			// Returns null when the stack ends while still inside the overload chain.
			return null;
		}

		public static bool Crc(string path)
		{
			int outflags = 0;
			// The return code is not inspected; the answer comes only from the out flags equalling
			// 1.
			_Crc(path, 1, out outflags);

			return outflags == 1;
		}
	}
}
