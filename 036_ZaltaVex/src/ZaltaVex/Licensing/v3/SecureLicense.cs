using System;
using System.Text;
using System.Collections;
using System.Collections.Generic;
using System.Security;
using System.Security.Permissions;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.Serialization.Formatters.Binary;

using System.Xml.Serialization;

using ZaltaVex.Licensing.v3;

using ZaltaVex.Licensing.v3.Cloud;


namespace ZaltaVex.Licensing.v3
{
	#region Validation System

	// This class can be used to track validation information. It holds the
	// ValidationRecords that have occured up to and including the recorded event.
	// This collection can also be examined later to see what validation events have
	// occurred and at which point, failures, successes, etc.
	[Serializable]
	internal sealed class ValidationRecordCollection : WithEventsCollection
	{			
		#region Constructors

		public ValidationRecordCollection() : base()
		{
		}
		
		// A new ValidationRecordCollection can be initialize with an existing collection of objects.
		public ValidationRecordCollection(params ValidationRecord[] records) : base()
		{
            // A null params array leaves the collection empty.
            this.AddRange(records);
		}
		
		#endregion

		#region Functions

		public ValidationRecord this[int index]
		{
			get { return this.InnerList[index] as ValidationRecord; }
			set { this.InnerList[index] = value; }
		}

		#endregion

		#region Methods

		// Adds another object to this collection. The object has to be of the same type as the collection. The return value is the same as for ArrayList, and represents the index that the object was added at.
		public int AddRecord(ValidationRecord item)
		{
			return this.InnerList.Add(item);
		}

		// Creates a new record, adds it to this collection and returns it.
		public ValidationRecord CreateRecord(string errorCode, object relatedObject, Exception exception, ErrorSeverity severity, params object[] args)
		{
			ValidationRecord record = new ValidationRecord(errorCode, relatedObject, exception, severity, args);
			this.AddRecord(record);
			return record;
		}
		
		// Creates a new record, adds it to this collection and returns it.
		public ValidationRecord AddRelated(string errorCode, object relatedObject, params object[] args)
		{
			return this.CreateRecord(errorCode, relatedObject, null, ErrorSeverity.NotSet, args);
		}

		// Creates a new record, adds it to this collection and returns it.
		public ValidationRecord AddSimple(string errorCode, params object[] args)
		{
			return this.CreateRecord(errorCode, null, null, ErrorSeverity.NotSet, args);
		}
		
		// Creates a new record, adds it to this collection and returns it.
		public ValidationRecord AddWithException(string errorCode, object relatedObject, Exception exception, params object[] args)
		{
			return this.CreateRecord(errorCode, relatedObject, exception, ErrorSeverity.NotSet, args);
		}
		
		// Adds a range of items into the collection. The items need to already be converted to the correct type in an array.
		public void AddRange(ValidationRecord[] items)
		{
			// A null array adds nothing and does not throw.
			if(items == null)
			{
				return;
			}

			foreach (ValidationRecord item in items)
			{
				this.AddRecord(item);
			}
		}

		// Adds a range of items into the collection.
		public void AddCollection(ValidationRecordCollection items)
		{
			if(items == null)
			{
				return;
			}

			foreach (ValidationRecord item in items)
			{
				this.AddRecord(item);
			}
		}

		// Adds another object to this collection at the specific index. The object has to be of the same type as the collection.
		public void InsertRecord(int index, ValidationRecord item)
		{
			this.InnerList.Insert(index, item);
		}
		
		// Removes an item from the collection.
		public void RemoveRecord(ValidationRecord item)
		{
			this.InnerList.Remove(item);
		}
		
		// Copies the collection to an array.
		public void CopyRecordsTo(ValidationRecord[] array, int start)
		{
			this.InnerList.CopyTo(array, start);
		}
		
		public int IndexOfRecord(ValidationRecord value)
		{
			return this.InnerList.IndexOf(value);
		}

		public bool ContainsRecord(ValidationRecord value)
		{
            return this.InnerList.Contains(value);
		}

		public override string ToString()
		{
			return this.FormatRecords(null);
		}

		public string FormatRecords(LicenseSession context)
		{
			// A null context falls back to the current session of the provider.
			if(context == null)
				context = SecureLicenseProvider.CurrentSession;

			// The buffer is sized up front at about 128 characters per record.
			StringBuilder sb = new StringBuilder(128 * this.Count);
			
			for (int i = 0; i < this.Count; i++)
			{
				ValidationRecord record = this[i];
				// Each record is written at indent 0 and its sub-records at 1, 2 and so on.
				// Records are separated by newlines with no trailing newline.
				record.AppendRecord(sb, record, context, 0);

				if(i < this.Count - 1)
					sb.Append(Environment.NewLine);
			}

			return sb.ToString();
		}

		#endregion
	}

	// This includes a single record within the ValidationRecordCollection. 
	// It points to a specific object that was validated, the result of 
	// the validation, a set of diagnostic data (if any), and the output.
	[Serializable]
	internal sealed class ValidationRecord
	{
		string _errorCode = null;
		string _message = null;
		object _relatedObject = null;
		ErrorSeverity _severity = ErrorSeverity.NotSet;
		Exception _exception = null;

