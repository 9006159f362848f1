/*
 * Builds the exception raised when no usable license is found. Its message is composed from the
 * context's support contact details and validation records, and it keeps a copy of those records
 * plus the licenses that were checked. The constructor builds the message in a static helper
 * before base construction, then copies the records and lets the context fill CheckedLicenses.
 * Serialization round-trips only the records, under the "records" key.
 */
using System;
using System.ComponentModel;
using System.Security.Permissions;
using System.Text;
using System.Runtime.Serialization;

namespace ZaltaVex.Licensing.v3
{
	/// <summary>
	/// Represents the exception thrown when no valid license is found for a licensed type.
	/// </summary>
	[Serializable]
	public sealed class NoLicenseException : LicenseException, ISerializable
	{
		private SecureLicenseCollection _checkedLicenses;
		private ValidationRecordCollection _validationRecords = new ValidationRecordCollection();

		/// <summary>
		/// The report string has to be built in the base-constructor call because the base class
		/// takes the message. The checked-license collection is created before
		/// PopulateCheckedLicenses is handed this instance, so it already exists when the context
		/// fills it.
		/// </summary>
		internal NoLicenseException(SecureLicenseContext context)
			: base(context.LicensedType, context.Instance, MakeReportString(context))
		{
			_validationRecords.AddRange(context.ValidationRecords);
			_checkedLicenses = new SecureLicenseCollection();
			context.PopulateCheckedLicenses(this);
		}

		private static string MakeReportString(SecureLicenseContext context)
		{
			SupportInfo support = context.SupportInfo;
			StringBuilder sb = new StringBuilder();
			// Contact parts are joined with ", " and wrapped in parentheses only if at least one
			// exists. For example, with a website and a phone but no email, the result is "
			// (website text, phone text)", and the E_NoLicense line is then inserted in front of
			// it.
			if (support.Website != null)
				sb.Append(SR.GetString("M_NoLicenseWebsite", support.Website));
			if (support.Email != null)
			{
				if (sb.Length > 0)
					sb.Append(", ");
				sb.Append(SR.GetString("M_NoLicenseEmail", support.Email));
			}
			if (support.Phone != null)
			{
				if (sb.Length > 0)
					sb.Append(", ");
				sb.Append(SR.GetString("M_NoLicensePhone", support.Phone));
			}
			if (sb.Length > 0)
			{
				sb.Insert(0, " (");
				sb.Append(')');
			}
			sb.Insert(0, SR.GetString("E_NoLicense", support.Product, support.Company));
			sb.Append(Environment.NewLine);
			sb.Append(Environment.NewLine);
			sb.Append(SR.GetString("M_NoLicenseReason"));
			sb.Append(Environment.NewLine);
			sb.Append(context.ValidationRecords.ToString());
			// The diagnostic report is appended only in developer mode.
			if (context.RequestInfo.DeveloperMode)
				sb.Append(Toolbox.MakeDiagnosticReportString(null, null, context));
			return sb.ToString();
		}

		/// <summary>
		/// Only the validation records are read back here; _checkedLicenses is not assigned by this
		/// constructor.
		/// </summary>
		private NoLicenseException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
			if (info != null)
				_validationRecords = info.GetValue("records", typeof(ValidationRecordCollection)) as ValidationRecordCollection;
		}

		[SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.SerializationFormatter)]
		void ISerializable.GetObjectData(SerializationInfo info, StreamingContext context)
		{
			base.GetObjectData(info, context);
			if (info != null)
				info.AddValue("records", _validationRecords);
		}

		public ValidationRecordCollection ValidationRecords
		{
			get { return _validationRecords; }
		}

		public SecureLicenseCollection CheckedLicenses
		{
			get { return _checkedLicenses; }
		}
	}
}
