using System;
using System.Collections;
using System.Reflection;

namespace ZaltaVex.Licensing.v3
{
	/// <summary>
	/// Represents an IComparer for Assemblies.
	/// </summary>
	internal sealed class AssemblyComparer : IComparer
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="AssemblyComparer"/> class.
		/// </summary>
		public AssemblyComparer()
		{
		}

		/// <summary>
		/// Compares two Assembly instances with each other.
		/// </summary>
		/// <param name="x">The first instance to compare.</param>
		/// <param name="y">The second instance to compare.</param>
		/// <returns>Less than zero if x is less than y; zero if they are equal, and greater than zero if y is greater than x.</returns>
		public int Compare(object x, object y)
		{
			// Nulls sort before any non-null value, and two nulls compare equal.
			if (x == null)
				return ((y == null) ? 0 : -1);
			else if (y == null)
				return 1;
			else if (object.ReferenceEquals(x, y))
				return 0;

			// Both arguments must be Assembly instances, because anything else becomes null here
			// and GetName then throws.
			Assembly a = x as Assembly;
			Assembly b = y as Assembly;

			AssemblyName an = a.GetName();
			AssemblyName bn = b.GetName();

			int n = an.Name.CompareTo(bn.Name);
			if (n != 0)
				return n;

			n = an.Version.CompareTo(bn.Version);
			if (n != 0)
				return n;

			// The order is name, then version, then assemblies without a key pair before those
			// with one, and finally the code base.
			if ((an.KeyPair == null) && (bn.KeyPair != null))
				return -1;
			else if ((an.KeyPair != null) && (bn.KeyPair == null))
				return 1;

			string ax = an.CodeBase;
			string bx = bn.CodeBase;
			if (ax == null)
				return ((bx == null) ? 0 : -1);
			else if (bx == null)
				return 1;
			else
				return ax.CompareTo(bx);
		}
	}
}
