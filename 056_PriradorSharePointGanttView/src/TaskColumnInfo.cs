/*
 * Holds metadata for one task list column, its ID, names, type, width, schema XML and read-only
 * flag, with plain get/set properties and no checks.
 */
using System;

namespace Prirador.SharePoint.GanttView
{
	public class TaskColumnInfo
	{
		Guid m_id;
		string m_displayName;
		string m_internalName;
		string m_type;
		/// <summary>
		/// Defaults to 0 when never set; nothing here checks the range.
		/// </summary>
		int m_width;
		string m_schemaXml;
		bool m_readOnlyField;

		public TaskColumnInfo()
		{
		}

		public Guid ID
		{
			get { return m_id; }
			set { m_id = value; }
		}

		public string DisplayName
		{
			get { return m_displayName; }
			set { m_displayName = value; }
		}

		public string InternalName
		{
			get { return m_internalName; }
			set { m_internalName = value; }
		}

		public string Type
		{
			get { return m_type; }
			set { m_type = value; }
		}

		public int Width
		{
			get { return m_width; }
			set { m_width = value; }
		}

		public String SchemaXml
		{
			get { return m_schemaXml; }
			set { m_schemaXml = value; }
		}

		public bool ReadOnlyField
		{
			get { return m_readOnlyField; }
			set { m_readOnlyField = value; }
		}
	}
}
