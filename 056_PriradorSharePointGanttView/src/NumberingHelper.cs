/*
 * Cycles the letter case of TextBox text on Shift+F3 or Ctrl+F3. ActivateKeyDown hooks a root
 * element, the handler transforms either the selection or the whole text, and
 * ChangeLetterTransformation picks the next case from the current one.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace Prirador.SharePoint.GanttView
{
    internal class NumberingHelper
    {
        /// <summary>
        /// Chooses by comparing the text with its own transforms: all upper gives lower, all lower
        /// gives word-capitalized, word-capitalized gives upper, anything else gives
        /// word-capitalized. So "hello world" becomes "Hello World", then "HELLO WORLD", then
        /// "hello world". Text without letters equals its upper form and comes back unchanged.
        /// </summary>
        public static string ChangeLetterTransformation(string text)
        {
            if (string.IsNullOrEmpty(text))
                return string.Empty;

            if (text == Upper(text))
                return Lower(text);
            if (text == Lower(text))
                return SentenceCase(text);
            if (text == SentenceCase(text))
                return Upper(text);
            else
                return SentenceCase(text);

        }

        #region characterTansformation
        private static string Lower(string text)
        {
            return text.ToLower();
        }
        private static string Upper(string text)
        {
            return text.ToUpper();
        }
        /// <summary>
        /// Capitalizes each letter that follows a non-letter and lowercases the rest; digits and
        /// punctuation also start a word, so "o'neil 3d" becomes "O'Neil 3D".
        /// </summary>
        private static string SentenceCase(string text)
        {
            bool wordBegin = true;
            string result = ""; 
            char currentChar;
            bool charIsLetter;
            foreach (char c in text)
            {
                currentChar = c;
                charIsLetter = char.IsLetter(currentChar);

                if (charIsLetter)
                {
                    if (wordBegin)
                    {
                        result+=char.ToUpper(currentChar);
                    }
                    else
                    {
                        result+=char.ToLower(currentChar);
                    }
                }
                else
                {
                    result+=currentChar;
                }

                wordBegin = !(charIsLetter);
            }
            return result;
        }
         
        #endregion


        public static void ActivateKeyDown(UIElement root)
        {
            if (root == null)
                throw new ArgumentNullException("element");

            // handledEventsToo is true, so the handler still runs when a child has already handled
            // the key.
            root.AddHandler(UIElement.KeyDownEvent, new KeyEventHandler(NumberHelper_KeyDown), true);
        }

        private static void NumberHelper_KeyDown(object sender, KeyEventArgs e)
        {
            if ((Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift && e.Key == Key.F3
                ||
                (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control && e.Key == Key.F3 && (e.OriginalSource is TextBox)
                )
            {
                TextBox tb = e.OriginalSource as TextBox;
                if (tb == null)
                    return;
                if (!string.IsNullOrEmpty(tb.SelectedText))
                {
                    int start = tb.SelectionStart;
                    int length = tb.SelectionLength;
                    string processingresult = ChangeLetterTransformation(tb.SelectedText);
                    tb.SelectedText = processingresult;
                    // The selection is restored over the replaced text using the new text's
                    // length.
                    tb.SelectionStart = start;
                    tb.SelectionLength = processingresult.Length;
                }
                else
                {
                    tb.Text = NumberingHelper.ChangeLetterTransformation(tb.Text);
                }
            }
        }

    }
}
