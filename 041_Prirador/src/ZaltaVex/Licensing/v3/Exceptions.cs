/*
 * Defines the licensing error types and the helpers that turn exceptions into text.
 * SecureLicenseException treats the message it receives as a resource id. SetupInfo then swaps
 * that id for a localized text, adds an optional "Detailed" text, and records each format argument
 * in a name/value list. SetupInfo runs at construction, before serialization and in ToString. The
 * static formatters walk an exception chain into one string, recursing into inner exceptions and,
 * on request, rebuilding the stack trace frame by frame. ServerResult bundles the outcome of a
 * server exchange: a success flag, an error, a license copy and whether to retry.
 */
using System;
using System.Reflection;
using System.Runtime.Serialization;
using System.Security.Permissions;
using System.Globalization;
using System.Collections.Specialized;
using System.Text;

namespace ZaltaVex.Licensing.v3
{
	/// <summary>
	/// Read-only outcome holder: the constructor fixes all four values and the properties only
	/// return them.
	/// </summary>
	[Serializable()]
	internal sealed class ServerResult
	{
		public ServerResult(bool success,Exception exception,SecureLicense copyLicense,bool retry)
		{
			_success=success;
			_exception=exception;
			_copyLicense=copyLicense;
			_retry=retry;
		}
		bool _success;
		Exception _exception;
		SecureLicense _copyLicense;
		bool _retry;
		public bool Success
		{
			get {return _success;}
		}
		
		public Exception Exception
		{
			get {return _exception;}
		}
		
		public SecureLicense CopyLicense
		{
			get {return _copyLicense;}
		}

		public bool Retry
		{
			get {return _retry;}
		}
	}

	/// <summary>
	/// The message passed to any constructor doubles as the error id; Message returns the localized
	/// text once SetupInfo finds one, otherwise the id itself.
	/// </summary>
	[Serializable()]
	internal class SecureLicenseException: Exception, System.Runtime.Serialization.ISerializable
	{
		private string _detailedMessage;
		private string _message;
		private object[] _args;
		private string _errorId;
		private ErrorSeverity _severity=ErrorSeverity.Normal;
		private NameValueCollection _info=new NameValueCollection();
		private ValidationRecordCollection _records=new ValidationRecordCollection();

		public SecureLicenseException()
		{
		}
		
		/// <summary>
		/// The base message is null because Message is overridden to return _message. _message and
		/// _errorId start out equal, and SetupInfo uses that equality to tell that the message
		/// still needs resolving.
		/// </summary>
		public SecureLicenseException(string message,Exception inner,ErrorSeverity severity,params object[] args):base(null,inner)
		{
			_severity=ErrorSeverity.Normal;
			_info=new NameValueCollection();
			_records=new ValidationRecordCollection();
			
			_message=message;
			_errorId=message;
			
			_args=args;

			_severity=severity;
			
			SetupInfo();
		}
		
		public SecureLicenseException(string message,Exception inner,params object[] args):this(message,inner,ErrorSeverity.Normal,args)
		{
		}
		
		public SecureLicenseException(string message,Exception inner):this(message,inner,ErrorSeverity.Normal,new object[0])
		{
		}
		
		public SecureLicenseException(string message,params object[] args):this(message,null,ErrorSeverity.Normal,args)
		{
		}
		
		public SecureLicenseException(string message):this(message,null,ErrorSeverity.Normal,new object[0])
		{
		}

		/// <summary>
		/// Restores only message, id, detailed message and severity; _args stays null and _info and
		/// _records come back as the empty collections from their initializers.
		/// </summary>
		protected SecureLicenseException(SerializationInfo info,StreamingContext context):base(info,context)
		{
			if(info!=null)
			{
				_message=info.GetString("message");
				_errorId=info.GetString("errorId");
				_detailedMessage=info.GetString("detailedMessage");
				_severity=(ErrorSeverity)info.GetValue("severity",typeof(ErrorSeverity));
			}
		}
		
		/// <summary>
		/// Localizer for this library's own resources, also used as the fallback when a subclass's
		/// assembly has no text for an id.
		/// </summary>
		static StringLocalizer AssemblyStrings=new StringLocalizer("ZaltaVex.Licensing.v3");

