/*
 * Caps how many times a license may be used. The count lives in a UseMonitor that is stored in
 * License.Properties under Key plus ".Monitor", so every lookup shares one counter. Validate
 * refuses only when the count already meets Uses and auto-extension cannot lift it. Granted can
 * also spend a use through TryUse when AutoUseOnValidate is set, once per session if
 * AutoUseOncePerSession is also set. The monitor takes its starting count from LoadUseCount and
 * writes each change back through StoreUseCount, and either one reads or writes storage only when
 * LimitKind is On. Settings and Server elements round-trip through XML.
 */
using System;
using System.Xml;
using System.Windows.Forms;

namespace ZaltaVex.Licensing.Ui
{
	#region UseLimit
	[Serializable]
	class UseLimit : ExtendableLimit
	{
		#region Fields
		/// <summary>
		/// Not serialized, so after deserialization it is null until GetMonitor fetches or creates
		/// it again.
		/// </summary>
		[NonSerialized]
		private UseMonitor _usage;
		private bool _autoUseOncePerSession;
		private bool _allowUseRemove;
		private LicenseToggle _useLimitType = LicenseToggle.On;
		/// <summary>
		/// Defaults to true; the reader treats a missing attribute as true, and the writer omits it
		/// unless it is false.
		/// </summary>
		private bool _autoUseOnValidate = true;
		#endregion

		#region Constructors
		public UseLimit ()
		{
		}
		#endregion

		#region Properties
		public override string Description
		{
			get { return Localizer.GetString ("M_UseLimitDescription"); }
		}

		public override string Name
		{
			get { return "Use"; }
		}

		public LicenseToggle LimitKind
		{
			get
			{
				return _useLimitType;
			}
			set
			{
				CheckRO ();
				if (_useLimitType != value)
				{
					_useLimitType = value;
					OnPropertyChanged ("UseLimitType");
				}
			}
		}

		/// <summary>
		/// Backed by IExtendableLimit.Amount; values below 1 are rejected, so the monitor never
		/// compares against zero or a negative cap.
		/// </summary>
		public int Uses
		{
			get { return ((IExtendableLimit)this).Amount;  }
			set
			{
				CheckRO ();
				if (value < 1)
					throw new ArgumentOutOfRangeException ("Uses", value, Localizer.GetString ("E_PropertyAtLeast", "Uses", 1));
				if (((IExtendableLimit)this).Amount != value)
				{
					((IExtendableLimit)this).Amount = value;
					OnPropertyChanged ("Uses");
				}
			}
		}

		public bool AutoUseOnValidate
		{
			get
			{
				return _autoUseOnValidate;
			}
			set
			{
				CheckRO ();
				if (_autoUseOnValidate != value)
				{
					_autoUseOnValidate = value;
					OnPropertyChanged ("AutoUseOnValidate");
				}
			}
		}

		public bool AutoUseOncePerSession
		{
			get
			{
				return _autoUseOncePerSession;
			}
			set
			{
				CheckRO ();
				if (_autoUseOncePerSession != value)
				{
					_autoUseOncePerSession = value;
					OnPropertyChanged ("AutoUseOncePerSession");
				}
			}
		}

		public bool AllowUseRemove
		{
			get
			{
				return _allowUseRemove;
			}
			set
			{
				CheckRO ();
				if (_allowUseRemove != value)
				{
					_allowUseRemove = value;
					OnPropertyChanged ("AllowUseRemove");
				}
			}
		}

		public override string SummaryText
		{
			get { return string.Format ("{0}, {1}", Uses, _useLimitType); }
		}
		#endregion

		#region Methods
		/// <summary>
		/// Validate, Granted and Peek call this before touching _usage. An existing monitor found
		/// in the properties is re-pointed at this instance through SetLimit and keeps its count.
		/// </summary>
		public UseMonitor GetMonitor ()
		{
			if (_usage == null)
			{
				_usage = License.Properties[Key + ".Monitor"] as UseMonitor;
				if (_usage == null)
				{
					_usage = new UseMonitor (this);
					License.Properties[Key + ".Monitor"] = _usage;
				}
				else
					_usage.SetLimit (this);
			}
			return _usage;
		}
		#endregion

