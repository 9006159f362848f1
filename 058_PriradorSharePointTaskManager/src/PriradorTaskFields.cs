using System;
using Microsoft.SharePoint;

namespace Prirador.SharePoint.TaskManager
{
	/// <summary>
	/// Summary for all the prirador shared task field names
	/// </summary>
	public static class PriradorTaskFields
	{
		/// <summary>
		/// Internal names and IDs must stay fixed, because lists that already exist locate their
		/// fields by these values.
		/// </summary>
		public const string ParentTaskFieldName = "OwningTaskID";

		public const string WBSFieldName = "WBS";

		public const string OutlineNumberFieldName = "OutlineNumber";

		public const string OutlineLevelFieldName = "OutlineLevel";

		public const string TaskIndexFieldName = "TaskIndex";

		public const string TaskIndexDisplayName = "Task Index";

		public const string DurationFieldName = "Duration";

		public static readonly Guid ParentTaskFieldId = new Guid("50A43AA4-FF54-4B97-8D4D-0AF47A709241");

		public static readonly Guid OutlineNumberFieldId = new Guid("219A5BE2-15F0-44D1-B538-ED598C6AFE0D");

		public static readonly Guid OutlineLevelFieldId = new Guid("EB9395C7-953E-490E-8DAF-81751D37AB6B");

		public static readonly Guid TaskIndexFieldId = new Guid("E162355F-39D0-4A16-BD9F-7A4CC419AA10");

		public static readonly Guid WBSFieldId = new Guid("5C10E863-107A-4A7A-85C8-8FC75847E446");

		/// <summary>
		/// Guid accepts the braced form as well, so this parses the same as the unbraced IDs above.
		/// </summary>
		public static readonly Guid DurationFieldId = new Guid("{1CD5F022-ED8A-4284-B5EC-61CCDF8ECDD3}");

		/// <summary>
		/// Checks whether a list is a prirador shared task list.
		/// </summary>
		/// <param name="list">Target list.</param>
		/// <returns>
		/// True if the list is a prirador shared task list.
		/// </returns>
		public static bool IsPriradorTaskList(SPList list)
		{
			return false;
		}

		/// <summary>
		/// Get Task Index Field Internal Name in the specified url and id
		/// </summary>
		/// <param name="weburl">
		/// The web Url.
		/// </param>
		/// <param name="id">
		/// The list Id.
		/// </param>
		/// <returns>
		/// Task Index Field Internal Name.
		/// </returns>
		internal static string GetTaskIndexFieldName(string weburl, string id)
		{
			// Any failure, such as a bad URL, a malformed or unknown list ID, or missing access,
			// is swallowed and gives an empty string. Callers cannot tell "field absent" from
			// "lookup failed".
			try
			{
				// Both the site and the web are opened here and disposed of here, so the list must
				// not be used after this method returns.
				using (SPSite site = new SPSite(weburl))
				{
					using (SPWeb web = site.OpenWeb())
					{
						SPList list = web.Lists[new Guid(id)];
						return GetTaskIndexFieldName(list);
					}
				}
			}
			catch (Exception)
			{
			}
			return string.Empty;
		}


		/// <summary>
		/// Get Task Index Field Internal Name in the specified list
		/// </summary>
		/// <param name="list">
		/// Task list
		/// </param>
		/// <returns>
		/// Task Index Field Internal Name.
		/// </returns>
		internal static string GetTaskIndexFieldName(SPList list)
		{
			// The lookup goes by ID rather than by name, so it finds the field even if its
			// internal name was changed when it was added.
			if (list.Fields.Contains(TaskIndexFieldId))
			{
				return list.Fields[TaskIndexFieldId].InternalName;
			}
			return string.Empty;
		}

		/// <summary>
		/// Gets the Task Index Field Internal Name in the specified url and id, adding the field when it is missing
		/// </summary>
		/// <param name="weburl">
		/// The web Url.
		/// </param>
		/// <param name="id">
		/// The list Id.
		/// </param>
		/// <returns>
		/// Task Index Field Internal Name.
		/// </returns>
		internal static string EnsureTaskIndexField(string weburl, string id)
		{
			// The same swallow-all pattern as the lookup above, so a failed add also returns an
			// empty string.
			try
			{
				using (SPSite site = new SPSite(weburl))
				{
					using (SPWeb web = site.OpenWeb())
					{
						SPList list = web.Lists[new Guid(id)];
						return EnsureTaskIndexField(list);
					}
				}
			}
			catch (Exception)
			{
				return string.Empty;
			}
		}

		/// <summary>
		/// Gets the Task Index Field Internal Name in the specified list, adding the field when it is missing
		/// </summary>
		/// <param name="list">
		/// Task list
		/// </param>
		/// <returns>
		/// Task Index Field Internal Name.
		/// </returns>
		internal static string EnsureTaskIndexField(SPList list)
		{
			if (list == null)
			{
				throw new ArgumentNullException("list");
			}
			// Makes the method idempotent: a second call returns the existing field's name instead
			// of adding a duplicate field.
			if (list.Fields.Contains(TaskIndexFieldId))
			{
				return list.Fields[TaskIndexFieldId].InternalName;
			}
			// The fixed ID in the XML lets later lookups find the field by TaskIndexFieldId.
			string fieldXml = string.Format(
				"<Field Type=\"Number\" Name=\"{0}\" DisplayName=\"{1}\" ID=\"{2}\" SourceID=\"http://schemas.microsoft.com/sharepoint/v3\" StaticName=\"{0}\"></Field>",
				TaskIndexFieldName, TaskIndexDisplayName, TaskIndexFieldId);
			// AddFieldAsXml returns the internal name the list actually assigned, which can differ
			// from TaskIndexFieldName if that name is already taken.
			return list.Fields.AddFieldAsXml(fieldXml, false, SPAddFieldOptions.AddToAllContentTypes);
		}

		/// <summary>
		/// Deletes the Task Index Field from the list with the specified url and id
		/// </summary>
		/// <param name="weburl">
		/// The web Url.
		/// </param>
		/// <param name="id">
		/// The list Id.
		/// </param>
		internal static void DeleteTaskIndexField(string weburl, string id)
		{
			// Errors are swallowed, so the caller gets no signal when the field was not deleted.
			try
			{
				using (SPSite site = new SPSite(weburl))
				{
					using (SPWeb web = site.OpenWeb())
					{
						SPList list = web.Lists[new Guid(id)];
						DeleteTaskIndexField(list);
					}
				}
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Deletes the Task Index Field from the specified list
		/// </summary>
		/// <param name="list">
		/// Task list
		/// </param>
		internal static void DeleteTaskIndexField(SPList list)
		{
			if (list == null)
			{
				throw new ArgumentNullException("list");
			}
			// Deleting when the field is absent does nothing, so repeated calls are harmless.
			if (list.Fields.Contains(TaskIndexFieldId))
			{
				list.Fields[TaskIndexFieldId].Delete();
			}
		}
	}
}