		ValidationRecordCollection _subRecords = new ValidationRecordCollection();

		bool _isReadOnly = false;
		
		public ValidationRecord(string errorCode) : this(errorCode, null, null, ErrorSeverity.NotSet, new object[0])
		{
		}

		// Creates a new ValidationRecord that has a status and an output message.
		public ValidationRecord(string errorCode, object relatedObject, Exception exception, ErrorSeverity severity, params object[] formatArgs) : this(errorCode, relatedObject, exception, severity, false, formatArgs)
		{
		}

		/// <summary>
		/// Private constructor that builds the record and its detail sub-records. When
		/// validateAgainstDetails is true no further details are attached, which stops the
		/// recursion after one level.
		/// </summary>
		ValidationRecord(string errorCode, object relatedObject, Exception exception, ErrorSeverity severity, bool validateAgainstDetails, params object[] formatArgs)
		{
			if(errorCode == null)
				errorCode = "E_UnknownError";

			this._errorCode = errorCode;
			this._relatedObject = relatedObject;
			this._exception = exception;

			// A record carrying an exception with no explicit severity is treated as High.
			if(exception != null && severity == ErrorSeverity.NotSet)
			{
				this._severity = ErrorSeverity.High;
			}
			else
			{ 
				this._severity = severity;
			}

			// An unknown code or bad format arguments must not fail record creation, so the raw
			// error code stands in as the message.
			try
			{
				this._message = ErrorMessages.GetFormattedString(errorCode, formatArgs);
			}
			catch
			{
				this._message = errorCode;
			}

			// Building the detail records is best effort. Any failure leaves the record with
			// whatever sub-records were added before it.
			try
			{
				if(validateAgainstDetails == false)
				{
					SecureLicenseException slEx = exception as SecureLicenseException;

					if(this._errorCode.EndsWith("Detailed") == false)
					{
						string detailedErrorCode = ErrorMessages.GetFormattedString(this._errorCode + "Detailed", new object[0]);
						// If the lookup returns the code unchanged, no "Detailed" message exists
						// for it. In that case the exception text, when there is one, serves as
						// the detail instead.
						if(detailedErrorCode != this._errorCode + "Detailed")
						{
							this.SubRecords.AddRecord(new ValidationRecord(this._errorCode + "Detailed", relatedObject, exception, ErrorSeverity.NotSet, true, formatArgs));
						}
						else if(exception != null)
						{

							detailedErrorCode = FormatMessageDefault(exception);

							// Skips a detail record whose text would only repeat the error code.
							if(detailedErrorCode != errorCode)
							{
								this.SubRecords.AddRecord(new ValidationRecord(detailedErrorCode, relatedObject, exception, ErrorSeverity.High, true, formatArgs));
							}
						}
					}
					else if(exception != null)
					{
						string detailedErrorCode = FormatMessageDefault(exception);

						if(detailedErrorCode != errorCode)
						{
							this.SubRecords.AddRecord(new ValidationRecord(detailedErrorCode, relatedObject, exception, ErrorSeverity.High, true, formatArgs));
						}
					}

					if(slEx != null && slEx.DetailedMessage != null)
					{
                        // Attaches the exception's detailed message beneath the last sub-record.
                        // If no sub-record was added above, the index is -1 and the exception is
                        // swallowed by the outer catch, so the record is kept without it.
                        this.SubRecords[this.SubRecords.Count - 1].SubRecords.AddRecord(new ValidationRecord(slEx.DetailedMessage, relatedObject, exception, ErrorSeverity.Low, true, formatArgs));
					}
				}
			}
			catch{}
		}

		// The unique error code (also the lookup into the error message strings).
		public string ErrorCode
		{
			get { return this._errorCode; }
		}

		// The message of the record.
		public string Message
		{
			get { return this._message; }
		}
		
		// The object which was validated - probably a SecureLicense or a LicenseFile.
		public object RelatedObject
		{
			get { return this._relatedObject; }
			set 
			{ 
				this.EnsureWritable();
				this._relatedObject = value; 
			}
		}
		
		// The resulting status of the validation.
		public ErrorSeverity Severity
		{
			get
			{
				// Derived severity is the highest severity among the direct sub-records, found
				// recursively. With no sub-records it is NotSet.
				if(this._severity == ErrorSeverity.Derived)
				{
					ErrorSeverity maxSeverity = ErrorSeverity.NotSet;

					foreach (ValidationRecord record in this._subRecords)
					{
						ErrorSeverity severity = record.Severity;
						if(severity > maxSeverity)
							maxSeverity = severity;
					}
				
					return maxSeverity;
				}
				else
				{
					return this._severity;
				}
			}
			set 
			{ 
				this.EnsureWritable();
				this._severity = value; 
			}
		}
        
		// Any exceptions associated with this record.
		public Exception Exception
		{
			get { return this._exception; }
			set 
			{ 
				this.EnsureWritable();
				this._exception = value; 
			}
		}

