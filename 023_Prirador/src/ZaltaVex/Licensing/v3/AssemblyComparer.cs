/*
 * Orders Assembly objects for sorting. Nulls sort first and the same reference is equal. Otherwise
 * it compares the simple name, then the version, then whether a key pair is present, and finally
 * the code base string.
 */
using System;
using System.Collections;
using System.Reflection;

namespace ZaltaVex.Licensing.v3
{
	internal sealed class AssemblyComparer : IComparer
	{
		public AssemblyComparer()
		{
		}
		
		/// <summary>
		/// Returns negative, zero or positive, following the IComparer convention.
		/// </summary>
		public int Compare(object x, object y)
		{
			if (x == null)
			{
				if (y != null)
					return -1;
			
				return 0;
			}
			
			if (y == null)
				return 1;
			
			// both not null
			if (Object.ReferenceEquals(x, y))
				return 0;
			
			Assembly xAssembly = x as Assembly;
			Assembly yAssembly = y as Assembly;
			
			AssemblyName xAssemblyName = xAssembly.GetName();
			AssemblyName yAssemblyName = yAssembly.GetName();

			// Uses string.CompareTo, which compares culture-sensitively, so "abc" sorts before
			// "abd".
			int nameCompare = xAssemblyName.Name.CompareTo(yAssemblyName.Name);
			if (nameCompare != 0)
				return nameCompare;
				
			int versionCompare = xAssemblyName.Version.CompareTo(yAssemblyName.Version);
			if (versionCompare != 0)
				return versionCompare;
				
			bool xKeyPair = xAssemblyName.KeyPair != null;
			bool yKeyPair = yAssemblyName.KeyPair != null;
			
			if (!xKeyPair && yKeyPair)
				return -1;

			if (!yKeyPair)
				return 1;
				
			string xCodeBase = xAssemblyName.CodeBase;
			string yCodeBase = yAssemblyName.CodeBase;

			if (xCodeBase == null)
			{
				if (y != null)
					return -1;
			
				return 0;
			}
			
			if (yCodeBase == null)
				return 1;
				
			// both code base not null
			return xCodeBase.CompareTo(yCodeBase);
		}
	}
}
