namespace Prirador.SharePoint.FileUploader
{
    using System;
    using System.Windows.Controls;
    using System.Windows.Input;

    /// <summary>
    /// TextBox extensions.
    /// </summary>
    internal static class TextBoxExtensions
    {
        /// <summary>
        /// Add keydown and keyup event handlers on textbox for handling the space key event.
        /// </summary>
        /// <param name="textBox">Target textbox.</param>
        public static void EnableTabHandling(this TextBox textBox)
        {
            // Validate before subscribing so a null target fails at the call site instead of
            // inside an event.
            if (textBox == null)
            {
                throw new ArgumentNullException("textBox");
            }

            // Both handlers are needed together: KeyDown suppresses the space and KeyUp inserts
            // it; subscribing only one drops spaces or doubles them.
            textBox.KeyDown += new KeyEventHandler(TextBoxKeyDown);
            textBox.KeyUp += new KeyEventHandler(TextBoxKeyUp);
        }

        /// <summary>
        /// Handle space key event on KeyDown event of the textbox.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">KeyEvent Arguments.</param>
        private static void TextBoxKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Space)
            {
                // Marks the space as handled so the text box does not insert it on KeyDown.
                e.Handled = true;
            }
        }

        /// <summary>
        /// Handle space key event on KeyUp event of the textbox.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">KeyEvent Arguments.</param>
        private static void TextBoxKeyUp(object sender, KeyEventArgs e)
        {
            // The space is inserted at the caret, replacing any selected text, and the caret
            // then moves past it.
            if (e.Key == Key.Space)
            {
                int caret = (sender as TextBox).SelectionStart;
                (sender as TextBox).SelectedText = " ";
                (sender as TextBox).Select(caret + 1, 0);
                e.Handled = true;
            }
        }        
    }
}
