/*
 * Masked text box for license codes: the mask symbol C accepts only characters from CharacterSet,
 * while all other mask symbols use the base handling.
 */
using System;
using System.Windows.Forms;

namespace ZaltaVex.Licensing.v3 {
    [Serializable]
    internal class LicenseCodeTextBox : PromptMaskedEdit {
        private string _characterSet;
        private string _characterSetUpper;

        public string CharacterSet {
            get { return _characterSet; }
            set {
                _characterSet = value;
                // The cached uppercase copy is cleared, so MaskCase rebuilds it from the new set
                // on its next use.
                _characterSetUpper = null;
            }
        }

        internal override MaskCharacter GetMaskCharacter(char maskSymbol, int count) {
            if (maskSymbol == 'C') {
                return new MaskCharacter(MaskCase);
            } else {
                return base.GetMaskCharacter(maskSymbol, count);
            }
        }

        private bool MaskCase(ref char c, CharacterCasing casing) {
            // Without a character set, no character is accepted for C.
            if (_characterSet == null) {
                return false;
            }

            // With Upper casing, a character matches if it or its uppercase form is in the
            // uppercased set, and it is stored uppercase, e.g. 'a' with set "A1" becomes 'A';
            // otherwise matching is exact and case-sensitive.
            if (casing == CharacterCasing.Upper) {
                char upper = char.ToUpper(c);
                if (_characterSetUpper == null) {
                    _characterSetUpper = _characterSet.ToUpper();
                }
                if (_characterSetUpper.IndexOf(c) != -1 || _characterSetUpper.IndexOf(upper) != -1) {
                    c = upper;
                    return true;
                } else {
                    return false;
                }
            } else {
                return (_characterSet.IndexOf(c) != -1);
            }
        }
    }
}
