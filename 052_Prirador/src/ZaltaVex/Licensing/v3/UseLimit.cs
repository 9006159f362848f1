/*
 * Limits how many times a licensed item may be used, keeping the count in a UseLimitMonitor rather
 * than in the limit. The monitor is stored in License.RuntimeState under LimitId plus ".Monitor",
 * so a later instance of the same limit reattaches to the existing counter instead of starting
 * over. Validate only checks whether the count has reached the allowed uses, trying an extension
 * when it has; Granted also consumes a use when AutoUseOnValidate is set. Settings and Server
 * entries round-trip through XML.
 */
using System;
using System.Xml;
using ZaltaVex.Licensing.v3;

namespace ZaltaVex.Licensing.v3
{
	[Serializable]
	internal class UseLimit : ExtendableLimit
	{
		/// <summary>
		/// Not serialized, so it is null after deserialization until GetMonitor restores it.
		/// </summary>
		[NonSerialized]
		private UseLimitMonitor monitor;
		private UseLimitType useLimitType = UseLimitType.Cumulative;
		private bool autoUseOnValidate = true;
		private bool autoUseOncePerSession;
		private bool allowUseRemove;
	
		public UseLimit()
			: base()
		{
		}

		public override string Description
			=> ResourceStrings.GetString("M_UseLimitDescription");

		public override string Name
			=> "Use";

		public UseLimitType UseLimitType {
			get 
				=> useLimitType;
			set {
				AssertNotReadOnly();
				if (useLimitType != value) {
					useLimitType = value;
					OnChanged("UseLimitType");
				}
			}
		}

		public int Uses { 
			get
				=> ((IExtendableLimit)this).ExtendableValue;
			set {
				AssertNotReadOnly();
				// At least one use must be allowed; the count itself lives in the IExtendableLimit
				// extendable value.
				if (value < 1)
					throw new ArgumentOutOfRangeException("Uses", value, ResourceStrings.GetString("E_PropertyAtLeast", "Uses", 1));
				if (((IExtendableLimit)this).ExtendableValue != value) {
					((IExtendableLimit)this).ExtendableValue = value;
					OnChanged("Uses");
				}
			}
		}
		public bool AutoUseOnValidate { 
			get
				=> autoUseOnValidate;
			set {
				AssertNotReadOnly();
				if (autoUseOnValidate != value) {
					autoUseOnValidate = value;
					OnChanged("AutoUseOnValidate");
				}
			}
		}

		public bool AutoUseOncePerSession {
			get
				=> autoUseOncePerSession;
			set {
				AssertNotReadOnly();
				if (autoUseOncePerSession != value) {
					autoUseOncePerSession = value;
					OnChanged("AutoUseOncePerSession");
				}
			}
		}

		public bool AllowUseRemove {
			get
				=> allowUseRemove;
			set {
				AssertNotReadOnly();
				if (allowUseRemove != value) {
					allowUseRemove = value;
					OnChanged("AllowUseRemove");
				}
			}
		}

		public override string SummaryText
			=> string.Format("{0}, {1}", Uses, useLimitType);
	
		public UseLimitMonitor GetMonitor()
		{
			// Reuse the monitor kept in runtime state and point it at this instance, or create one
			// and store it for later instances.
			if (monitor == null) {
				if (monitor == null) {
					monitor = License.RuntimeState[LimitId + ".Monitor"] as UseLimitMonitor;
					if (monitor == null) {
						monitor = new UseLimitMonitor(this);
						License.RuntimeState[LimitId + ".Monitor"] = monitor;
					}
					else
						monitor.Attach(this);
				}
			}
			return monitor;
		}

		protected override bool ReadFromXml(XmlReader reader)
		{
			if (!base.ReadFromXml(reader))
				return false;
			string temp = reader.GetAttribute("useLimitType");
			if (temp == null)
				return false;

			// The type attribute is required and stored as its integer value; autoUseOnValidate
			// defaults to true and is turned off only by "false".
			useLimitType = (UseLimitType)XmlValueParser.ParseInt32(temp);

			autoUseOnValidate = (reader.GetAttribute("autoUseOnValidate") != "false");
			autoUseOncePerSession = (reader.GetAttribute("autoUseOncePerSession") == "true");
			allowUseRemove = (reader.GetAttribute("allowUseRemove") == "true");

			if (reader.IsEmptyElement) {
				reader.Read();
				return true;
			}

			reader.Read();

			while (!reader.EOF) {
				if (reader.IsStartElement()) {
					switch (reader.Name) {
					case "Server":
						temp = reader.GetAttribute("address");
						if (temp == null)
							return false;
						Servers.Add(XmlValueParser.Unescape(temp));
						reader.Read();
						break;
					case "Limit":
						if (!ReadChildLimit(reader))
							return false;
						break;
					default:
						reader.Skip();
						break;
					}
				}
				else {
					// Consumes the end tag of this element and stops.
					reader.Read();
					break;
				}
			}
			return true;
		}

		protected override bool WriteToXml(XmlWriter writer, UpdateMode mode)
		{
			if (!base.WriteToXml(writer, mode))
				return false;

			writer.WriteAttributeString("useLimitType", ((int)useLimitType).ToString());

			if (!autoUseOnValidate)
				writer.WriteAttributeString("autoUseOnValidate", "false");

			if (autoUseOncePerSession)
				writer.WriteAttributeString("autoUseOncePerSession", "true");
			if (allowUseRemove)
				writer.WriteAttributeString("allowUseRemove", "true");
			foreach (string s in Servers) {
				writer.WriteStartElement("Server");
				writer.WriteAttributeString("address", XmlValueParser.Escape(s));
				writer.WriteEndElement();
			}

			return true;
		}

