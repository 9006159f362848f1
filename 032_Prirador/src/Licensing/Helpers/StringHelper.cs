namespace Prirador.Licensing.Helpers
{
	using System;

	using ZaltaVex.Licensing.v3;

	/// <summary>
	/// Вспомогательный класс для работы со строками
	/// </summary>
	public class StringHelper
	{
		/// <summary>
		/// Выделетет из строки название пространства имен
		/// </summary>
		/// <param name="typeWithNamespace">Строка с именами класса и пространства имен</param>
		/// <returns>Пространство имен</returns>
		internal static string GetNamespace(string typeWithNamespace)
		{
			// With no comma IndexOf returns -1 and the whole string is returned.
			int startIndex = typeWithNamespace.IndexOf(',');
			string mspace = typeWithNamespace.Substring(startIndex + 1);

			if (!string.IsNullOrEmpty(mspace))
				return mspace;
			else
				throw new Exception();
		}

		/// <summary>
		/// Выделетет из строки название класса
		/// </summary>
		/// <param name="typeWithNamespace">Строка с именами класса и пространства имен</param>
		/// <returns>Название класса</returns>
		internal static string GetType(string typeWithNamespace)
		{
			// Takes the text before the first comma; an empty first part throws.
			string[] massive = typeWithNamespace.Split(',');
			if (!string.IsNullOrEmpty(massive[0]))
				return massive[0];
			else
				throw new Exception();
		}

		/// <summary>
		/// Вывод информации о лицензии в формате понятных строк
		/// </summary>
		/// <param name="exc">Матодержащее исключение</param>
		/// <returns>Информация о лицензии</returns>
		internal static string FormatLicenseException(Exception exc)
		{
			string str = string.Empty;

			if (exc == null)
				return str;

			// Without an inner exception the outer message is used, since license reasons ride
			// only on the inner NoLicenseException.
			if (exc.InnerException == null)
				return exc.Message;

			NoLicenseException nle = exc.InnerException as NoLicenseException;
			if (nle == null)
				if (exc.InnerException != null)
					return exc.InnerException.Message;
				else
					return exc.Message;

			// Each reason is followed by "</br>", so the result is meant for HTML output; nested
			// errors follow the reason after ": ".
			foreach (ValidationRecord vrecord in nle.Reasons)
			{
				str += vrecord.Reason + " ";

				if (vrecord.Errors.Count > 0)
				{
					str += ": ";

					foreach (ValidationRecord vrecord2 in vrecord.Errors)
					{
						if (vrecord2 != null)
							str += vrecord2.Reason + " ";
					}
					str += "</br>";
				}
				else
					str += "</br>";
			}

			return str;
		}
	}
}
