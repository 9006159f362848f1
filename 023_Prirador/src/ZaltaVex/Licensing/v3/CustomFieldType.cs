#region Using

using System;
using System.Net.Sockets;
using System.Security;
using System.Security.Cryptography;
using System.Security.Permissions;
using System.Security.Policy;
using System.Windows.Forms;
#endregion

namespace ZaltaVex.Licensing.v3
{
	/// <summary>
	/// Represents the different types of custom fields.
	/// </summary>
	/// <remarks>Unless noted, all types are available for both tips and boxes.</remarks>
	internal enum CustomFieldType
	{
		/// <summary>
		/// Single-line text field.
		/// </summary>
		Text = 0,
		/// <summary>
		/// Multi-line text field. (tips only)
		/// </summary>
		MultiLine = 1,
		/// <summary>
		/// Check box.
		/// </summary>
		Checkbox = 2,
		/// <summary>
		/// Header (does not actually add a field, but show a section header).
		/// </summary>
		Header = 4,
		/// <summary>
		/// Password field.
		/// </summary>
		Password = 5,
		/// <summary>
		/// For dialog templates.
		/// </summary>
		Custom = 16
	}
}