		#region Xml I/O - Reading
		protected override bool ReadFromXml (XmlReader reader)
		{
			// Base attributes are read first. A missing useLimitType fails the whole read, and the
			// servers variable is reused for each attribute string.
			if (!base.ReadFromXml (reader))
				return false;

			string servers;
			servers = reader.GetAttribute ("useLimitType");
			if (servers == null)
				return false;

			_useLimitType = (LicenseToggle)LimitValueHelper.ParseInt (servers);
			_autoUseOnValidate = reader.GetAttribute ("autoUseOnValidate") != "false";
			_autoUseOncePerSession = reader.GetAttribute ("autoUseOncePerSession") == "true";
			_allowUseRemove = reader.GetAttribute ("allowUseRemove") == "true";

			if (reader.IsEmptyElement)
			{
				reader.Read ();
				return true;
			}
			reader.Read ();
			while (!reader.EOF)
			{
				if (reader.IsStartElement ())
				{
					switch (reader.Name)
					{
						// Each Server element needs an address; it is encoded on read and decoded
						// again on write, so Servers holds the encoded form.
						case "Server":
							servers = reader.GetAttribute ("address");
							if (servers == null)
								return false;

							Servers.Add (LimitValueHelper.EncodeServer (servers));
							reader.Read ();
							break;
						case "Limit":
							if (!ReadLimitElement (reader))
								return false;
							break;
						default:
							reader.Skip ();
							break;
					}
				}
				else
				{
					reader.Read ();
					break;
				}
			}
			return true;
		}
		#endregion

		#region Xml I/O - Writing
		protected override bool WriteToXml (XmlWriter writer, SaveMode signing)
		{
			if (!base.WriteToXml (writer, signing))
				return false;

			writer.WriteAttributeString ("useLimitType", ((int)_useLimitType).ToString ());
			if (!_autoUseOnValidate)
				writer.WriteAttributeString ("autoUseOnValidate", "false");
			if (_autoUseOncePerSession)
				writer.WriteAttributeString ("autoUseOncePerSession", "true");
			if (_allowUseRemove)
				writer.WriteAttributeString ("allowUseRemove", "true");

			foreach (string s in Servers)
			{
				writer.WriteStartElement ("Server");
				writer.WriteAttributeString ("address", LimitValueHelper.DecodeServer (s));
				writer.WriteEndElement ();
			}
			return true;
		}
		#endregion

		#region Validation Methods
		public override ValidationResult Validate (ActivationState context)
		{
			ArgumentGuard.CheckArgument (context, "context");

			GetMonitor ();

			// Passing -1 compares against Uses. The check is repeated after extending because an
			// extension can succeed and still leave the count at the cap.
			if (_usage.IsLimitReached (-1))
			{
				ValidationResult result = TryAutoExtend (context);
				if (result != ValidationResult.Valid)
					return result;
				if (_usage.IsLimitReached (-1))
					return context.ValidateError ("E_UseLimitReached", this);
			}
			return base.Validate (context);
		}

		public override ValidationResult Granted (ActivationState context)
		{
			ArgumentGuard.CheckArgument (context, "context");

			GetMonitor ();
			ValidationResult result;

			// Invalid becomes E_UseLimitReached, Retry and Canceled pass through unchanged, and
			// any other result goes on to the auto-use step.
			if (_usage.IsLimitReached (-1))
			{
				result = TryAutoExtend (context);
				switch (result)
				{
					case ValidationResult.Invalid:
						return context.ValidateError ("E_UseLimitReached", this);
					case ValidationResult.Retry:
					case ValidationResult.Canceled:
						return result;
					default:
						break;
				}
			}

			// The once-per-session marker Id + ".AutoUse" is written only on the path where TryUse
			// failed and the extension result fell through; a successful TryUse leaves it unset.
			if (_autoUseOnValidate && (!_autoUseOncePerSession || License.Properties[Id + ".AutoUse"] == null))
			{
				if (!_usage.TryUse ())
				{
					result = TryAutoExtend (context);
					switch (result)
					{
						case ValidationResult.Invalid:
							return context.ValidateError ("E_UseLimitReached", this);
						case ValidationResult.Retry:
						case ValidationResult.Canceled:
							return result;
						default:
							break;
					}
					License.Properties[Id + ".AutoUse"] = this;
				}
			}

			return base.Granted (context);
		}

		/// <summary>
		/// Three outcomes: Value3 when the cap is not reached, Value1 when it is reached and there
		/// is no extension form or no extension is possible, and Value2 otherwise.
		/// </summary>
		public override LicenseFlags Peek (ActivationState context)
		{
			GetMonitor ();
			if (!_usage.IsLimitReached (-1))
				return LicenseFlags.Value3;
			if (!UseExtensionForm || !CanExtend)
				return LicenseFlags.Value1;

			return LicenseFlags.Value2;
		}

		protected override int GetCurrentValue ()
		{
			return GetMonitor ().UsedCount;
		}

		protected override bool CheckLimitReached (int maxAmount)
		{
			if (GetMonitor ().IsLimitReached (maxAmount))
				return true;
			return false;
		}

