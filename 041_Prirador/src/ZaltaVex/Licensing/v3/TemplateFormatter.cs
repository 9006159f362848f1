namespace ZaltaVex.Licensing.v3 {
	
	/// <summary>
	/// Utility functions
	/// </summary>
	internal sealed class TemplateFormatter {
		
		private TemplateFormatter() {
		}
		
		/// <summary>
		/// Processes tokens of the form {name} and replaces them with the value associated with the token
		/// </summary>
		/// <param name="input">The string to tranform</param>
		/// <param name="keys">The array of keys to replace.</param>
		/// <param name="values">The array of values to replace, matched to keys by index.</param>
		/// <returns>Returns the processed string</returns>
		public static string FormatTemplate(string input, string[] keys, string[] values) {
			if ((input == null)) {
				return null;
			}
			// Input containing '_' is treated as a message key and replaced by its localized text
			// before tokens are processed.
			if ((0 <= input.IndexOf('_'))) {
				input = LicenseMessages.GetString(input, new object[0]);
			}
			System.Text.StringBuilder sb = new System.Text.StringBuilder(input);
			string nameString = sb.ToString();
			int begin = nameString.IndexOf('{');
			for (; (0 <= begin); ) {
				// "{{" is collapsed to a literal "{" and the scan resumes after it.
				if (((begin < (nameString.Length - 1)) 
							&& ('{' == nameString[(begin + 1)]))) {
					sb.Remove(begin, 1);
					nameString = sb.ToString();
					begin = nameString.IndexOf('{', (begin + 1));
				}
				else {
					int end = nameString.IndexOf('}', begin);
					if ((-1 != end)) {
						// "}}" runs are collapsed one brace at a time, and the last brace closes
						// the token.
						for (; ((end < (nameString.Length - 1)) 
									&& ('}' == nameString[(end + 1)])); ) {
							sb.Remove(end, 1);
							nameString = sb.ToString();
							end = nameString.IndexOf('}', end);
						}
					}
					// An unclosed '{' ends processing, leaving the rest unchanged.
					if ((0 > end)) {
						break;
					}
					else if ((end > (begin + 1))) {
						string value = "";
						bool matched = false;
						if (((keys != null) 
									&& (0 < keys.Length))) {
							for (int i = 0; (i < keys.Length); i = (i + 1)) {
								if (((null != keys[i]) 
											&& ((keys[i].Length == (end - (begin + 1))) 
											&& (0 == string.Compare(nameString, (begin + 1), keys[i], 0, (end - (begin + 1)), true))))) {
									matched = true;
									value = values[i];
									// A null value, or one equal to its key, falls back to a
									// message lookup for keys starting with "UI_". Otherwise a
									// null value becomes empty.
									if (((value == null) 
												|| (value == keys[i]))) {
										if (keys[i].StartsWith("UI_")) {
											value = LicenseMessages.GetString(keys[i], new object[0]);
										}
									}
									if ((value != null)) {
										break;
									}
									else {
										value = "";
										break;
									}
								}
							}
						}
						if (matched) {
							sb.Remove(begin, ((end - begin) 
											+ 1));
							sb.Insert(begin, value);
							// The scan resumes after the inserted text, so values are never
							// re-expanded. For example, "Hi {NAME}!" with key "name" and value
							// "Ann" gives "Hi Ann!".
							end = (begin + value.Length);
							nameString = sb.ToString();
						}
						else {
							end = (begin + 1);
						}
					}
					if ((end >= nameString.Length)) {
						break;
					}
					begin = nameString.IndexOf('{', end);
				}
			}
			return nameString;
		}
		
		/// <summary>
		/// Removes the block enclosed by the "&lt;!-- name START --&gt;" and "&lt;!-- name END --&gt;" comments, together with the character that follows the end comment.
		/// If the end comment is missing, everything from the start comment on is removed.
		/// </summary>
		/// <param name="template">The template to process.</param>
		/// <param name="keys">The name of the block to remove.</param>
		/// <returns>Returns a processed string </returns>
		public static string RemoveCommentBlock(string template, string keys) {
			if (((template == null) 
						|| (keys == null))) {
				return template;
			}
			int indexBeginToken = template.IndexOf(string.Format("<!-- {0} START -->", keys));
			if ((indexBeginToken == -1)) {
				return template;
			}
			string closeBlockToken = string.Format("<!-- {0} END -->", keys);
			int indexCloseToken = template.IndexOf(closeBlockToken, indexBeginToken);
			if ((indexCloseToken == -1)) {
				return template.Substring(0, indexBeginToken);
			}
			// The +1 also drops the one character after the end comment, typically a line break.
			// Clamped when the comment ends the template.
			int indexAfterBlock = (indexCloseToken + (closeBlockToken.Length + 1));
			if ((indexAfterBlock > template.Length)) {
				indexAfterBlock = template.Length;
			}
			return (template.Substring(0, indexBeginToken) 
						+ template.Substring(indexAfterBlock));
		}
		
		/// <summary>
		/// Returns how many times a template has been processed within the given request, counting from 1.
		/// This is used to generate a different unique id when the same template is used more than once.
		/// Please note this function is not thread-safe.
		/// </summary>
		/// <param name="context">Execution context</param>
		/// <returns>A string with the current count</returns>
		public static string NextTemplateInstanceId(LicenseRequest context) {
			if ((context == null)) {
				throw new System.ArgumentNullException("context");
			}
			// The count is stored per request in Items. The first call returns "1", the next "2",
			// and so on.
			object val = context.Items["__TemplateInstanceId"];
			int ret;
			if ((val == null)) {
				val = ret = 1;
			}
			else {
				ret = (((int)(val)) + 1);
				val = ret;
			}
			context.Items["__TemplateInstanceId"] = val;
			return ret.ToString();
		}
	}
}
