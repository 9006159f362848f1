using System;

namespace Prirador.SharePoint.ResourceUtilization
{
	/// <summary>
	/// Written from its callers (FieldHelper.GetFilteredFields; 058's data source template): the field
	/// types a column drop-down offers, as flags.
	/// </summary>
	[Flags]
	internal enum FieldFilter
	{
		All = 0,
		DateTime = 1,
		Number = 2,
		Text = 4,
		User = 8,
		Lookup = 16,
		Note = 32
	}
}