		// The collection of sub-records of this record. They have the same structure as this record, so can also contain their own sub-records, etc. Mostly used to store extended details about the record.
		public ValidationRecordCollection SubRecords
		{
			get { return this._subRecords; }
		}

		public bool IsReadOnly
		{
			get 
			{ 
				return this._isReadOnly; 
			}
		}
		
		public static string FormatMessage(Exception ex, LicenseSession context)
		{
			if(ex == null)
				return "";

			try
			{
				if(context == null)
					context = SecureLicenseProvider.CurrentSession;

				if(ex is System.Web.Services.Protocols.SoapException)
				{
					string msg = ex.Message;

					if(msg.IndexOf("Exception: ") > -1)
					{
						// 11 is the length of "Exception: ". This keeps the text after the last
						// server-side exception name, up to the end of that line.
						msg = msg.Substring(msg.LastIndexOf("Exception: ") + 11);
						msg = msg.Substring(0, msg.IndexOf('\n'));
					}
					
					if(msg.IndexOf("-->") > -1)
					{
						// Keeps only the innermost message of a "-->" chain in the SOAP text.
						msg = msg.Substring(msg.LastIndexOf("-->") + 3);
					}

					return msg.Trim();
				}

				// Full exception text, including stack traces, is returned only when the session
				// asks for detailed messages.
				if(context.Filter.DetailedMessages)
					return ex.ToString();

				if(ex.InnerException != null)
				{
					StringBuilder sb = new StringBuilder(ex.Message.Length * 3);
					// Joins the message of each inner exception, outermost first. For example, "A
					// --> B --> C".
					for(Exception run = ex; run != null; run = run.InnerException)
					{
						if(sb.Length > 0)
							sb.Append(" --> ");
						sb.Append(run.Message);
					}

					return sb.ToString();
				}
				
				return ex.Message;
			}
			catch
			{
				// Formatting must never throw, so it falls back to the bare message.
				return ex == null ? "" : ex.Message;
			}
		}

		public static string FormatMessageDefault(Exception ex)
		{
 			return FormatMessage(ex, null);
		}

		public override string ToString()
		{
			return this.ToDisplayString(null);
		}
		
		public string ToDisplayString(LicenseSession context)
		{
			if(context == null)
				context = SecureLicenseProvider.CurrentSession;

			StringBuilder sb = new StringBuilder(255);
			sb.Append(this._message);
			
			if(this._subRecords.Count > 0)
			{
				foreach (ValidationRecord subRecord in this._subRecords)
				{
					this.AppendRecord(sb, subRecord, context, 1);
				}
			}

			return sb.ToString();
		}
		
		/// <summary>
		/// Writes one record on a new line, indented with one tab per level, then its sub-records
		/// one level deeper. The related object, the license file location and the exception are
		/// added only in detailed mode.
		/// </summary>
		internal void AppendRecord(StringBuilder sb, ValidationRecord record, LicenseSession context, int indentLevel)
		{
			// No newline is added before the first record, so the output never starts with a blank
			// line.
			if(sb.Length > 0)
				sb.Append(Environment.NewLine);
		
			sb.Append('\t', indentLevel);
			sb.Append(record._message);
			
			if(context != null && context.Filter.DetailedMessages)
			{
				sb.Append(Environment.NewLine);
				if(record._relatedObject != null)
				{
					sb.Append('\t', indentLevel);
					sb.Append("Related Object: ");
					sb.Append(record._relatedObject.ToString());
					sb.Append(" [");
					sb.Append(record._relatedObject.GetType().ToString());
					sb.Append("]");
					sb.Append(Environment.NewLine);

					LicenseFile licFile = record._relatedObject as LicenseFile;
					if(licFile == null && record._relatedObject is SecureLicense)
						licFile = ((SecureLicense)record._relatedObject).LicenseFile;

					if(licFile != null)
					{
						sb.Append('\t', indentLevel);
						sb.Append("At: ");
						sb.Append(licFile.Location);
						sb.Append(Environment.NewLine);
					}
				}
		
				if(record._exception != null)
				{
					sb.Append('\t', indentLevel);
					sb.Append("Exception: ");
					sb.Append(record._exception.ToString());
					sb.Append(Environment.NewLine);
				}
			}
			
			if(record._subRecords.Count > 0)
			{
				foreach (ValidationRecord subRecord in record._subRecords)
				{
					this.AppendRecord(sb, subRecord, context, indentLevel + 1);
				}
			}
		}

		/// <summary>
		/// Locks this record and its whole sub-record tree, then the sub-record collection itself.
		/// </summary>
		public void MakeReadOnly()
		{
			this._isReadOnly = true;
			foreach (ValidationRecord subRecord in this._subRecords)
			{
				((ValidationRecord)subRecord).MakeReadOnly();
			}
			this._subRecords.MakeReadOnly();			
		}

		internal void EnsureWritable()
		{
			if(this._isReadOnly)
				throw new SecureLicenseException("E_ReadOnlyObject", new object[] { "ValidationRecord" });
		}
	}

	#endregion
}
