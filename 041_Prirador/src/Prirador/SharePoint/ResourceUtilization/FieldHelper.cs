/*
 * Reads SharePoint list fields for configuration screens: it picks fields as key and title pairs,
 * names a field's display type with a short string, and converts raw values such as integers and
 * slash-separated dates. GetSortedFields keys pairs by internal name and sorts them by title,
 * while GetFilteredFields keys them by field ID and keeps the order of the list's fields.
 * GetFieldDisplayType opens the site and web by URL and passes the field to GetDisplayTypeName,
 * which recurses into the target list's field for each dependent lookup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System.Globalization;
using System.Web.UI.WebControls;
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Prirador.SharePoint.ResourceUtilization")] // built in 058; 041 uses these helpers from there

namespace Prirador.SharePoint.ResourceUtilization
{
	/// <summary>
	///     Класс с общими методами
	/// </summary>
	internal static class FieldHelper
	{
		/// <summary>
		/// Проверяет, что поле нельзя использовать для фильтрации
		/// </summary>
		/// <param name="field">Поле</param>
		/// <returns>true, если поле не подходит</returns>
		private static bool IsUnsupportedField(SPField field)
		{
			// Any non-filterable field is excluded, as are URL, multi-line text and multi-column
			// fields whatever their Filterable flag.
			return field is SPFieldUrl || field is SPFieldMultiLineText || field is SPFieldMultiColumn || !field.Filterable;
		}

		/// <summary>
		///     Возвращает список полей в списке, доступных для использования в кладыбле
		/// </summary>
		/// <param name="list">Список в котором осуществляется поиск полей</param>
		/// <returns>Список полей</returns>
		public static List<KeyValuePair<string, string>> GetSortedFields(SPList list)
		{
			var result = new List<KeyValuePair<string, string>>();
			// Only titled, visible, non-computed fields that pass the filter check are kept, keyed
			// by internal name.
			foreach (SPField field in list.Fields)
				if (!string.IsNullOrEmpty(field.Title) && (!field.Hidden) && (field.Type != SPFieldType.Computed) && (!FieldHelper.IsUnsupportedField(field)))
					result.Add(new KeyValuePair<string, string>(field.InternalName.ToString(), field.Title));

			// Ordinal-culture comparison of titles, so the result reaches the caller already
			// sorted by display name.
			result.Sort(
				delegate(KeyValuePair<string, string> item1,
					KeyValuePair<string, string> item2)
					{ return item1.Value.CompareTo(item2.Value); });
			return result;
		}

		/// <summary>
		/// Возвращает список полей
		/// </summary>
		/// <param name="list">список</param>
		/// <param name="filter">фильтр</param>
		/// <returns>список полей</returns>
		public static List<KeyValuePair<string, string>> GetFilteredFields(SPList list, FieldFilter filter)
		{
			var result = new List<KeyValuePair<string, string>>();
			foreach (SPField field in list.Fields)
			{
				// Attachments, computed, hidden and untitled fields are skipped before any flag is
				// tested.
				if (!String.IsNullOrEmpty(field.Title) && field.Type != SPFieldType.Attachments && field.Type != SPFieldType.Computed && (!field.Hidden))
					if (filter == FieldFilter.All ||
						((filter & FieldFilter.DateTime) == FieldFilter.DateTime && field.Type == SPFieldType.DateTime) ||
						((filter & FieldFilter.Number) == FieldFilter.Number && field.Type == SPFieldType.Number) ||
						((filter & FieldFilter.Text) == FieldFilter.Text && field.Type == SPFieldType.Text) ||
						((filter & FieldFilter.User) == FieldFilter.User && field.Type == SPFieldType.User) ||
						((filter & FieldFilter.Lookup) == FieldFilter.Lookup && field.Type == SPFieldType.Lookup && !field.ReadOnlyField && ((SPFieldLookup)field).ParentList.ID == list.ID) ||
						((filter & FieldFilter.Note) == FieldFilter.Note && field.Type == SPFieldType.Note))
						result.Add(new KeyValuePair<string, string>(field.Id.ToString(), field.Title));
			}
			return result;
		}

		/// <summary>
		/// Пытается привести значение к типу INT, возвращает -1 в случае неудачи 
		/// </summary>
		/// <param name="valueToConvert">значение</param>
		/// <returns>число</returns>
		public static int ToInt32OrMinusOne(object valueToConvert)
		{
			// Null, and any value Convert cannot turn into an int, yield -1, so a real -1 cannot
			// be told apart from a failure.
			if (valueToConvert == null)
				return -1;
			try
			{
				// Fractional numbers round to even, so 3.6 gives 4 and 2.5 gives 2.
				return Convert.ToInt32(valueToConvert);
			}
			catch { }
			return -1;
		}

		/// <summary>
		/// Возвращает внутреннее имя типа
		/// </summary>
		/// <param name="url">Url</param>
		/// <param name="listId">ИД списка</param>
		/// <param name="internalFieldName">Имя поля</param>
		/// <returns>Тип</returns>
		public static string GetFieldDisplayType(string url, string listId, string internalFieldName)
		{
			// Site and web are disposed when the method returns.
			using (SPSite site = new SPSite(url))
			{
				using (SPWeb web = site.OpenWeb())
				{
					// A list ID that is not a GUID or not in the web throws here, outside the try.
					SPList list = web.Lists[new Guid(listId)];
					try
					{
						// A missing internal name makes this throw, and the method then returns an
						// empty string.
						SPField field = list.Fields.GetFieldByInternalName(internalFieldName);
						return FieldHelper.GetDisplayTypeName(field);
					}
					catch { }
					return string.Empty;
				}
			}
		}

		/// <summary>
		/// Возвращает имя типа поля
		/// </summary>
		/// <param name="field">Поле</param>
		/// <returns>Имя типа</returns>
		public static string GetDisplayTypeName(SPField field)
		{
			try
			{
				// Types not named here, and any failing cast or lookup, fall through to the
				// field's TypeAsString.
				switch (field.Type)
				{
					case SPFieldType.Text:
						return "Text";
					case SPFieldType.Number:
						if (((SPFieldNumber)field).ShowAsPercentage)
							return "Percent";
						return "Number";
					case SPFieldType.DateTime:
						if (((SPFieldDateTime)field).DisplayFormat == SPDateTimeFieldFormatType.DateOnly)
							return "Date";
						return "DateTime";
					case SPFieldType.User:
						if (((SPFieldUser)field).AllowMultipleValues)
							return "Users";
						return "User";
					case SPFieldType.Lookup:
						SPFieldLookup lookupField = (SPFieldLookup)field;
						// Dependent lookups open the lookup's web and describe the target field,
						// giving for example "DLookup:Text".
						if (lookupField.IsDependentLookup)
						{
							using (SPWeb web = field.ParentList.ParentWeb.Site.OpenWeb(lookupField.LookupWebId))
							{
								return "DLookup:" + FieldHelper.GetDisplayTypeName(web.Lists[new Guid(lookupField.LookupList)].Fields.GetFieldByInternalName(lookupField.LookupField));
							}
						}
						if (lookupField.AllowMultipleValues)
							return "Lookups";
						return "Lookup";
					case SPFieldType.Choice:
						return "Choice";
					case SPFieldType.URL:
						return "Hiperlink";
					case SPFieldType.Note:
						if (((SPFieldMultiLineText)field).RichText)
							return "Html";
						return "Note";
					case SPFieldType.Counter:
						return "Counter";
					case SPFieldType.Calculated:
						SPFieldCalculated calcField = (SPFieldCalculated)field;
						if (calcField.OutputType == SPFieldType.DateTime &&
							calcField.DateFormat == SPDateTimeFieldFormatType.DateOnly)
							return "Calculated:Date";
						// Other output types use the enum name, so a numeric formula gives
						// "Calculated:Number".
						return "Calculated:" + calcField.OutputType.ToString();
				}
			}
			catch { }
			return field.TypeAsString;
		}

		/// <summary>
		/// Возвращает значение, приведенное к типу
		/// </summary>
		/// <param name="stringValue">значение</param>
		/// <param name="type">тип</param>
		/// <returns>приведенное значение</returns>
		public static string NormalizeDateValue(string stringValue, SPFieldType type)
		{
			// Empty input and every type other than DateTime come back unchanged.
			string result = stringValue;

			if (string.IsNullOrEmpty(stringValue))
				return result;


			if (type == SPFieldType.DateTime)
			{
				string[] arrayDTime = null;

				try
				{
					arrayDTime = stringValue.Split('/');
					// Reads the parts as month/day/year: first and second parts 3 and 7 become 03
					// and 07, the third part leads as is, and "T00:00:00Z" is appended; fewer than
					// three parts or a non-numeric month or day returns the input.
					result = arrayDTime[2] + "-" + PadTwoDigits(arrayDTime[0]) + "-" + PadTwoDigits(arrayDTime[1]) + "T00:00:00Z";
				}
				catch (Exception)
				{
					result = stringValue;
				}
			}
			return result;
		}

		/// <summary>
		/// Parses the text only to check it is a number, throwing FormatException otherwise; "5"
		/// becomes "05", while "05" and "12" stay as they are.
		/// </summary>
		private static string PadTwoDigits(string strValue)
		{
			int temp = int.Parse(strValue, CultureInfo.InvariantCulture);
			if (temp < 10 && !strValue.StartsWith("0", StringComparison.Ordinal))
				strValue = "0" + strValue;
			return strValue;
		}

		/// <summary>
		/// The "B" format wraps the GUID in braces, and the hex letters are then upper-cased.
		/// </summary>
		public static string ToBracedUpper(Guid guid)
		{
			return guid.ToString("B").ToUpper(CultureInfo.InvariantCulture);
		}

	}
}
