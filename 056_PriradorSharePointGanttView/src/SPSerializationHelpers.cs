/*
 * Converts between SharePoint wire formats and .NET values. It writes and reads fixed-width
 * "yyyy-MM-ddTHH:mm:ssZ" date strings, trims trailing zeros from invariant-culture decimal
 * strings, and builds a ResourceInfo from an XML element.
 */
using System;
using System.Globalization;
using System.Text;
using System.Xml.Linq;
using System.Xml.XPath;

namespace Prirador.SharePoint.GanttView
{
	internal static class SPSerializationHelpers
	{
		internal static String DateToZuluTimeString(DateTime srcDate)
		{
			// Each component is written as is; the value is not converted to UTC before "Z" is
			// appended.
			StringBuilder result = new StringBuilder();
			result.Append(srcDate.Year.ToString("0000"));
			result.Append("-");
			result.Append(srcDate.Month.ToString("00"));
			result.Append("-");
			result.Append(srcDate.Day.ToString("00"));
			result.Append("T");
			result.Append(srcDate.Hour.ToString("00"));
			result.Append(":");
			result.Append(srcDate.Minute.ToString("00"));
			result.Append(":");
			result.Append(srcDate.Second.ToString("00"));
			result.Append("Z");
			return result.ToString();
		}

		internal static DateTime ZuluTimeStringToDate(String srcString)
		{
			// Reads fixed character positions and ignores the trailing "Z", so input shorter than
			// 19 characters throws. The result has DateTimeKind.Unspecified.
			return new DateTime(Convert.ToInt32(srcString.Substring(0, 4)), Convert.ToInt32(srcString.Substring(5, 2)),
					Convert.ToInt32(srcString.Substring(8, 2)), Convert.ToInt32(srcString.Substring(11, 2)),
					Convert.ToInt32(srcString.Substring(14, 2)), Convert.ToInt32(srcString.Substring(17, 2)), new System.Globalization.GregorianCalendar());
		}

		internal static string UnformatDouble(String srcString)
		{
			String deciamlSeparator = CultureInfo.InvariantCulture.NumberFormat.NumberDecimalSeparator;

			// remove trailing zeroes
			int len;
			int posDecSep = srcString.IndexOf(deciamlSeparator);
			// Only the invariant "." separator counts, so "100" and strings in other culture
			// formats come back unchanged.
			if (posDecSep >= 0)
				len = srcString.Length - 1;
			else
				return srcString;

			// "1.2500" trims to "1.25". With "3.000", len falls back to the separator and the
			// result is "3", with no dot.
			while ((len > posDecSep) && (srcString[len] == '0'))
				len--;

			// Moves past the last kept digit, so that Substring includes it.
			if (len > posDecSep)
				len++;

			return srcString.Substring(0, len);
		}
		internal static bool ParseMSPResource(XElement xeResource, out ResourceInfo resource)
		{
			ResourceInfo result = new ResourceInfo();
			// int.Parse throws on a non-numeric ID; otherwise the method always returns true.
			result.ID = int.Parse(xeResource.GetSPValue("ID"));
			result.Name = xeResource.GetSPValue("Name");
			resource = result;
			return true;
		}
	}
}