		/// <summary>
		/// SetupInfo runs first so the stored message and detailed message are the resolved texts
		/// rather than the raw id.
		/// </summary>
		[System.Security.Permissions.SecurityPermissionAttribute(System.Security.Permissions.SecurityAction.Demand, SerializationFormatter=true)]
		public override void GetObjectData(SerializationInfo info, StreamingContext context) 
		{
			if(info==null)
				return;
			
			SetupInfo();
			
			base.GetObjectData(info,context);
			
			info.AddValue("message",_message);
			info.AddValue("errorId",_errorId);
			info.AddValue("detailedMessage",_detailedMessage);
			info.AddValue("severity",_severity);
		}
		
		public override string Message
		{
			get
			{
				return _message;
			}
		}

		public string ErrorId
		{
			get {return _errorId;}
		}
		
		public ErrorSeverity Severity
		{
			get {return _severity;}
		}

		public string DetailedMessage
		{
			get
			{
				return _detailedMessage;
			}
			set
			{
				_detailedMessage=value;
			}
		}
		
		public ValidationRecordCollection ValidationRecords
		{
			get {return this._records;}
		}
		
		/// <summary>
		/// Chooses the localizer of the assembly that declares the runtime type, so a subclass
		/// defined elsewhere looks up its ids in its own resources.
		/// </summary>
		void SetupInfo()
		{
			StringLocalizer sm;
			string message=null;

			if(GetType().Assembly==typeof(SecureLicense).Assembly)
				sm=AssemblyStrings;
			else
				sm=new StringLocalizer(GetType().Assembly.GetName().Name);

			// The detailed text is looked up under the id plus "Detailed", e.g.
			// "E_ReadOnlyProperty" asks for "E_ReadOnlyPropertyDetailed". A null or empty result,
			// or the key echoed back, leaves no detailed message. This is skipped when a value is
			// already set, so one assigned through DetailedMessage is kept.
			if(_detailedMessage==null)
			{
				string did=_errorId+"Detailed";
				
				message=sm.GetString(did,true,_args);
					
				if(message==null||message.Length==0||message==did)
					_detailedMessage=null;
				else
					_detailedMessage=message;
			}
			
			// Runs only while the message still equals the id; once a text different from the id
			// is stored, later calls leave it alone. When the type's own assembly returns the id
			// unchanged, this library's strings are tried instead.
			if(_message==_errorId)
			{
				message=sm.GetString(_errorId,true,_args);
					
				if(message!=null&&message.Length>=0&&message!=_errorId)
					_message=message;
				else
				{
					message=AssemblyStrings.GetString(_errorId,true,_args);
					if(message!=null&&message.Length>=0)
						_message=message;
				}
			}
			
			// Adds Arg0, Arg1 and so on, one entry per argument, each time SetupInfo runs; a null
			// argument is stored as a null value. NameValueCollection.Add appends, so repeated
			// runs add further values under the same keys.
			if(_args!=null)
			{
				for(int i=0;i<_args.Length;i++)
				{
					_info.Add("Arg"+i,_args[i]==null?null:_args[i].ToString());
				}
			}
		}

		/// <summary>
		/// The validation records are appended after a "----" separator only when there is at least
		/// one.
		/// </summary>
		public override String ToString()
		{
			SetupInfo();

			if(_records.Count>0)
				return String.Format("{0}\r\n----\r\n{1}",base.ToString(),_records.ToString());
			else
				return base.ToString();
		}

		public static string FormatException(Exception e)
		{
			return FormatExceptionDetails(e,false);
		}
		
		/// <summary>
		/// Produces "TypeName: message", or just the type name when the message is empty. For a
		/// license exception the detailed text follows on a tab-indented line, then an inner
		/// exception in " ---&gt; ... --- EOE ---" form, then the stack trace. Returns an empty
		/// string for null.
		/// </summary>
		public static string FormatExceptionDetails(Exception e,bool showDetailed)
		{
			if(e==null)
				return "";
			
			StringBuilder sb=new StringBuilder();
		
			string typeName=e.GetType().Name;
		
			if(e.Message!=null&&e.Message.Length>0)
				sb.AppendFormat(CultureInfo.InvariantCulture,"{0}: {1}",typeName,e.Message);
			else
				sb.Append(typeName);
			
			SecureLicenseException le=e as SecureLicenseException;
			if(le!=null&&le.DetailedMessage!=null)
			{
				sb.Append(Environment.NewLine);
				sb.Append('\t');
				sb.Append(le.DetailedMessage);
			}
		
			if(e.InnerException!=null)
			{
				sb.Append(" ---> ");
				// The inner exception goes through FormatException, so its own stack trace is
				// never the detailed form even when showDetailed is set.
				sb.Append(FormatException(e.InnerException));
				sb.Append(Environment.NewLine);
				sb.Append("   --- EOE ---");
				sb.Append(Environment.NewLine);
			}
		
			if(e.StackTrace!=null)
			{
				sb.Append(Environment.NewLine);
				sb.Append(GetStackTraceText(e,showDetailed));
			}
		
			return sb.ToString();
		}
		
