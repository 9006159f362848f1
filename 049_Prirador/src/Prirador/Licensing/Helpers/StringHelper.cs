/*
 * Splits comma-delimited strings into their first field or their remainder. It also builds a
 * readable error message from an exception chain, listing license validation records separated by
 * HTML line breaks.
 */
using ZaltaVex.Licensing.v3;
using System;

namespace Prirador.Licensing.Helpers
{
	public class StringHelper
	{
		internal static string GetValueAfterComma(string c)
		{
			// With no comma, IndexOf returns -1 and the whole string comes back. For "a,b,c" the
			// result is "b,c", and a trailing comma throws.
			int num = c.IndexOf(',');
			string text = c.Substring(num + 1);
			if (!string.IsNullOrEmpty(text))
			{
				return text;
			}
			throw new Exception();
		}

		internal static string GetValueBeforeComma(string c)
		{
			string[] array = c.Split(new char[]
			{
				','
			});
			// An empty first field, as in ",b", throws.
			if (!string.IsNullOrEmpty(array[0]))
			{
				return array[0];
			}
			throw new Exception();
		}

		internal static string GetErrorMessage(Exception c)
		{
			string result = string.Empty;
			Exception innerException = c;
			// The loop never goes past its first pass. Only the direct InnerException is
			// inspected; otherwise the inner message, or else the outer message, is returned.
			while (innerException != null)
			{
				if (innerException.InnerException is NoLicenseException)
				{
					NoLicenseException ex = (NoLicenseException)innerException.InnerException;
					foreach (ValidationRecord current in ex.ValidationRecords)
					{
						result = result + current.Message + " ";
						if (current.SubRecords.Count > 0)
						{
							result += ": ";
							foreach (ValidationRecord validationRecord in current.SubRecords)
							{
								if (validationRecord != null)
								{
									result = result + validationRecord.Message + " ";
								}
							}
							result += "</br>";
						}
						else
						{
							result += "</br>";
						}
					}
					return result;
				}
				if (innerException.InnerException != null)
				{
					return innerException.InnerException.Message;
				}
				return c.Message;
			}
			return result;
		}
	}
}
