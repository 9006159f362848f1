using System;
using System.Security.Cryptography;

namespace Prirador.SharePoint.IncomingEmail.Net.Mail
{
	// Utilitity methods

	/// <summary>
	/// Contains commonly used functions.
	/// </summary>
	internal class StringHelper
	{
        /// <summary>
        /// Empty string array.
        /// </summary>
        public static string[] EmptyStrings = new string[0];

		internal static readonly char[] WhitespaceChars = new char[]{' ','\r','\n','\t'};
		/// <summary>
		/// Besides the punctuation separators, space, tab, CR and LF also count as special.
		/// </summary>
		internal static readonly char[] TSpecialChars = new char[]{'(', ')', '<', '>', '@', ',', ';', ':', '\\', '"', '\'','/','[', ']', '?', '=','{', '}',' ','\t','\r','\n'};

		/// <summary>
		/// Checks if string array is null or has no values.
		/// </summary>	
		/// <param name="array"></param>
		/// <returns>Returns null if array is null or empty.</returns>
		public static string[] NullIfEmptyArray(string[] array)
		{
			// Null and empty arrays both map to null, so callers only need to test for null.
			if(array == null || array.Length == 0){
				return null;
			}

			return array;
		}

		/// <summary>
		/// Checks if string is null or has no value.
		/// </summary>	
		/// <param name="array"></param>
		/// <returns>Returns null if string is null or empty.</returns>
		public static string NullIfEmpty(string array)
		{
			// Null and empty strings both map to null, so callers only need to test for null.
			if(array == null || array.Length == 0){
				return null;
			}

			return array;
		}


		public static string EmptyIfNull(string value)
		{
			// This is the reverse of NullIfEmpty. Callers always get a non-null string.
			return value == null ? System.String.Empty : value;
		}

        /// <summary>
        /// Gets object hash code or -1 if object is null.
        /// </summary>
        /// <param name="obj">Object value.</param>
        /// <returns>Object hash code or -1 if object is null.</returns>
        public static int HashCodeOf(object obj)
        {
            if(obj == null){
                // -1 stands for null. A non-null object whose hash code is -1 gives the same
                // result.
                return -1;
            }
            else{  
                return obj.GetHashCode();
            }
        }

        /// <summary>
        /// Gets object as readable string for debugging.
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public static string ToDisplayString(object obj)
        {            
            if(obj == null){
                // Separate markers keep null and empty string apart in debug output.
                return "(null)";
            }
            else if(obj is string && ((string)obj).Length == 0){
                return "(string.empty)";
            }
            else{
                return obj.ToString();
            }
        }

        /// <summary>
        /// Gets object as readable compact string for debugging.
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public static string ToHashDisplayString(object obj)
        {                        
            if(obj == null){
                return "(null)";
            }
            else if(obj is string && ((string)obj).Length == 0){
                return "(string.empty)";
            }
            else{
                // Only the hash code is shown, not the content. Different objects can print the
                // same number.
                return obj.GetHashCode().ToString();
            }
        }

        /// <summary>
        /// Checks if specified string contains any special chars.
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static bool ContainsTSpecials(string data)
        {
            // data must not be null, because calling IndexOfAny on null throws
            // NullReferenceException.
            if(data.IndexOfAny(StringHelper.TSpecialChars) != -1){            
                return true;
            }
            else{
                return false;
            }
        }
       
        /// <summary>
        /// Checks if specified string is null or has no value.
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static bool IsNullOrEmpty(string data)
        {            
            if(data == null || data.Length == 0){
                return true;
            }
            else{
                return false;
            }
        }

		/// <summary>
		/// Checks if long valid.
		/// </summary>
		/// <param name="value">Value to check.</param>
		/// <returns>Returns true if valid,otherwise false.</returns>
		public static bool IsNonNegativeLong(long value)
		{
			// A long can never exceed long.MaxValue, so only the sign decides. Zero counts as
			// valid.
			if(value < 0 || value > long.MaxValue){
				return false;
			}
			else{
				return true;
			}			
		}
		
		/// <summary>
		/// Checks if int valid.
		/// </summary>
		/// <param name="value">Value to check.</param>
		/// <returns>Returns true if valid,otherwise false.</returns>
		public static bool IsValidPort(int value)
		{
            // Accepts 0 through 65535 inclusive, so port 0 passes.
            if(value < System.Net.IPEndPoint.MinPort || value > System.Net.IPEndPoint.MaxPort){
				return false;
			}
			else{
				return true;
			}			
		}

        /// <summary>
        /// Checks if int valid.
        /// </summary>
        /// <param name="value">Value to check.</param>
        /// <param name="min">Minimum valid value.</param>
        /// <param name="max">Maximum valid value.</param>
        /// <returns>Returns true if valid,otherwise false.</returns>
        public static bool IsInRange(int value,int min,int max)
        {
            // Both bounds are inclusive, so IsInRange(5,1,5) is true. If min is greater than max,
            // the result is always false.
            if(value < min || value > max){
                return false;
            }
            else{
                return true;
            }			
        }

        /// <summary>
        /// Checks if long valid.
        /// </summary>
        /// <param name="value">Value to check.</param>
        /// <param name="min">Minimum valid value.</param>
        /// <param name="max">Maximum valid value.</param>
        /// <returns>Returns true if valid,otherwise false.</returns>
        public static bool IsInRangeLong(long value,long min,long max)
        {
            // Both bounds are inclusive, as in IsInRange. If min is greater than max, the result
            // is always false.
            if(value < min || value > max){
                return false;
            }
            else{
                return true;
            }			
        }
	}
}