		public static string GetStackTrace(Exception e)
		{
			return GetStackTraceText(e,false);
		}
		
		/// <summary>
		/// Without showDetailed this is the runtime's StackTrace string, which is null for an
		/// exception that was never thrown; with it the trace is rebuilt with file and line data.
		/// </summary>
		public static string GetStackTraceText(Exception e,bool showDetailed)
		{
			if(e==null)
				return "";
			
			if(!showDetailed)
				return e.StackTrace;
		
			System.Diagnostics.StackTrace st=new System.Diagnostics.StackTrace(e,true);
		
			return FormatStackTrace(st,e.Message);
		}

		/// <summary>
		/// Writes one line per frame, indented four spaces, with no newline after the last. When
		/// the frame has an IL offset and a readable file name, a prefix such as "File.cs(42,6):
		/// message " comes first, with the column reduced by one. The frame then reads as
		/// Namespace.Type.Method&lt;T1,T2&gt;(Type name, ...).
		/// </summary>
		internal static string FormatStackTrace(System.Diagnostics.StackTrace st,string message)
		{
			string traceFormatString="{0}({1},{2}): {3} ";
		
			string Environment_NewLine=Environment.NewLine;
		
			StringBuilder sb=new StringBuilder(255);
			for(int iStackLevel=0;iStackLevel<st.FrameCount;iStackLevel++)
			{
				System.Diagnostics.StackFrame frame=st.GetFrame(iStackLevel);
				sb.Append("    ");
				
				if(frame.GetILOffset()!=-1)
				{
					string fileName=null;
					// Reading the file name can throw a SecurityException; the frame is then
					// written without its location prefix.
					try
					{
						fileName=frame.GetFileName();
					}
					catch(System.Security.SecurityException)
					{
					}
					
					if(fileName!=null)
					{
						sb.AppendFormat(CultureInfo.InvariantCulture,traceFormatString,fileName,frame.GetFileLineNumber(),frame.GetFileColumnNumber()-1,message);
					}
				}
			
				System.Reflection.MethodBase method=frame.GetMethod();
				System.Type type=method.DeclaringType;
				if(type!=null)
				{
					string nameSpace=type.Namespace;
					if(nameSpace!=null)
					{
						sb.Append(nameSpace);
						if(sb!=null)
						{
							sb.Append(".");
						}
					}
					sb.Append(type.Name);
					sb.Append(".");
				}
				sb.Append(method.Name);
			
				System.Reflection.MethodInfo methodInfo=method as System.Reflection.MethodInfo;
				if(methodInfo!=null&&methodInfo.IsGenericMethod)
				{
					System.Type[] genericArguments=methodInfo.GetGenericArguments();
					sb.Append("<");
					int argIndex=0;
					bool isFirst=true;
					while(argIndex<genericArguments.Length)
					{
						if(!isFirst)
						{
							sb.Append(",");
						}
						else
						{
							isFirst=false;
						}
						sb.Append(genericArguments[argIndex].Name);
						argIndex++;
					}
					sb.Append(">");
				}
				sb.Append("(");
				System.Reflection.ParameterInfo[] parameters=method.GetParameters();
				for(int paramCount=0;paramCount<parameters.Length;paramCount++)
				{
					// Placeholder shown when a parameter's type is not available.
					string typeName="<UnknownType>";
					if(parameters[paramCount].ParameterType!=null)
					{
						typeName=parameters[paramCount].ParameterType.Name;
					}
					sb.Append(((paramCount!=0)?", ":"")+typeName+" "+parameters[paramCount].Name);
				}
				sb.Append(")");
				if(iStackLevel!=st.FrameCount-1)
				{
					sb.Append(Environment_NewLine);
				}
			}
			
			return sb.ToString();
		}
		
	}
}
