/*
 * Fills text templates by replacing named placeholders, strips marked sections from generated
 * output, and issues sequential instance ids. The id counter lives in the license context's Items,
 * so ids are unique only within one context.
 */
using System;
using System.Text;

namespace ZaltaVex.Licensing.v3
{
	internal sealed class TemplateFormatter
	{
		private TemplateFormatter()
		{
		}

		public static string Format(string template, string[] variableNames, string[] values)
		{
			if (template == null)
				return null;
			// A template containing an underscore is treated as a resource key and replaced by its
			// looked-up text first.
			if (template.IndexOf('_') > -1)
				template = SR.GetString(template);
			StringBuilder sb = new StringBuilder(template);
			string s = sb.ToString();
			int i = s.IndexOf('{');
			while (i > -1)
			{
				// "{{" loses one brace and the search resumes past the kept one, so "{{x}" leaves
				// "{x}".
				if (i < s.Length - 1 && s[i + 1] == '{')
				{
					sb.Remove(i, 1);
					s = sb.ToString();
					i = s.IndexOf('{', i + 1);
					continue;
				}
				int n = s.IndexOf('}', i);
				if (n == -1)
					break; // missing closing brace -- leave it alone
				// A run of closing braces is collapsed to one, e.g. "{a}}}" acts as "{a}".
				while (n < s.Length - 1 && s[n + 1] == '}')
				{
					sb.Remove(n, 1);
					s = sb.ToString();
					n = s.IndexOf('}', n);
				}
				if (n == -1)
					break;
				if (n > i + 1)
				{
					string text = "";
					bool bFound = false;
					if (variableNames != null && variableNames.Length != 0)
					{
						for (int index = 0; index < variableNames.Length; index++)
						{
							// Names match case-insensitively against the whole text between the
							// braces; values must be at least as long as variableNames.
							if (variableNames[index] != null && variableNames[index].Length
								== n - i - 1 && String.Compare(s, i + 1, variableNames[index], 
								0, n - i - 1, true) == 0)
							{
								bFound = true;
								text = values[index];
								// A null value, or one equal to its own name, is looked up as a
								// resource for "UI_" names; a null result becomes "".
								if (text == null || text == variableNames[index])
								{
									if (variableNames[index].StartsWith("UI_"))
										text = SR.GetString(variableNames[index]);
								}
								if (text != null)
									break;
								else
									text = "";
								break;
							}
						}
					}
					if (bFound)
					{
						sb.Remove(i, n - i + 1);
						sb.Insert(i, text);
						// Scanning resumes after the inserted text, so placeholders inside values
						// are not expanded.
						n = i + text.Length;
						s = sb.ToString();
					}
					else
					{
						// Unknown placeholders stay as written.
						n = i + 1;
					}
				}
				if (n >= s.Length)
					break;
				i = s.IndexOf('{', n);
			}
			return s;	
		}

		public static string RemoveSection(string output, string section)
		{
			if (output == null || section == null)
				return output;
			int iStartIndex = output.IndexOf(String.Format("<!-- {0} START -->", section));
			if (iStartIndex == -1)
				return output;
			string sEnd = String.Format("<!-- {0} END -->", section);
			int iEndIndex = output.IndexOf(sEnd, iStartIndex);
			if (iEndIndex == -1)
			{
				// Apparently no end for this section
				return output.Substring(0, iStartIndex);
			}
			// The extra one also drops the character after the end marker, clamped to the string's
			// end.
			int iAfterIndex = iEndIndex + sEnd.Length + 1;
			if (iAfterIndex > output.Length)
				iAfterIndex = output.Length;
			return output.Substring(0, iStartIndex) + output.Substring(iAfterIndex);
		}

		/// <summary>
		/// Creates a unique instance id that can be used as part of replacable runtime templates
		/// </summary>
		/// <param name="context">the current license context</param>
		/// <returns>the instance id</returns>
		public static string CreateInstanceId(SecureLicenseContext context)
		{
			if (context == null)
				throw new ArgumentNullException("context");
			object o = context.Items["__TemplateInstanceId"];
			int id;
			if (o == null)
			{
				// The first call for a context returns "1" and stores 2 for the next.
				o = 2;
				id = 1;
			}
			else
			{
				id = (int)o;
				o = id + 1;
			}
			context.Items["__TemplateInstanceId"] = o;
			return id.ToString();
		}
	}
}