		public override ValidationResult Validate(ValidationContext context)
		{
			ArgumentGuard.ThrowIfNull(context, "context");

			// Ensures the monitor field is set before it is read.
			GetMonitor();
			// -1 means compare with the current allowed uses. The check runs again after an
			// extension, since an extension that returns Valid may still leave the count at the
			// limit.
			if (monitor.HasReachedLimit(-1)) {
				var vr = TryExtend(context);
				if (vr != ValidationResult.Valid)
					return vr;

				if (monitor.HasReachedLimit(-1))
					return context.ReportError("E_UseLimitReached", this);
			}

			return base.Validate(context);
		}

		public override ValidationResult Granted(ValidationContext context)
		{
			ArgumentGuard.ThrowIfNull(context, "context");

			GetMonitor();
			if (monitor.HasReachedLimit(-1)) {
				ValidationResult res = TryExtend(context);
				if (res == ValidationResult.Invalid)
					return context.ReportError("E_UseLimitReached", this);
				if (res == ValidationResult.Retry || res == ValidationResult.Canceled)
					return res;
			}

			// A use is taken unless once-per-session is set and the session marker exists. When no
			// use is left, an extension is tried, and Retry or Canceled results pass straight to
			// the caller.
			if (autoUseOnValidate && (!autoUseOncePerSession || License.RuntimeState[UniqueId + ".AutoUse"] == null) && !monitor.TryUse()) {
				var res = TryExtend(context);
				if (res == ValidationResult.Invalid)
					return context.ReportError("E_UseLimitReached", this);
				if (res == ValidationResult.Retry || res == ValidationResult.Canceled)
					return res;
				License.RuntimeState[UniqueId + ".AutoUse"] = this;
			}

			return base.Granted(context);
		}

		public override Mode GetAvailability(ValidationContext context)
		{
			GetMonitor();
			// When the limit is not reached, nothing is needed. When it is reached, it can be
			// extended only if the extension form is enabled and CanExtend holds; otherwise the
			// license must be reactivated.
			if (!monitor.HasReachedLimit(-1))
				return Mode.CleanupNotNeeded;
			if (!UseExtensionForm || !CanExtend)
				return Mode.MustReactivate;
			return Mode.CanExtend;
		}

		protected override int GetUsageCount()
			=> GetMonitor().UsedCount;

		protected override bool IsUseLimitReached(int limit)
			=> GetMonitor().HasReachedLimit(limit);

		/// <summary>
		/// Returns 0 only when the caller is UseLimitMonitor or UseLimit itself, as when the
		/// monitor constructor seeds its count; any other caller gets MaxExtendableValue.
		/// </summary>
		internal int GetInitialUsage()
			=> (ArgumentGuard.IsCalledFromType(typeof(UseLimitMonitor)) || ArgumentGuard.IsCalledFromSameType()) ? 0 : ((IExtendableLimit)this).MaxExtendableValue;

		internal void ClampToMaximum(int value)
		{
			if (!ArgumentGuard.IsCalledFromType(typeof(UseLimitMonitor)))
				value = Math.Max(value, ((IExtendableLimit)this).MaxExtendableValue);
		}

		public override string DescribeRemaining(ValidationContext context)
		{
			GetUsageCount();
			int originalValue = ((IExtendableLimit)this).MinExtendableValue;
			int newValue = ((IExtendableLimit)this).ExtendableValue;

			// Example: 10 allowed, minimum 5 and 7 used gives 3 remaining and 5 added by
			// extensions; remaining never goes below zero.
			return ResourceStrings.GetString("M_UsesRemaining", Math.Max(0, newValue - GetMonitor().UsedCount), (newValue - originalValue));
		}
	}
}

/// <summary>
/// Per-session counter of uses for one UseLimit, read against the limit's current ExtendableValue.
/// </summary>
internal sealed class UseLimitMonitor
{
	private UseLimit useLimit;
	private int usedCount;

	public event EventHandler Exhausted;

	private void OnExhausted(EventArgs e)
	{
		if (Exhausted != null)
			Exhausted(this, e);
	}

	internal UseLimitMonitor(UseLimit limit)
	{
		useLimit = limit;
		usedCount = limit.GetInitialUsage();
	}


	public UseLimit Owner
		=> useLimit;

	public int UsedCount
		=> usedCount;

	public int RemainingUses
		=> Math.Max(0, useLimit.Uses - usedCount);

	public bool TryUse()
	{
		// At the limit the use is refused and Exhausted is raised; each refused call raises it
		// again.
		if (usedCount >= ((IExtendableLimit)useLimit).ExtendableValue) {
			OnExhausted(EventArgs.Empty);
			return false;
		}
		usedCount++;
		if (useLimit.UseLimitType == UseLimitType.Cumulative)
			useLimit.ClampToMaximum(usedCount);
		return true;
	}

	public void ReleaseUse()
	{
		// Releasing needs AllowUseRemove, and the count never drops below zero.
		if (!useLimit.AllowUseRemove)
			throw new SecureLicenseException("E_CannotReduceUsage");
		usedCount--;
		if (usedCount < 0)
			usedCount = 0;
		if (useLimit.UseLimitType == UseLimitType.Cumulative)
			useLimit.ClampToMaximum(usedCount);
	}

	/// <summary>
	/// Example: with 5 allowed, HasReachedLimit(-1) is true once 5 uses are counted; any other
	/// argument replaces the allowed count.
	/// </summary>
	public bool HasReachedLimit(int limit)
		=> usedCount >= (limit == -1 ? ((IExtendableLimit)useLimit).ExtendableValue : limit);

	/// <summary>
	/// Rebinds the stored monitor to a newer UseLimit instance while keeping the count.
	/// </summary>
	internal void Attach(UseLimit limit)
		=> useLimit = limit;
}
