using System;

namespace ZaltaVex.Licensing.v3
{
	/// <summary>
	/// Carries license key data embedded in an assembly.
	/// </summary>
	[AttributeUsage(AttributeTargets.Assembly, AllowMultiple = false)]
	public sealed class LicenseKeyAttribute : Attribute
	{
		/// <summary>
		/// Held as given; no parsing or checking is done on the string here.
		/// </summary>
		private string _data;

		public LicenseKeyAttribute(string data)
		{
			_data = data;
		}

		public string Data
		{
			get { return _data; }
		}
	}
}
