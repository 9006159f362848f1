/*
 * Builds text from templates: FormatTemplate replaces {name} placeholders with the values of
 * case-insensitively matched names and collapses doubled braces. RemoveMarkedSection cuts a
 * section out of a template, bounded by HTML comment markers. NextTemplateInstanceId hands out
 * sequential ids per LicenseContext.
 */
namespace ZaltaVex.Licensing.v3 {
  using ZaltaVex.Licensing.v3;
  using System;
  using System.CodeDom.Compiler;
  using System.Collections.Generic;
  using System.Resources;
  using System.Diagnostics.CodeAnalysis;
  using System.Web;
  using System.ComponentModel;
  using System.Text;
  internal sealed class TemplateHelper {
    private TemplateHelper() { }

    /// <summary>
    /// Returns the string `s' with its substitution templates replaced with the
    /// values from the parameters list. Doubled brackets are treated as escaped.
    /// </summary>
    /// <param name="s">A String containing a set of substitution templates to insert data into</param>
    /// <param name="parameterNames">The template names to find and substitute with values</param>
    /// <param name="parameterValues">The values to substitute into the templates</param>
    public static string FormatTemplate(string s, string[] parameterNames, string[] parameterValues) {
      if (s == null) {
        return null;
      }
      // Strings containing an underscore are first passed through LocalizedStrings.aqj before
      // placeholders are scanned.
      if (s.IndexOf('_') > -1) s = LocalizedStrings.aqj(s);
      StringBuilder builder = new StringBuilder(s);
      string text = builder.ToString();
      int open = text.IndexOf('{');
      while (open > -1) {

        // "{{" is reduced to a single '{', and the scan resumes after it, so that brace never
        // opens a placeholder.
        if (open < text.Length - 1 && text[open + 1] == '{') {
          builder.Remove(open, 1);
          text = builder.ToString();
          open = text.IndexOf('{', open + 1);
          continue;
        }

        int close = (open == -1) ? -1 : text.IndexOf('}', open);
        if (close == -1) break;
        //ignore brackets escaped by doubling
        while (close != -1 && close < text.Length - 1 && text[close + 1] == '}') {
          builder.Remove(close, 1);
          text = builder.ToString();
          close = text.IndexOf('}', close);
        }
        if (close == -1) break;

        // Empty braces "{}" are left as they are.
        if (close > open + 1) {
          string value = "";
          bool found = false;
          if (parameterNames != null && parameterNames.Length > 0) {
            for (int i = 0; i < parameterNames.Length; i++) {
              // Example: "Hi {User}" with names ["user"] and values ["Ann"] gives "Hi Ann", since
              // the length-4 slice matches "user" ignoring case. parameterValues needs an entry at
              // each matched index.
              if (parameterNames[i] != null && parameterNames[i].Length == close - open - 1
                  && string.Compare(text, open + 1, parameterNames[i], 0, close - open - 1, true) == 0) {
                found = true;
                value = parameterValues[i];
                // A null value, or one equal to its own name, is looked up through aqj only for
                // names starting with "UI_". A value that is still null becomes an empty string.
                if (value == null || value == parameterNames[i]) {
                  if (parameterNames[i].StartsWith("UI_")) {
                    value = LocalizedStrings.aqj(parameterNames[i]);
                  }
                }
                if (value != null) { break; }
                value = "";
                break;
              }
            }
          }

          // The scan resumes after the inserted value, so placeholders inside substituted values
          // are never expanded.
          if (found) {
            builder.Remove(open, close - open + 1);
            builder.Insert(open, value);
            close = open + value.Length;
            text = builder.ToString();
          } else {
            // An unknown name keeps its braces, and the scan restarts just after the '{'.
            close = open + 1;
          }
        }
        if (close >= text.Length) break;
        open = text.IndexOf('{', close);
      }

      return text;
    }

    /// <summary>
    /// Example: "a&lt;!-- X START --&gt;b&lt;!-- X END --&gt;\nc" with sectionName "X" gives "ac".
    /// Without an END marker the template is cut at the START marker, and without a START marker it
    /// is returned unchanged.
    /// </summary>
    public static string RemoveMarkedSection(string template, string sectionName) {
      if (template == null || sectionName == null) return template;
      int start = template.IndexOf(string.Format("<!-- {0} START -->", sectionName));
      if (start == -1) { return template; }
      string endMarker = string.Format("<!-- {0} END -->", sectionName);
      int end = template.IndexOf(endMarker, start);
      if (end == -1) { return template.Substring(0, start); }
      // One extra character after the END marker, such as a line break, is removed too; the
      // position is clamped to the template length.
      int tail = end + endMarker.Length + 1;
      if (tail > template.Length) { tail = template.Length; }
      return template.Substring(0, start) + template.Substring(tail);
    }

    /// <summary>
    /// The first call on a context returns "1" and stores 2 under "__TemplateInstanceId" in
    /// context.d_; each later call returns the stored number and stores the next one.
    /// </summary>
    public static string NextTemplateInstanceId(LicenseContext context) {
      if (context == null) {
        throw new ArgumentNullException("context");
      }

      object templateInstanceId = context.d_["__TemplateInstanceId"];
      int result;
      if (templateInstanceId == null) {
        templateInstanceId = 2;
        result = 1;
      } else {
        result = (int)templateInstanceId;
        templateInstanceId = result + 1;
      }
      context.d_["__TemplateInstanceId"] = templateInstanceId;
      return result.ToString();
    }
  }
}
