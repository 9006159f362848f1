/*
 * Enforces a limit on how many times a licensed item may be used, with the maximum taken from the
 * ExtendableLimit Maximum. The count lives in a UseLeft monitor that GetMonitor fetches from, or
 * registers in, the shared License.m_ table under this limit's FullName plus ".Monitor". Limits
 * with the same FullName therefore share one counter. Validate, Granted and Peek call GetMonitor
 * before reading the use field. When uses are exhausted, Validate and Granted give CheckRemove a
 * chance before reporting E_UseLimitReached. Granted also applies a use when AutoUseOnValidate is
 * set.
 */
using System;
using System.ComponentModel;
using System.Xml;

namespace ZaltaVex.Licensing.Limits
{
	[Serializable]
	internal class UseLimit : ExtendableLimit
	{
		/// <summary>
		/// Not serialized, so after deserialization it is null until GetMonitor runs again; read it
		/// only after that call.
		/// </summary>
		[NonSerialized] private UseLeft use;
		private bool _autoUseOncePerSession;
		private bool _allowUseRemove;
		/// <summary>
		/// These defaults match the read side, where a missing autoUseOnValidate attribute means
		/// true.
		/// </summary>
		private ActivationMode _useLimitType = ActivationMode.SharedUse;
		private bool _autoUseOnValidate = true;
		public UseLimit()
		{
		}
		public override string Description
		{
			get { return LicenseMessages.GetString( "M_UseLimitDescription" ); }
		}
		public override string Name
		{
			get { return "Use"; }
		}
		public ActivationMode UseLimitType
		{
			get { return this._useLimitType; }
			set
			{
				this.AssertNotInUse();
				if ( _useLimitType != value )
				{
					this._useLimitType = value;

					OnChanged( "UseLimitType" );
				}
			}
		}
		/// <summary>
		/// Stored as the ExtendableLimit Maximum. Values below 1 throw before anything changes, and
		/// a change is raised only when the value differs.
		/// </summary>
		public int Uses
		{
			get { return ( (IExtendableLimit)this ).Maximum; }
			set
			{
				this.AssertNotInUse();
				if ( value < 1 )
					throw new ArgumentOutOfRangeException( "Uses", value, LicenseMessages.GetString( "E_PropertyAtLeast", "Uses", 1 ) );

				if ( ( (IExtendableLimit)this ).Maximum != value )
				{
					( (IExtendableLimit)this ).Maximum = value;

					OnChanged( "Uses" );
				}
			}
		}
		public bool AutoUseOnValidate
		{
			get { return this._autoUseOnValidate; }
			set
			{
				this.AssertNotInUse();
				if ( _autoUseOnValidate != value )
				{
					_autoUseOnValidate = value;

					OnChanged( "AutoUseOnValidate" );
				}
			}
		}
		public bool AutoUseOncePerSession
		{
			get { return this._autoUseOncePerSession; }
			set
			{
				this.AssertNotInUse();
				if ( this._autoUseOncePerSession != value )
				{
					this._autoUseOncePerSession = value;

					OnChanged( "AutoUseOncePerSession" );
				}
			}
		}
		public bool AllowUseRemove
		{
			get { return this._allowUseRemove; }
			set
			{
				this.AssertNotInUse();
				if ( this._allowUseRemove != value )
				{
					this._allowUseRemove = value;

					OnChanged( "AllowUseRemove" );
				}
			}
		}
		public override string SummaryText
		{
			// For example, 10 uses of SharedUse gives "10, SharedUse".
			get { return string.Format( "{0}, {1}", this.Uses, this._useLimitType ); }
		}
		/// <summary>
		/// Caches the monitor per instance. If another limit with the same FullName already
		/// registered a monitor, this limit joins it through AddLimit instead of creating a second
		/// counter; the first caller creates and registers a new UseLeft.
		/// </summary>
		public UseLeft GetMonitor()
		{
			if ( use == null )
			{
				use = License.m_[this.FullName + ".Monitor"] as UseLeft;
				if ( use == null )
				{
					use = new UseLeft( this );
					License.m_[this.FullName + ".Monitor"] = use;
				}
				else
					use.AddLimit( this );
			}

			return use;
		}
		protected override bool ReadFromXml( XmlReader reader )
		{
			if ( !base.ReadFromXml( reader ) )
				return false;

			string attribute;

			// useLimitType is required, and the element fails to load without it; the flags read
			// below fall back to the defaults that WriteToXml omits.
			attribute = reader.GetAttribute( "useLimitType" );
			if ( attribute == null )
				return false;

			this._useLimitType = (ActivationMode)LicenseConverter.ToInt32( attribute );
			_autoUseOnValidate = reader.GetAttribute( "autoUseOnValidate" ) != "false";
			_autoUseOncePerSession = reader.GetAttribute( "autoUseOncePerSession" ) == "true";
			_allowUseRemove = reader.GetAttribute( "allowUseRemove" ) == "true";

			if ( reader.IsEmptyElement )
			{
				reader.Read();
				return true;
			}

			reader.Read();

			while ( !reader.EOF )
			{
				if ( reader.IsStartElement() )
				{
					switch ( reader.Name )
					{
						// A Server element without an address fails the read; continue bypasses
						// the Skip below because Read has already moved off the element.
						case "Server":
							attribute = reader.GetAttribute( "address" );
							if ( attribute == null )
								return false;

							this.Servers.Add( LicenseConverter.DecodeToString( attribute ) );
							reader.Read();
							continue;
						// Nested Limit elements go to ReadChildLimit; success continues without
						// Skip, and failure fails the whole read.
						case "Limit":
							if ( this.ReadChildLimit( reader ) )
								continue;
							return false;
					}

					reader.Skip();
				}
				else
				{
					reader.Read();
					break;
				}
			}

			return true;
		}
		protected override bool WriteToXml( XmlWriter writer, SigningContext signing )
		{
			if ( !base.WriteToXml( writer, signing ) )
				return false;

			// Always written, as an integer, because ReadFromXml rejects the element without it;
			// the attributes come before the Server children so they land on this element.
			writer.WriteAttributeString( "useLimitType", ( (int)this._useLimitType ).ToString() );
			if ( !this._autoUseOnValidate )
				writer.WriteAttributeString( "autoUseOnValidate", "false" );
			if ( this._autoUseOncePerSession )
				writer.WriteAttributeString( "autoUseOncePerSession", "true" );
			if ( this._allowUseRemove )
				writer.WriteAttributeString( "allowUseRemove", "true" );

			foreach ( string server in this.Servers )
			{
				writer.WriteStartElement( "Server" );
				writer.WriteAttributeString( "address", LicenseConverter.EncodeToString( server ) );
				writer.WriteEndElement();
			}

			return true;
		}
		public override ValidationResult Validate( LicenseValidator context )
		{
			ArgumentGuard.NotNull( context, "context" );


			this.GetMonitor();

			// When uses are exhausted, CheckRemove may free some; the count is checked again
			// because a Valid result does not by itself mean a use was freed.
			if ( this.use.IsMaximumUsed( -1 ) )
			{
				ValidationResult removeResult = this.CheckRemove( context );
				if ( removeResult != ValidationResult.Valid )
					return removeResult;

				if ( this.use.IsMaximumUsed( -1 ) )
					return context.ReportMessage( "E_UseLimitReached", this );
			}

			return base.Validate( context );
		}
		public override ValidationResult Granted( LicenseValidator context )
		{
			ArgumentGuard.NotNull( context, "context" );

			this.GetMonitor();

			// Here only an Invalid result becomes E_UseLimitReached; Canceled and Retry pass
			// straight through, and any other result goes on to the auto-use step.
			if ( this.use.IsMaximumUsed( -1 ) )
			{
				ValidationResult removeResult = this.CheckRemove( context );
				switch ( removeResult )
				{
					case ValidationResult.Invalid:
						return context.ReportMessage( "E_UseLimitReached", this );
					case ValidationResult.Canceled:
					case ValidationResult.Retry:
						return removeResult;
				}
			}

			if ( this._autoUseOnValidate )
			{
				// With AutoUseOncePerSession set, a use is applied only while no AutoUse entry
				// exists for the parent's full name; otherwise every Granted call applies one.
				if ( !this._autoUseOncePerSession || License.m_[this.ParentFullName + ".AutoUse"] == null )
				{
					if ( !this.use.ApplyUsed() )
					{
						ValidationResult removeResult = this.CheckRemove( context );
						switch ( removeResult )
						{
							case ValidationResult.Invalid:
								return context.ReportMessage( "E_UseLimitReached", this );
							case ValidationResult.Canceled:
							case ValidationResult.Retry:
								return removeResult;
						}
						License.m_[this.ParentFullName + ".AutoUse"] = this;
					}
				}
			}

			return base.Granted( context );
		}
		/// <summary>
		/// Returns information about the state of the limit without requiring the license to have
		/// been validated.
		/// </summary>
		public override LicenseFlags Peek( LicenseValidator context )
		{
			// Limited while uses remain. Once they are exhausted, the result is ExtensionMiss
			// unless servers exist and all have been used, in which case it is Unlimited.
			this.GetMonitor();

			if ( !this.use.IsMaximumUsed( -1 ) )
				return LicenseFlags.Limited;

			if ( !this.HasServers || !this.UsedAllServers )
				return LicenseFlags.ExtensionMiss;

			return LicenseFlags.Unlimited;
		}
		protected override int UsesConsumed()
		{
			return this.GetMonitor().UsedCount;
		}
		protected override bool CheckLimitReached( int maxAmount )
		{
			if ( this.GetMonitor().IsMaximumUsed( maxAmount ) )
				return true;

			return false;
		}
		internal int GetAvailableUses()
		{
			// Returns RemainingCount only when UseLeft is not overridden and the code is not in
			// design mode; otherwise the result is 0.
			if ( !ArgumentGuard.IsTypeOverridden( typeof( UseLeft ) ) && !ArgumentGuard.IsDesignMode() )
				return ( (IExtendableLimit)this ).RemainingCount;
			else
				return 0;
		}
		internal void ClampUses( int remoteUses )
		{
			if ( !ArgumentGuard.IsTypeOverridden( typeof( UseLeft ) ) )
				remoteUses = Math.Max( remoteUses, ( (IExtendableLimit)this ).RemainingCount );
		}
		public override string DescribeUsesRemaining( LicenseValidator context )
		{
			this.UsesConsumed();

			int max = this.Uses;
			int start = ( (IExtendableLimit)this ).StartCount;

			// Remaining is clamped at zero, so Uses 10 with 12 used shows 0; the second value is
			// Uses minus StartCount, for example 10 - 2 = 8.
			return LicenseMessages.GetString( "M_UsesRemaining", Math.Max( 0, max - this.GetMonitor().UsedCount ), max - start );
		}
	}
}
