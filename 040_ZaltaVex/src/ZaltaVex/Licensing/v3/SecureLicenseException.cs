/*
 * Defines the library's licensing exception, which carries an error id, a severity and formatting
 * arguments, and resolves the id into localized message text through resource lookups. Every
 * constructor chains to the four-argument one, which stores the id as a provisional message and
 * calls Initialize. Initialize runs again before serialization and in ToString. Static helpers
 * format any exception with its detailed message, inner exceptions and stack trace, and can
 * rebuild the trace with file and line data.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Collections.Specialized;
using System.Runtime.Serialization;
using System.Text;
using System.Security.Permissions;

namespace ZaltaVex.Licensing.v3
{
	/// <summary>
	/// A licensing exception thrown by a licensing method.
	/// </summary>
	[Serializable]
	public class SecureLicenseException : Exception, ISerializable
	{
		private string _detailedMessage;
		private string _message;
		private object[] _args;
		private string _errorId;
		/// <summary>
		/// Shared resource set for this library's assembly, reused whenever the exception type
		/// lives in that same assembly.
		/// </summary>
		private static StaticResources _sr = new StaticResources("ZaltaVex.Licensing.v3");
		private ErrorSeverity _severity = ErrorSeverity.Normal;
		private NameValueCollection _additionalInformation = new NameValueCollection();
		private ValidationRecordCollection _validationRecords = new ValidationRecordCollection();

		public SecureLicenseException() { }

		public SecureLicenseException(string errorId, Exception innerException, ErrorSeverity severity, params object[] args)
			: base(null, innerException)
		{
			// The message starts equal to the id so that Initialize's _message == _errorId check
			// knows it still needs a lookup.
			_message = errorId;
			_errorId = errorId;
			_args = args;
			_severity = severity;
			Initialize();
		}

		public SecureLicenseException(string errorId, Exception innerException, params object[] args)
			: this(errorId, innerException, ErrorSeverity.Normal, args)
		{
		}

		public SecureLicenseException(string errorId, Exception innerException)
			: this(errorId, innerException, ErrorSeverity.Normal, new object[0])
		{
		}

		public SecureLicenseException(string errorId, params object[] args)
			: this(errorId, null, ErrorSeverity.Normal, args)
		{
		}

		/// <summary>
		/// The cast types the null as Exception, which steers overload resolution to the
		/// four-parameter constructor.
		/// </summary>
		public SecureLicenseException(string errorId)
			: this(errorId, (Exception)null, ErrorSeverity.Normal, new object[0])
		{
		}

		/// <summary>
		/// Arguments are not read back, so the message and detailed message come back as
		/// already-resolved text.
		/// </summary>
		protected SecureLicenseException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
			if (info != null) {
				_message = info.GetString("message");
				_errorId = info.GetString("errorId");
				_detailedMessage = info.GetString("detailedMessage");
				_severity = (ErrorSeverity)info.GetValue("severity", typeof(ErrorSeverity));
			}
		}

		[SecurityPermissionAttribute(SecurityAction.Demand, SerializationFormatter = true)]
		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			if (info == null)
				return;
			// Initialize runs first so that resolved text, not the raw id, is what gets written.
			Initialize();
			base.GetObjectData(info, context);
			info.AddValue("message", _message);
			info.AddValue("errorId", _errorId);
			info.AddValue("detailedMessage", _detailedMessage);
			info.AddValue("severity", _severity);
		}

		public override string Message
		{
			get { return _message; }
		}

		public string ErrorId
		{
			get { return _errorId; }
		}

        public ErrorSeverity Severity
		{
			get { return _severity; }
		}

		public string DetailedMessage
		{
			get { return _detailedMessage; }
			set { _detailedMessage = value; }
		}

		public ValidationRecordCollection ValidationRecords
		{
			get { return _validationRecords; }
		}

		/// <summary>
		/// Resources come from the exception type's own assembly, so a subclass declared elsewhere
		/// looks up strings by that assembly's name. The detailed text uses the key id + "Detailed"
		/// (for example "E_NoLicense" becomes "E_NoLicenseDetailed"). A null or empty result, or
		/// one equal to the key, leaves _detailedMessage null.
		/// </summary>
		private void Initialize()
		{
			string result = null;
			StaticResources sr = GetType().Assembly == typeof(SecureLicense).Assembly ? _sr : new StaticResources(GetType().Assembly.GetName().Name);
			if (_detailedMessage == null)
			{
				string detailedId = _errorId + "Detailed";
				result = sr.GetString(detailedId, true, _args);
				if (result == null || result.Length == 0 || result == detailedId)
					_detailedMessage = null;
				else
					_detailedMessage = result;
			}
			// The lookup runs only while the message still equals the id. If the type's assembly
			// returns the id unchanged, the library's own resources are tried next.
			if (_message == _errorId)
			{
				result = sr.GetString(_errorId, true, _args);
				if (result != null && result.Length >= 0 && result != _errorId)
					_message = result;
				else
				{
					result = _sr.GetString(_errorId, true, _args);
					if (result != null && result.Length >= 0)
						_message = result;
				}
			}
			// Each argument is recorded as "Arg0", "Arg1" and so on, with null arguments stored as
			// null.
			if (_args != null)
			{
				for (int i = 0; i < _args.Length; i++)
					_additionalInformation.Add("Arg" + i, _args[i] == null ? null : _args[i].ToString());
			}
		}

		public override string ToString()
		{
			Initialize();
			// When validation records exist, they follow the base text after a "----" separator
			// line.
			if (_validationRecords.Count > 0)
				return string.Format("{0}\r\n----\r\n{1}", base.ToString(), _validationRecords.ToString());
			return base.ToString();
		}

		public static string FormatException(Exception ex)
		{
			return FormatException(ex, false);
		}

		/// <summary>
		/// The output is "TypeName: message" (or just the type name if the message is empty), then
		/// a tab-indented detailed message for this library's exceptions. Inner exceptions follow
		/// recursively after " ---&gt; " and end with "--- EOE ---". The stack trace comes last.
		/// Inner exceptions are always formatted in non-debug mode. For example, an
		/// ArgumentException "bad" with no inner exception and no trace yields "ArgumentException:
		/// bad".
		/// </summary>
		public static string FormatException(Exception ex, bool debugMode)
		{
			if (ex == null)
				return "";

			StringBuilder builder = new StringBuilder();

			string name = ex.GetType().Name;    // Get the type name without the namespace.

			if (ex.Message == null || ex.Message.Length <= 0)
			{
				// "XyzException"
				builder.Append(name);
			}
			else
			{
				// "XyzException: blah blah blah"
				// "XyzException: blah blah blah (inner exception message)"
				builder.AppendFormat(CultureInfo.InvariantCulture, "{0}: {1}", name, ex.Message);
			}

			// Add a line with some additional information for our own exceptions.
			SecureLicenseException slex = ex as SecureLicenseException;
			if (slex != null && slex.DetailedMessage != null)
			{
				builder.Append(Environment.NewLine);
				builder.Append('\t');
				builder.Append(slex.DetailedMessage);
			}

			if (ex.InnerException != null)
			{
				builder.Append(" ---> ");
				builder.Append(FormatException(ex.InnerException));
				builder.Append(Environment.NewLine);
				builder.Append("   --- EOE ---");
				builder.Append(Environment.NewLine);
			}

			if (ex.StackTrace != null)
			{
				builder.Append(Environment.NewLine);
				builder.Append(FormatStackTrace(ex, debugMode));
			}

			return builder.ToString();
		}

		public static string FormatStackTrace(Exception ex)
		{
			return FormatStackTrace(ex, false);
		}

		/// <summary>
		/// Non-debug mode returns the runtime's own trace text. Debug mode captures a new
		/// StackTrace with file information and tags frames with the exception message.
		/// </summary>
		public static string FormatStackTrace(Exception ex, bool debugMode)
		{
			if (ex == null)
				return "";
			if (debugMode == false)
				return ex.StackTrace;
			else
				return FormatStackTrace(new StackTrace(ex, true), ex.Message);
		}

		/// <summary>
		/// Each frame is indented four spaces. When the IL offset is known and the file name is
		/// readable, it gets a "file(line,col): message " prefix. Then comes
		/// Namespace.Type.Method&lt;GenericArgs&gt;(TypeName paramName, ...). The column is shown
		/// minus one: column 5 prints as 4. Frames are joined by newlines, with none after the
		/// last.
		/// </summary>
		internal static string FormatStackTrace(StackTrace stack, string message)
		{
			string framePattern = "{0}({1},{2}): {3} ";
			string NewLine = Environment.NewLine;
			StringBuilder output = new StringBuilder(255);
			for (int iFrame = 0; iFrame < stack.FrameCount; iFrame++)
			{
				StackFrame sf = stack.GetFrame(iFrame);
				output.Append("    ");

				// The StackTrace class may return frames with empty information, so the file name is checked before use.
				if (sf.GetILOffset() != StackFrame.OFFSET_UNKNOWN)
				{
					string fileName = null;
					try
					{
						fileName = sf.GetFileName();
					}
					catch (System.Security.SecurityException)
					{
						// If the demand for displaying the filename fails, ignore it, and don't display the filename.
					}
					if (fileName != null)
						output.AppendFormat(CultureInfo.InvariantCulture, framePattern, fileName, sf.GetFileLineNumber(), sf.GetFileColumnNumber() - 1, message);
				}
				System.Reflection.MethodBase method = sf.GetMethod();
				Type type = method.DeclaringType;
				if (type != null)
				{
					string ns = type.Namespace;
					if (ns != null)
					{
						output.Append(ns);
						if (output != null)
							output.Append(".");
					}
					output.Append(type.Name);
					output.Append(".");
				}
				output.Append(method.Name);
				System.Reflection.MethodInfo methodInfo = method as System.Reflection.MethodInfo;
				if (methodInfo != null && methodInfo.IsGenericMethod)
				{
					Type[] genericArguments = methodInfo.GetGenericArguments();
					output.Append("<");
					bool flag = true;
					for (int j = 0; j < genericArguments.Length; j++)
					{
						if (!flag)
							output.Append(",");
						else
							flag = false;
						output.Append(genericArguments[j].Name);
					}
					output.Append(">");
				}
				output.Append("(");
				System.Reflection.ParameterInfo[] parameters = method.GetParameters();
				for (int i = 0; i < parameters.Length; i++)
				{
					// Placeholder used if a parameter reports no type.
					string t = "<UnknownType>";
					if (parameters[i].ParameterType != null)
						t = parameters[i].ParameterType.Name;
					output.Append((i == 0 ? "" : ", ") + t + " " + parameters[i].Name);

				}
				output.Append(")");
				if (iFrame != stack.FrameCount - 1)
					output.Append(NewLine);
			}
			return output.ToString();
		}
	}
}
