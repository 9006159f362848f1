/*
 * Collects incoming text in pieces and hands back whole lines, ended by a separator that defaults
 * to CRLF. Callers append chars or text, then call ReadLine repeatedly until it returns null.
 */
using System;
using System.Text;
using System.Collections.Generic;

namespace Prirador.Sharepoint.Activities.Net.Mail
{
    internal class LineBuffer
    {
        // Declare the internal data source.
        private System.Text.StringBuilder buffer = new System.Text.StringBuilder();

        // Command line delimiter
        protected string separator = "\r\n";

        public LineBuffer() { }

        public string Separator
        {
            // ReadLine searches for whatever separator is set at the time of that call.
            set { separator = value; }
            get { return separator; }
        }

        public void AppendChars(char[] chars)
        {
            buffer.Append(chars);
        }

        public void AppendText(string text)
        {
            buffer.Append(text);
        }

        // completed command line
        public string ReadLine()
        {
          string lineToSend = buffer.ToString();
          int delim = lineToSend.IndexOf(separator);
          if (delim == -1)
          {
              // No full line yet, so any partial text stays buffered for later appends.
              return null;
          }
          // Drops the line and its separator together. For example, the buffer "A\r\nB" returns
          // "A" and leaves "B".
          buffer.Remove(0, (delim + separator.Length));
          return lineToSend.Substring(0, delim);
        }
    }
}
