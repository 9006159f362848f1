/*
 * Wraps a SharePoint note (rich-text) value and exposes views of it for data binding. OriginalText
 * holds the raw markup, and every change to it raises change events for all three text properties.
 * Text strips tags and turns closing div tags into line breaks. ShortText strips every tag, joins
 * the result onto one line and caps it at 64 characters. Equality compares only the raw text.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Text.RegularExpressions;

namespace Prirador.SharePoint.GanttView
{
	public class SPNote : INotifyPropertyChanged
	{
		string originalText;

		public SPNote()
		{
		}

		public SPNote(string original)
		{
			OriginalText = original;
		}

		public string OriginalText
		{
			get { return originalText; }
			set
			{
				if (originalText != value)
				{
					originalText = value;
					// Text and ShortText are derived from OriginalText, so bound views of them
					// need refreshing too.
					FirePropertyChanged("OriginalText");
					FirePropertyChanged("Text");
					FirePropertyChanged("ShortText");
				}
			}
		}

		public string Text
		{
			get { return ConvertSPNoteToText(OriginalText); }
			set
			{
				// Stores the value as raw text with no equality check, so it always raises the
				// events. If "<div>a</div>" is assigned, reading Text back gives "a\r\n".
				originalText = value;
				FirePropertyChanged("OriginalText");
				FirePropertyChanged("Text");
				FirePropertyChanged("ShortText");
			}
		}

		public override string ToString()
		{
			return OriginalText;
		}

		public string ShortText
		{
			get
			{
				// "<div>a</div><div>b</div>" gives "ab" here. Every tag is removed and no line
				// breaks are inserted, unlike in Text.
				string strText = ConvertSPTextToHtml(OriginalText);
				strText = strText.Replace('\r', ' ');
				strText = strText.Replace("\n", string.Empty);

				// Longer text keeps its first 64 characters, followed by " ...".
				if (strText.Length > 64)
					return strText.Substring(0, 64) + " ...";

				return strText;

			}
		}

		private static string ConvertSPNoteToText(string strTextToConvert)
		{
			if (string.IsNullOrEmpty(strTextToConvert))
				return string.Empty;

			// Matches opening, closing and self-closing tags whose name starts with a letter.
			// ReplaceTags decides what each tag becomes.
			return Regex.Replace(strTextToConvert, @"</?(?<TagName>([A-Z][A-Z0-9]*))[^>]*/?>", ReplaceTags, RegexOptions.IgnoreCase | RegexOptions.Multiline);
		}

		private static string ConvertSPTextToHtml(string strTextToConvert)
		{
			if (string.IsNullOrEmpty(strTextToConvert))
				return string.Empty;

			return Regex.Replace(strTextToConvert, @"</?(?<TagName>([A-Z][A-Z0-9]*))[^>]*/?>", string.Empty, RegexOptions.IgnoreCase | RegexOptions.Multiline);
		}

		private static string ReplaceTags(Match match)
		{
			// Only a closing div becomes CRLF; every other tag is removed.
			if ((match.Value.StartsWith(@"</")) && (string.Equals(match.Groups["TagName"].Value, "div", StringComparison.CurrentCultureIgnoreCase)))
				return "\r\n";

			return string.Empty;
		}

		PropertyChangedEventHandler _firePropertyChanged;

		private void FirePropertyChanged(String propertyName)
		{
			if (_firePropertyChanged != null)
				_firePropertyChanged(this, new PropertyChangedEventArgs(propertyName));
		}

		public event PropertyChangedEventHandler PropertyChanged
		{
			// A lock-free add: it combines with the delegate it read and retries until
			// CompareExchange finds no other thread replaced it in between.
			add
			{
				PropertyChangedEventHandler handler = _firePropertyChanged;
				PropertyChangedEventHandler prevHandler;
				do
				{
					prevHandler = handler;
					PropertyChangedEventHandler newHandler = (PropertyChangedEventHandler)Delegate.Combine(prevHandler, value);
					handler = System.Threading.Interlocked.CompareExchange<PropertyChangedEventHandler>(ref _firePropertyChanged, newHandler, prevHandler);
				} while (handler != prevHandler);
			}
			remove
			{
				PropertyChangedEventHandler handler = _firePropertyChanged;
				PropertyChangedEventHandler prevHandler;
				do
				{
					prevHandler = handler;
					// The same retry loop as add, using Delegate.Remove.
					PropertyChangedEventHandler newHandler = (PropertyChangedEventHandler)Delegate.Remove(prevHandler, value);
					handler = System.Threading.Interlocked.CompareExchange<PropertyChangedEventHandler>(ref _firePropertyChanged, newHandler, prevHandler);
				} while (handler != prevHandler);
			}
		}

		public override bool Equals(object obj)
		{
			if (obj is SPNote)
			{
				return string.Equals(OriginalText, ((SPNote)obj).OriginalText);
			}
			// A non-SPNote argument falls back to reference equality.
			return base.Equals(obj);
		}

		public override int GetHashCode()
		{
			if (!string.IsNullOrEmpty(OriginalText))
				return OriginalText.GetHashCode();

			return base.GetHashCode();
		}
	}
}
