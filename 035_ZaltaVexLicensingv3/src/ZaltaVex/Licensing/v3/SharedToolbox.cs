using System;
using System.Text;
using System.Windows.Forms;

namespace ZaltaVex.Licensing.v3
{
    /// <summary>
    /// Helpers shared by the runtime and its codes: stable hashes, CRC, codes in a character set,
    /// URL checks and the clipboard. No copy holds the class; written from its callers.
    /// Scramble, which unscrambles hidden key data, is not in any copy and is not written: it
    /// refuses, so hidden data stays hidden and a check that needs it fails.
    /// </summary>
    public static class SharedToolbox
    {
        /// <summary>The character set used when a caller gives none (SerialNumberInfo's default).</summary>
        private const string DefaultCharacterSet = "U9VWT2FG3Q7RS0AC1DEYMNX6P8HJ4KL5";

        /// <summary>A hash that is the same in every process (FNV-1a over the UTF-16 text).</summary>
        public static int GetHashCode(string value)
        {
            unchecked
            {
                uint hash = 2166136261;
                foreach (char c in value ?? string.Empty)
                {
                    hash = (hash ^ c) * 16777619;
                }
                return (int)hash;
            }
        }

        public static int GetShortHashCode(string value)
        {
            int hash = GetHashCode(value);
            return (hash ^ (hash >> 16)) & 0xFFFF;
        }

        public static int Crc16(byte[] data)
        {
            return Crc16(data, 0, data.Length);
        }

        /// <summary>CRC-16 (polynomial 0xA001) of count bytes from offset.</summary>
        public static int Crc16(byte[] data, int offset, int count)
        {
            int crc = 0;
            for (int i = offset; i < offset + count; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1;
            }
            return crc;
        }

        public static string ByteToString(byte[] data, string characterSet)
        {
            return ByteToString(data, characterSet, -1, 0, data.Length, false);
        }

        /// <summary>
        /// Writes count bytes from offset as a number in base characterSet.Length, most significant
        /// digit first; groupSize above zero inserts a dash every groupSize characters.
        /// </summary>
        public static string ByteToString(byte[] data, string characterSet, int groupSize, int offset, int count, bool keepLeadingZeros)
        {
            if (characterSet == null)
                characterSet = DefaultCharacterSet;
            byte[] number = new byte[count];
            Buffer.BlockCopy(data, offset, number, 0, count);
            int radix = characterSet.Length;
            StringBuilder digits = new StringBuilder();
            int start = 0;
            while (start < number.Length)
            {
                int remainder = 0;
                for (int i = start; i < number.Length; i++)
                {
                    int value = (remainder << 8) | number[i];
                    number[i] = (byte)(value / radix);
                    remainder = value % radix;
                }
                digits.Insert(0, characterSet[remainder]);
                while (start < number.Length && number[start] == 0)
                    start++;
            }
            if (keepLeadingZeros)
                for (int i = 0; i < count && data[offset + i] == 0; i++)
                    digits.Insert(0, characterSet[0]);
            if (groupSize > 0)
                for (int i = digits.Length - groupSize; i > 0; i -= groupSize)
                    digits.Insert(i, '-');
            return digits.ToString();
        }

        /// <summary>The reverse of ByteToString; characters not in the set (such as dashes) are skipped.</summary>
        public static byte[] StringToByte(string value, string characterSet, int groupSize)
        {
            return StringToByte(value, characterSet);
        }

        public static byte[] StringToByte(string value, string characterSet)
        {
            if (characterSet == null)
                characterSet = DefaultCharacterSet;
            int radix = characterSet.Length;
            byte[] number = new byte[0];
            foreach (char c in value)
            {
                int digit = characterSet.IndexOf(c);
                if (digit == -1)
                    continue;
                int carry = digit;
                for (int i = number.Length - 1; i >= 0; i--)
                {
                    int v = number[i] * radix + carry;
                    number[i] = (byte)v;
                    carry = v >> 8;
                }
                while (carry > 0)
                {
                    byte[] longer = new byte[number.Length + 1];
                    Buffer.BlockCopy(number, 0, longer, 1, number.Length);
                    longer[0] = (byte)carry;
                    carry >>= 8;
                    number = longer;
                }
            }
            return number;
        }

        /// <summary>Not in any copy; it would reveal hidden key data, so it refuses.</summary>
        public static byte[] Scramble(byte[] data)
        {
            throw new SecureLicenseException("E_InvalidPublicKey");
        }

        /// <summary>Not in any copy; it would reveal a hidden string, so it refuses.</summary>
        public static string Decode(string hidden)
        {
            throw new NotSupportedException("E_HiddenString");
        }

        /// <summary>True for an absolute http or https URL; otherwise false, or E_InvalidUrl when throwOnError.</summary>
        public static bool ValidateUrl(string url, bool throwOnError)
        {
            Uri uri;
            if (url != null && Uri.TryCreate(url, UriKind.Absolute, out uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
                return true;
            if (throwOnError)
                throw new SecureLicenseException("E_InvalidUrl", url);
            return false;
        }

        /// <summary>Shows the URL: a web request is redirected to it, otherwise the browser opens it.</summary>
        public static void OpenUrl(string url, bool throwOnError)
        {
            ValidateUrl(url, throwOnError);
            if (System.Web.HttpContext.Current != null)
                System.Web.HttpContext.Current.Response.Redirect(url, false);
            else
                System.Diagnostics.Process.Start(url);
        }

        public static object GetClipboard(string format)
        {
            return Clipboard.GetData(format);
        }

        public static void SetClipboard(string format, object data)
        {
            if (data == null)
                Clipboard.Clear();
            else
                Clipboard.SetData(format, data);
        }
    
        /// <summary>Window message numbers the edit controls handle.</summary>
        public static class Win32
        {
            public static class WM
            {
                public const int SETFOCUS = 0x0007, CTLCOLOREDIT = 0x0133, CUT = 0x0300, COPY = 0x0301, PASTE = 0x0302, CLEAR = 0x0303, UNDO = 0x0304;
            }

            public static class EM
            {
                public const int UNDO = 0x00C7;
            }
        }
}
}
