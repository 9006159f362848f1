/*
 * Defines key/text pairs for selection lists, and a field variant that adds a type name and
 * hidden, read-only and date-only flags, which are all false by default.
 */
namespace Prirador.SharePoint.Calendar.Spfx
{
	public class ListItem
	{
		string _key;
		string _text;

		public string key
		{
			get { return _key; }
			set { _key = value; }
		}

		public string text
		{
			get { return _text; }
			set { _text = value; }
		}
	}

	/// <summary>
	/// Inherits key and text, so a field entry can be used anywhere a ListItem is expected.
	/// </summary>
	public class FieldListItem : ListItem
	{
		string _fieldType;
		bool _hidden;
		bool _readOnly;
		bool _dateOnly;

		public string fieldType
		{
			get { return _fieldType; }
			set { _fieldType = value; }
		}

		public bool hidden
		{
			get { return _hidden; }
			set { _hidden = value; }
		}

		public bool readOnly
		{
			get { return _readOnly; }
			set { _readOnly = value; }
		}

		public bool dateOnly
		{
			get { return _dateOnly; }
			set { _dateOnly = value; }
		}
	}
}
