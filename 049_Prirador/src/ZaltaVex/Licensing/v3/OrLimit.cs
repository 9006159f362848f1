using System;
using System.Collections;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.ComponentModel.Design.Serialization;
using System.Resources;
using System.Xml;
using System.Xml.Serialization;

namespace ZaltaVex.Licensing.v3
{
	/// <summary>
	/// Represents an Or limit where at least one child limit must succeed for the
	/// parent limit to succeed.
	/// </summary>
	[Serializable]
	internal class OrLimit :
		Limit
	{
		/// <summary>
		/// Defaults to true, and ReadFromXml also treats a missing attribute as true.
		/// </summary>
		private bool _checkLastValidFirst = true;

		/// <summary>
		/// Child limits are held in the inherited Limits collection; an Or limit with no children
		/// can never pass.
		/// </summary>
		public OrLimit ()
		{
		}

		/// <summary>
		/// <see cref="Limit.Description"/>.
		/// </summary>
		public override string Description
		{
			get
			{
				return ResourceStrings.GetString ( "M_OrLimitDescription" );
			}
		}

		/// <summary>
		/// <see cref="Limit.Name"/>.
		/// </summary>
		public override string Name
		{
			get
			{
				return "Or";
			}
		}
		
		/// <summary>
		/// If true, limits that previously validated successfully
		/// are retried first (default is true).
		/// </summary>
		public bool CheckLastValidFirst
		{
			// When false, the checkLastValidFirst attribute is written to XML; when true it is
			// omitted.
			get
			{
				return _checkLastValidFirst;
			}
			set
			{
				// ProtectCheckSum runs before the comparison, so it is called even when the value
				// does not change.
				ProtectCheckSum ();
				if ( _checkLastValidFirst != value )
				{
					_checkLastValidFirst = value;
					NotifyChanged ( "CheckLastValidFirst" );
				}
			}
		}

		/// <summary>
		/// <see cref="Limit.Granted"/>.
		/// </summary>
		public override ValidationResult Granted ( SecureLicenseContext context )
		{
			// Granted and Validate share one ordering; the flag only chooses which child method is
			// called.
			return OrLimitValidation ( context , true );
		}
		
		private ValidationResult OrLimitValidation ( SecureLicenseContext context , bool execute )
		{
			const string lastLimitKeyEnd = ".Last";
			// The id of the last child that passed is kept in the license meta values under this
			// limit's id plus ".Last", so it lasts as long as the license does.
			string lastLimitKey = m_id + lastLimitKeyEnd;
			string lastLimitId = License.MetaValues[ lastLimitKey ];
			// The remembered child is tried before any other. If it returns anything but Invalid,
			// that result is returned without looking at the others. A stale or unknown id is
			// ignored.
			if ( lastLimitId != null )
			{
				Limit lastLimit = Limits.GetByKey ( lastLimitId );
				if ( lastLimit != null )
				{
					ValidationResult lastResult = execute ? lastLimit.Granted ( context ) :
						lastLimit.Validate ( context );
					if ( lastResult != ValidationResult.Invalid )
						return lastResult;
				}
			}
			// Children are run in three passes. Those that peek Unknown (the default branch) run
			// at once, Pending ones run next, and Valid or Denied ones run last.
			ArrayList other = new ArrayList ();
			ArrayList peek = new ArrayList ();
			foreach ( Limit limit in Limits )
			{
				// A child with no license is given this limit's license before it is peeked or
				// run.
				if ( limit.License == null )
					limit.License = License;
				PeekResult op = limit.Peek ( context );
				switch ( op )
				{
				case PeekResult.Valid:
				case PeekResult.Denied:
					peek.Add ( limit );
					break;
				case PeekResult.Pending:
					other.Add ( limit );
					break;
				default:
					ValidationResult result = execute ? limit.Granted ( context ) : limit.Validate ( context );
					if ( result != ValidationResult.Invalid )
					{
						// Meta values are only written when the passing child differs from the
						// stored one.
						if ( limit.Id != lastLimitId )
							License.MetaValues[ lastLimitKey ] = limit.Id;
						return result;
					}
					break;
				}
			}
			foreach ( Limit limit in other )
			{
				ValidationResult result = execute ? limit.Granted ( context ) : limit.Validate ( context );
				if ( result != ValidationResult.Invalid )
				{
					if ( limit.Id != lastLimitId )
						License.MetaValues[ lastLimitKey ] = limit.Id;
					return result;
				}
			}
			foreach ( Limit limit in peek )
			{
				ValidationResult result = execute ? limit.Granted ( context ) : limit.Validate ( context );
				if ( result != ValidationResult.Invalid )
				{
					if ( limit.Id != lastLimitId )
						License.MetaValues[ lastLimitKey ] = limit.Id;
					return result;
				}
			}
			// Reached only when every child returned Invalid, or when there are no children.
			return context.ReportWarning ( "E_NoValidChildLimits" , this );
		}

		/// <summary>
		/// <see cref="Limit.Validate"/>.  
		/// </summary>
		public override ValidationResult Validate ( SecureLicenseContext context )
		{
			return OrLimitValidation ( context , false );
		}

		/// <summary>
		/// <see cref="Limit.Peek"/>.  Returns Unknown if there are no child limits or
		/// any child limit returns Unknown, otherwise the highest result returned by the
		/// child limits.
		/// </summary>
		public override PeekResult Peek ( SecureLicenseContext context )
		{
			// With no children, Unknown is returned, so a caller cannot treat an empty Or as
			// settled.
			if ( HasLimits == false )
				return PeekResult.Unknown;
			PeekResult best = PeekResult.Valid;
			foreach ( Limit limit in Limits )
			{
				PeekResult op = limit.Peek ( context );
				// The result keeps the highest value seen. Any Unknown child ends the scan at
				// once.
				if ( op > best )
					best = op;
				if ( op == PeekResult.Unknown )
					return op;
			}
			return best;
		}

		/// <summary>
		/// <see cref="Limit.ReadFromXml"/>.  Reads the checkLastValidFirst attribute
		/// and the child limits.
		/// </summary>
		protected override bool ReadFromXml ( XmlReader reader )
		{
			// Only the exact string "false" turns the flag off. A missing attribute or any other
			// value leaves it on.
			_checkLastValidFirst = reader.GetAttribute ( "checkLastValidFirst" ) != "false";
			return ReadLimitsFromXml ( reader );
		}
		
		/// <summary>
		/// <see cref="Limit.WriteToXml"/>.
		/// </summary>
		protected override bool WriteToXml ( XmlWriter writer , LicenseSigner signing )
		{
			// The attribute is only written when it differs from the default, which keeps the XML
			// and its signed form unchanged for default limits.
			if ( !_checkLastValidFirst )
				writer.WriteAttributeString ( "checkLastValidFirst" , "false" );
			return true;
		}
	}
}
