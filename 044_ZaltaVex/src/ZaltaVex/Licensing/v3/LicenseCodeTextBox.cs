/*
 * A masked edit box in which the mask character 'C' accepts only characters from a settable set,
 * optionally turning them to upper case. All other mask characters go to the base class's parsing.
 */
namespace ZaltaVex.Licensing.v3
{
    using System;

    [Serializable]
    internal class LicenseCodeTextBox : PromptMaskedEdit
    {
        private string _characterSet;
        private string _characterSetUpper;

        public LicenseCodeTextBox()
        {
        }

        /// <summary>
        /// For a 'C' in the mask, the returned delegate checks each typed character against
        /// CharacterSet.
        /// </summary>
        internal override PromptMaskedEdit.IsValidCharDelegate ParseMaskCharacter(char c, int position)
        {
            if (c == 'C')
            {
                return new PromptMaskedEdit.IsValidCharDelegate(this.IsValidCharacter);
            }
            return base.ParseMaskCharacter(c, position);
        }

        /// <summary>
        /// With no set, every character is rejected. Under upper casing, a character passes if it
        /// or its upper-case form is in the upper-cased set, and c is then rewritten. For example,
        /// with set "abc" the input 'b' is stored as 'B'.
        /// </summary>
        private bool IsValidCharacter(ref char c, System.Windows.Forms.CharacterCasing casing)
        {
            if (this._characterSet == null)
            {
                return false;
            }
            if (casing == System.Windows.Forms.CharacterCasing.Upper)
            {
                char upper = char.ToUpper(c);
                if (this._characterSetUpper == null)
                {
                    this._characterSetUpper = this._characterSet.ToUpper();
                }
                if ((this._characterSetUpper.IndexOf(c) != -1) || (this._characterSetUpper.IndexOf(upper) != -1))
                {
                    c = upper;
                    return true;
                }
                return false;
            }
            return (this._characterSet.IndexOf(c) != -1);
        }

        public string CharacterSet
        {
            get
            {
                return this._characterSet;
            }
            set
            {
                this._characterSet = value;
                // Dropping the cached upper-case copy makes the next upper-casing check rebuild it
                // from the new set.
                this._characterSetUpper = null;
            }
        }
    }
}
