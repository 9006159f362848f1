using System;
using System.Reflection;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace ZaltaVex.Licensing.v3
{
	/// <summary>
	/// Provides functionality to validate conditions.
	/// </summary>
	internal class SecurityGuard
	{
		private SecurityGuard()
		{}

		/// <summary>
		/// Throws an exception if the specified argument is null.
		/// </summary>
		/// <param name="argument">The argument to test.</param>
		/// <param name="param">The name of the argument.</param>
		/// <param name="message">The message for the exception.</param>
		/// <exception cref="ArgumentNullException">
		/// The <paramref name="argument" /> parameter is <see langword="null" />.
		/// </exception>
		public static void ThrowIfNullWithMessage(
			object argument,
			string param,
			string message)
		{
			if(argument == null)
				throw new ArgumentNullException(param,message);
		}

		/// <summary>
		/// Throws an exception if the specified argument is null.
		/// </summary>
		/// <param name="argument">The argument to test.</param>
		/// <param name="param">The name of the argument.</param>
		/// <exception cref="System.ArgumentNullException">
		/// The <paramref name="argument" /> parameter is <see langword="null" />.
		/// </exception>
		public static void ThrowIfNull(
			object argument,
			string param)
		{
			ThrowIfNullWithMessage(argument,param,null);
		}

		/// <summary>
		/// Throws an exception if the specified argument is null or empty.
		/// </summary>
		/// <param name="argument">The argument to test.</param>
		/// <param name="param">The name of the argument.</param>
		/// <param name="message">The message for the exception.</param>
		/// <exception cref="ArgumentNullException">
		/// The <paramref name="argument" /> parameter is <see langword="null" /> or
		/// <see cref="string.Empty" />.
		/// </exception>
		public static void ThrowIfNullOrEmptyWithMessage(
			string argument,
			string param,
			string message)
		{
			if(argument == null || argument.Length == 0)
				throw new ArgumentNullException(param,message);
		}

		/// <summary>
		/// Throws an exception if the specified argument is null or empty.
		/// </summary>
		/// <param name="argument">The argument to test.</param>
		/// <param name="param">The name of the argument.</param>
		/// <exception cref="System.ArgumentNullException">
		/// The <paramref name="argument" /> parameter is <see langword="null" /> or
		/// <see cref="string.Empty" />.
		/// </exception>
		public static void ThrowIfNullOrEmpty(
			string argument,
			string param)
		{
			ThrowIfNullOrEmptyWithMessage(argument,param,null);
		}

		/// <summary>
		/// Throws an exception if the specified argument is not greater than the
		/// specified value.
		/// </summary>
		/// <param name="argument">The argument to test.</param>
		/// <param name="minimum">The exclusive lower bound.</param>
		/// <param name="param">The name of the argument.</param>
		/// <exception cref="ArgumentOutOfRangeException">
		/// The <paramref name="argument" /> parameter is out of range.
		/// </exception>
		public static void ThrowIfNotGreaterThan(
			int argument,int minimum,string param)
		{
			if(argument > minimum)
				return;
			
			throw new ArgumentOutOfRangeException(param,argument,null);
		}

		/// <summary>
		/// Throws an exception if the specified argument is less than the
		/// specified value.
		/// </summary>
		/// <param name="argument">The argument to test.</param>
		/// <param name="minimum">The inclusive lower bound.</param>
		/// <param name="param">The name of the argument.</param>
		/// <exception cref="ArgumentOutOfRangeException">
		/// The <paramref name="argument" /> parameter is out of range.
		/// </exception>
		public static void ResourceUriBase(
			int argument,int minimum,string param)
		{
			if(argument >= minimum)
				return;
			
			throw new ArgumentOutOfRangeException(param,argument,null);
		}

		/// <summary>
		/// Throws an exception if the specified argument is not less than the
		/// specified value.
		/// </summary>
		/// <param name="argument">The argument to test.</param>
		/// <param name="maximum">The exclusive upper bound.</param>
		/// <param name="param">The name of the argument.</param>
		/// <exception cref="ArgumentOutOfRangeException">
		/// The <paramref name="argument" /> parameter is out of range.
		/// </exception>
		public static void ThrowIfNotLessThan(
			int argument,int maximum,string param)
		{
			if(argument < maximum)
				return;
			
			throw new ArgumentOutOfRangeException(param,argument,null);
		}

		/// <summary>
		/// Throws an exception if the specified argument is greater than the
		/// specified value.
		/// </summary>
		/// <param name="argument">The argument to test.</param>
		/// <param name="maximum">The inclusive upper bound.</param>
		/// <param name="param">The name of the argument.</param>
		/// <exception cref="ArgumentOutOfRangeException">
		/// The <paramref name="argument" /> parameter is out of range.
		/// </exception>
		public static void ThrowIfGreaterThan(
			int argument,int maximum,string param)
		{
			if(argument <= maximum)
				return;
			
			throw new ArgumentOutOfRangeException(param,argument,null);
		}

		/// <summary>
		/// Checks whether the caller of the current method is the specified type.
		/// </summary>
		/// <param name="type">The only type allowed to call this method.</param>
		public static bool IsCalledFromSubtypeOf(Type type)
		{
			// Skipping one frame leaves out this method itself. The helper then skips any
			// remaining SecurityGuard frames.
			StackTrace sf = new StackTrace(1, false);
			MethodBase mb, ib;
			ib = FindNextCallingMethod(sf, out mb);

			if (mb == null || mb.DeclaringType == null || ib == null ||
				ib.DeclaringType == null)
				return false;

			// True when the caller of the guarded method is the given type or derives from it.
			return type.IsAssignableFrom(ib.DeclaringType);
		}

		/// <summary>
		/// Checks whether the caller of the current method is the owner of
		/// the current method.
		/// </summary>
		public static bool IsCalledByBaseType()
		{
			StackTrace sf = new StackTrace(1, false);
			MethodBase mb, ib;
			ib = FindNextCallingMethod(sf, out mb);

			if (mb == null || mb.DeclaringType == null || ib == null ||
				ib.DeclaringType == null)
				return false;

			// True when the caller's type is the guarded method's declaring type or derives from
			// it.
			return mb.DeclaringType.IsAssignableFrom(ib.DeclaringType);
		}

		/// <summary>
		/// Checks whether the caller of the current method is in the specified
		/// assembly.
		/// </summary>
		public static bool IsCalledFromAssembly(Assembly assembly)
		{
			StackTrace sf = new StackTrace(1, false);
			MethodBase mb, ib;
			ib = FindNextCallingMethod(sf, out mb);

			if (mb == null || mb.DeclaringType == null || ib == null ||
				ib.DeclaringType == null)
				return false;

			// Compares the assembly of the caller's reflected type.
			if (assembly != ib.ReflectedType.Assembly)
				return false;
			return true;
		}

		/// <summary>
		/// Checks whether the caller of the current method is the owner
		/// assembly of the current method.
		/// </summary>
		public static bool IsCalledFromCallingAssembly()
		{
			// GetCallingAssembly is evaluated here, so it names the assembly that called this
			// method.
			return IsCalledFromAssembly(
				Assembly.GetCallingAssembly());
		}

		/// <summary>
		/// Returns the first frame outside the guarded method and outputs that guarded method
		/// through me. Any frame whose method or type cannot be resolved yields null.
		/// </summary>
		private static MethodBase FindNextCallingMethod(StackTrace sf,
			out MethodBase me)
		{
			// Find our self
			int i = 0;
			me = null;
			StackFrame f = null;
			for (; i < sf.FrameCount; i++)
			{
				f = sf.GetFrame(i);
				if (f == null) return null;

				me = f.GetMethod();
				if(me == null || me.DeclaringType == null) return null;
				if (me.DeclaringType != typeof(SecurityGuard))
					break;
				me = null;
			}
			if (me == null) return null;
			i++;

			// Search for the next person who called us
			for (; i < sf.FrameCount; i++)
			{
				StackFrame m = sf.GetFrame(i);
				if (m == null) return null;

				MethodBase mi = m.GetMethod();
				if(mi == null || mi.DeclaringType == null) return null;

				// Check if it is us...
				if (me.DeclaringType != mi.DeclaringType ||
					me.Name != mi.Name)
					return mi;

				// Frames of the same name are treated as recursion or overload chaining and
				// skipped, unless one side is a constructor and the other is not.
				if (me.IsConstructor)
				{
					if (!mi.IsConstructor)
						return mi;
				}
				else
				{
					if (mi.IsConstructor)
						return mi;

					// Somehow there is a different overload being used, continue
					// to the next in this case
					MethodInfo mif = me as MethodInfo;
					MethodInfo msf = mi as MethodInfo;
					ParameterInfo[] pif = mif.GetParameters();
					ParameterInfo[] psf = msf.GetParameters();

					if (pif == null && psf == null)
						return mi;

					if (psf != null)
					{
						if (pif == null)
							return mi;
						// Parameters are compared only up to the shorter list. The first differing
						// type counts as a distinct caller.
						for(int ip=0;ip < psf.Length;ip++)
						{
							if (ip >= pif.Length)
								break;
							if (pif[ip].ParameterType
								!= psf[ip].ParameterType)
								return mi;
						}
					}
				}
			}

			return null;
		}
		
		/// <summary>
		/// Verifies the strong name signature of the specified assembly file.
		/// </summary>
		/// <param name="filename">The path of the assembly file.</param>
		/// <returns><see langword="true" /> if the signature was verified.</returns>
		public static bool VerifyStrongName(string filename)
		{
			int Result;
			// A flag value of 1 forces verification. Only the output flag is read, not the
			// HRESULT.
			StrongNameSignatureVerification(filename, 1, out Result);
			return (Result == 1);
		}

		[DllImport("mscoree",CharSet=CharSet.Unicode,SetLastError=false,CallingConvention=CallingConvention.Winapi)]
		static extern int StrongNameSignatureVerification(string wzFilePath, int Flags, out int pfWasVerified);
	}
}