		/// <summary>
		/// Outside a secure context and outside setup, the protected count is used instead of
		/// storage. When LimitKind is not On, storage is never read and the count starts at 0.
		/// </summary>
		internal int LoadUseCount ()
		{
			if (!ArgumentGuard.IsSecureContext (typeof (UseMonitor)) && !ArgumentGuard.InSetup ())
				return ((IExtendableLimit)this).CountProtected;
			if (_useLimitType == LicenseToggle.On)
			{
				object o = ReadProperty ("UseCount");
				if (o != null)
					return (int)o;
			}
			return 0;
		}

		/// <summary>
		/// Outside a secure context the stored value cannot drop below CountProtected; for example,
		/// with CountProtected 5, storing 3 writes 5.
		/// </summary>
		internal void StoreUseCount (int value)
		{
			if (!ArgumentGuard.IsSecureContext (typeof (UseMonitor)))
				value = Math.Max (value, ((IExtendableLimit)this).CountProtected);

			if (_useLimitType == LicenseToggle.On)
				WriteProperty ("UseCount", value);
		}
		#endregion

		#region Display/U/I Methods
		/// <summary>
		/// With Uses 10, UsedCount 12 and ExtendedAmount 4, the remaining count is max(0, -2) = 0
		/// and the second value is 10 - 4 = 6.
		/// </summary>
		public override string ResolveExtensionCode (ActivationState context)
		{
			GetCurrentValue ();
			int extended = ((IExtendableLimit)this).ExtendedAmount;
			int uses = Uses;

			return Localizer.GetString("M_UsesRemaining", Math.Max(0, uses - GetMonitor().UsedCount), uses - extended);
		}
		#endregion
	}

	/// <summary>
	/// Holds the in-memory use count for one UseLimit, loaded once in the constructor and saved
	/// through the limit on each change.
	/// </summary>
	sealed class UseMonitor
	{
		#region Fields
		private EventHandler _useExpired;
		private UseLimit _limit;
		private int _useCount;
		#endregion

		#region Events
		/// <summary>
		/// Handlers are added and removed without a lock: the CompareExchange loop retries whenever
		/// another thread changed the delegate between the read and the swap.
		/// </summary>
		public event EventHandler UseExpired
		{
			add
			{
				EventHandler previousValue, currentValue = _useExpired;
				do
				{
					previousValue = currentValue;
					var newValue = (EventHandler)Delegate.Combine(previousValue, value);
					currentValue = System.Threading.Interlocked.CompareExchange(ref _useExpired, newValue, previousValue);
				}
				while ((object)currentValue != (object)previousValue);
			}
			remove
			{
				EventHandler previousValue, currentValue = _useExpired;
				do
				{
					previousValue = currentValue;
					var newValue = (EventHandler)Delegate.Remove(previousValue, value);
					currentValue = System.Threading.Interlocked.CompareExchange(ref _useExpired, newValue, previousValue);
				}
				while ((object)currentValue != (object)previousValue);
			}
		}

		private void OnUseExpired (EventArgs e)
		{
			if (_useExpired != null)
				_useExpired (this, e);
		}
		#endregion

		#region Constructors
		internal UseMonitor (UseLimit limit)
		{
			_limit = limit;
			_useCount = limit.LoadUseCount ();
		}
		#endregion

		#region Properties
		public UseLimit Limit
		{
			get { return _limit; }
		}

		public int UsedCount
		{
			get { return _useCount; }
		}

		public int RemainingCount
		{
			get { return Math.Max (0, _limit.Uses - _useCount); }
		}
		#endregion

		#region Methods
		public bool TryUse ()
		{
			// At or above the cap, the count is not incremented and UseExpired is raised; with
			// Uses 3 and a count of 3, this returns false.
			if (_useCount >= _limit.Uses)
			{
				OnUseExpired (EventArgs.Empty);
				return false;
			}

			_useCount++;
			if (_limit.LimitKind == LicenseToggle.On)
				_limit.StoreUseCount (_useCount);

			return true;
		}

		/// <summary>
		/// Throws unless the limit allows removal, and the count is clamped so it never goes below
		/// 0.
		/// </summary>
		public void ReleaseUse ()
		{
			if (!_limit.AllowUseRemove)
				throw new SecureLicenseException ("E_CannotReduceUsage");

			_useCount--;
			if (_useCount < 0)
				_useCount = 0;

			if (_limit.LimitKind == LicenseToggle.On)
				_limit.StoreUseCount (_useCount);
		}

		public bool IsLimitReached (int maxCount)
		{
			// With Uses 5 and a count of 5, maxCount -1 gives true, while maxCount 8 gives false.
			return _useCount >= (maxCount == -1 ? _limit.Uses : maxCount);
		}

		/// <summary>
		/// Only swaps the owning limit; the current count is kept and not reloaded.
		/// </summary>
		internal void SetLimit (UseLimit limit)
		{
			_limit = limit;
		}
		#endregion
	}
	#endregion
}
