/*
 * Enforces a time-based license limit that is either relative, a number of seconds counted from a
 * stored start moment, or absolute, a number of hours past AbsoluteBase. Validate, Granted and
 * Peek all go through bsc, which loads _started from persisted storage and compares the elapsed
 * seconds from bsd with the remaining allowance from dsx. bsd and GetNow share _started and
 * _offset. Validate sets _offset from the context clock, and every fifth GetNow call checks the
 * last-write times of system files to detect a clock set back by more than two hours.
 * TimeServerLimit compares the local clock with NTP servers over UDP. Both classes write their
 * settings and server addresses to XML and read them back.
 */
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml;

namespace ZaltaVex.Licensing.v3 {
  [Serializable]
  internal class TimeLimit : ExtendableLimit {
    /// <summary>
    /// Origin for absolute limits: dsz and dsx both add dsw hours to it to get the end moment.
    /// </summary>
    public static readonly DateTime AbsoluteBase = cn.Ⅹ("");

    /// <summary>
    /// Not serialized. bsa creates it lazily and stores it in License.m_, so it is shared rather
    /// than owned per copy.
    /// </summary>
    [NonSerialized]
    private ↇ _monitor;

    /// <summary>
    /// Dispose calls bsd only when this is no longer MinValue.
    /// </summary>
    private DateTime _lastChecked = DateTime.MinValue;
    private string _timeKey;
    /// <summary>
    /// GetNow increments this on every call and runs the file-timestamp check only when the value
    /// before the increment is a multiple of 5, that is on calls 1, 6, 11 and so on.
    /// </summary>
    private int _tryCount;
    private ↆ _timeLimitType = ↆ.Relative;
    /// <summary>
    /// MinValue means the start is not loaded yet. bsd throws in that state and dsu reports false.
    /// </summary>
    private DateTime _started = DateTime.MinValue;
    /// <summary>
    /// Difference between the context clock and local UTC, set in Validate and added to every
    /// reading by GetNow.
    /// </summary>
    internal TimeSpan _offset = TimeSpan.Zero;
    /// <summary>
    /// Storage keys used by bsc. The constructor fills both only when cz.cgz is non-null; otherwise
    /// they stay empty.
    /// </summary>
    private string trialName = string.Empty;
    private string unlockName = string.Empty;

    public TimeLimit() {
      if (cz.cgz != null) {
        trialName = cz.che("Trial");
        unlockName = cz.che("Unlock");
      }
    }

    /// <summary>
    /// The base Dispose runs in the finally block, so it still runs if bsd throws. The shared
    /// monitor is stopped and released here.
    /// </summary>
    protected override void Dispose(bool disposing) {
      try {
        if (disposing) {
          if (License != null) {
            if (_lastChecked != DateTime.MinValue) {
              bsd();
            }
          }

          if (_monitor != null) {
            _monitor.Stop();
            _monitor = null;
          }
        }
      } finally {
        base.Dispose(disposing);
      }
    }

    public bool dsu { get { return _started != DateTime.MinValue; } }

    public override string Description { get { return ck.cdb("M_TimeLimitDescription"); } }
    public override string Name { get { return "Time"; } }

    /// <summary>
    /// bau runs before any comparison. The change notification is raised only when the value
    /// actually differs.
    /// </summary>
    public ↆ dsv {
      get { return _timeLimitType; }
      set {
        bau();

        if (_timeLimitType != value) {
          _timeLimitType = value;
          baa("TimeLimitType");
        }
      }
    }

    /// <summary>
    /// In relative mode the value is seconds; in absolute mode it is hours past AbsoluteBase, as
    /// dsx and dsz use it. Negative values are rejected before anything is stored.
    /// </summary>
    public int dsw {
      get { return ((IExtendableLimit)this).Ⅺ; }
      set {
        bau();

        if (value < 0) {
          throw new ArgumentOutOfRangeException("Time", value, ck.cdb("E_PropertyAtLeast", "Time", 0));
        }

        if (((IExtendableLimit)this).Ⅺ != value) {
          ((IExtendableLimit)this).Ⅺ = value;
          baa("Time");
        }
      }
    }

    /// <summary>
    /// Remaining allowance in seconds. Relative mode returns dsw unchanged. Absolute mode returns
    /// the seconds from now to the end moment, clamped at 0, and 0 when dsw is 0. For example, an
    /// end three hours after now gives 10800.
    /// </summary>
    public int dsx {
      get {
        var result = ((IExtendableLimit)this).Ⅺ;

        if (_timeLimitType == ↆ.Absolute) {
          if (dsw == 0) {
            result = 0;
          } else {
            var end = AbsoluteBase.AddHours(dsw);
            var now = (DateTime)GetNow();
            var amount = end - now;
            result = (int)amount.TotalSeconds;

            if (result < 0) {
              result = 0;
            }
          }
        }

        return result;
      }
    }

    /// <summary>
    /// In relative mode the getter floors seconds divided by 86400, so 200000 gives 2. The setter
    /// stores value * 86400 whatever the mode.
    /// </summary>
    public int dsy {
      get {
        return _timeLimitType == ↆ.Absolute ? (int)Math.Floor((double)dsw / 1440) : (int)Math.Floor((double)dsw / 60 / 60 / 24);
      }
      set {
        dsw = value * 60 * 60 * 24;
      }
    }

    /// <summary>
    /// The getter throws unless the mode is Absolute. The setter switches to Absolute directly,
    /// then goes through dsw, so bau and the change notification still run. The date is converted
    /// to UTC and truncated to whole hours.
    /// </summary>
    public DateTime dsz {
      get {
        if (_timeLimitType != ↆ.Absolute) {
          throw new SecureLicenseException("E_TimeNotAbsolute");
        }

        return AbsoluteBase.AddHours((double)dsw);
      }
      set {
        _timeLimitType = ↆ.Absolute;
        dsw = (int)(value.ToUniversalTime() - AbsoluteBase).TotalHours;
      }
    }

    public override string SummaryText {
      get {
        return string.Format("{0}, {1}", _timeLimitType == ↆ.Absolute ? dsz.ToString("MMMM d, yyyy") : cn.Ⅷ(dsw, dsw, true), _timeLimitType);
      }
    }

    /// <summary>
    /// Looks up an existing monitor under doa + ".Monitor" so that limits sharing that key reuse
    /// one instance. A reused monitor is rebound to this limit through bsv; a new one is created
    /// and stored only when none exists.
    /// </summary>
    public ↇ bsa() {
      if (_monitor == null) {
        _monitor = License.m_[doa + ".Monitor"] as ↇ;

        if (_monitor == null) {
          _monitor = new ↇ(this);
          License.m_[doa + ".Monitor"] = _monitor;
        } else {
          _monitor.bsv(this);
        }
      }

      return _monitor;
    }

    /// <summary>
    /// The timeLimitType attribute is required; without it the read fails. An empty element is
    /// consumed and accepted. Otherwise Server children add decoded addresses, Limit children go to
    /// bar, unknown children are skipped, and the first non-start node is consumed and ends the
    /// loop.
    /// </summary>
    protected override bool ReadFromXml(XmlReader reader) {
      if (!base.ReadFromXml(reader)) {
        return false;
      }

      var timeLimitTypeValue = reader.GetAttribute("timeLimitType");

      if (timeLimitTypeValue == null) {
        return false;
      }

      // The same variable is reused below for each Server address.
      _timeLimitType = (ↆ)cn.Ⅻ(timeLimitTypeValue);

      if (reader.IsEmptyElement) {
        reader.Read();
        return true;
      }

      reader.Read();

      while (!reader.EOF) {
        if (reader.IsStartElement()) {
          switch (reader.Name) {
            case "Server":
              timeLimitTypeValue = reader.GetAttribute("address");
              if (timeLimitTypeValue == null) {
                return false;
              }

              this.Ⅰ.bks(cn.Ⅾ(timeLimitTypeValue));

              reader.Read();
              break;
            case "Limit":
              if (!bar(reader)) {
                return false;
              }

              break;
            default:
              reader.Skip();
              break;
          }
        } else {
          reader.Read();
          break;
        }
      }

      return true;
    }

    /// <summary>
    /// The type is written as its integer value. Addresses are written through cn.Ⅽ, the
    /// counterpart of the cn.Ⅾ call in ReadFromXml.
    /// </summary>
    protected override bool WriteToXml(XmlWriter writer, z signing) {
      if (!base.WriteToXml(writer, signing)) {
        return false;
      }

      writer.WriteAttributeString("timeLimitType", ((int)_timeLimitType).ToString());

      foreach (string address in (IEnumerable)this.Ⅰ) {
        writer.WriteStartElement("Server");
        writer.WriteAttributeString("address", cn.Ⅽ(address));
        writer.WriteEndElement();
      }

      return true;
    }

    /// <summary>
    /// Records under dob + ".DCC" whether context.dia.djc is set or a TimeServerLimit is present.
    /// If the first bsc check fails, bhu gets a chance to change the outcome. Retry is passed back
    /// without recording an error, any other non-Valid result records E_TimeExpired, and after
    /// Valid the time is checked again.
    /// </summary>
    public override ValidationResult Validate(Ⅰ context) {
      License.m_[dob + ".DCC"] = context.dia.djc || License.dgr.bjy(typeof(TimeServerLimit)) != null;

      if (context.dhz.Ⅰ != DateTime.MinValue) {
        _offset = context.ag_ - DateTime.UtcNow;
      }

      if (!bsc(context, false)) {
        var result = bhu(context);

        if (result != ValidationResult.Valid) {
          if (result != ValidationResult.Retry) {
            context.Ⅲ("E_TimeExpired", this);
          }
          return result;
        }

        if (!bsc(context, false)) {
          return context.Ⅲ("E_TimeExpired", this);
        }
      }

      return base.Validate(context);
    }

    /// <summary>
    /// Granting fails outright when the time check no longer passes.
    /// </summary>
    public override ValidationResult Granted(Ⅰ context) {
      return !bsc(context, true) ? ValidationResult.Invalid : base.Granted(context);
    }

    /// <summary>
    /// Builds the key once per instance from "RunningTime-" followed by the integer value of the
    /// type.
    /// </summary>
    private void EnsureTimeKey() {
      if (_timeKey == null) {
        _timeKey = "RunningTime-" + (int)_timeLimitType;
      }
    }

    /// <summary>
    /// Returns true at once when dod.dqs.u_ is set. For a TrialLimit owner, the start ticks are
    /// read from farm storage, or on first use the current local time is stored through gb and
    /// becomes the start. For an ActivationLimit owner, the start is only read, from cz.cgz or from
    /// farm storage depending on cz.chd(). If no branch sets _started, bsd throws
    /// SecureLicenseException, and Int64.Parse throws on non-numeric stored text.
    /// </summary>
    protected bool bsc(Ⅰ c, bool e) {
      if (base.dod.dqs.u_) {
        return true;
      }

      if (this.dod.dqt.GetType().Name.Equals("TrialLimit"))
      {
        if (Prirador.Licensing.Helpers.PersistedStorage.fz(Microsoft.SharePoint.Administration.SPFarm.Local, this.trialName))
        {
          var trialTimeString = Prirador.Licensing.Helpers.PersistedStorage.ga(Microsoft.SharePoint.Administration.SPFarm.Local, this.trialName);
          var ticksString = Prirador.Licensing.Helpers.PersistedStorage.gc(trialTimeString);
          _started = new DateTime(Int64.Parse(ticksString)).ToUniversalTime();
        }
        else
        {
          if (!cz.chd())
          {
            // Ticks are stored as local time and converted to UTC afterwards, matching the read
            // path, which treats parsed ticks as local before calling ToUniversalTime.
            _started = DateTime.Now;
            var encryptTime = Prirador.Licensing.Helpers.PersistedStorage.gb(_started.Ticks.ToString());
            Prirador.Licensing.Helpers.PersistedStorage.fx(Microsoft.SharePoint.Administration.SPFarm.Local, this.trialName, encryptTime);
            _started = _started.ToUniversalTime();
          }
        }
      }
      else
        if (this.dod.dqt.GetType().Name.Equals("ActivationLimit"))
        {
          if(cz.chd())
          {
            if (Prirador.Licensing.Helpers.PersistedStorage.fz(cz.cgz, "PriradorSoftwareEnterpriseLicenseUnlockTime"))
            {
              var unlockTimeString = Prirador.Licensing.Helpers.PersistedStorage.ga(cz.cgz, "PriradorSoftwareEnterpriseLicenseUnlockTime");
              var ticksString = Prirador.Licensing.Helpers.PersistedStorage.gc(unlockTimeString);
              _started = new DateTime(Int64.Parse(ticksString)).ToUniversalTime();
            }
          }
          else
            if (Prirador.Licensing.Helpers.PersistedStorage.fz(Microsoft.SharePoint.Administration.SPFarm.Local, this.unlockName))
            {
              var unlockTimeString = Prirador.Licensing.Helpers.PersistedStorage.ga(Microsoft.SharePoint.Administration.SPFarm.Local, this.unlockName);
              var ticksString = Prirador.Licensing.Helpers.PersistedStorage.gc(unlockTimeString);
              _started = new DateTime(Int64.Parse(ticksString)).ToUniversalTime();
            }
        }

      // For example, a relative limit of 2592000 seconds (30 days) with a start ten days ago gives
      // 864000 elapsed seconds, which is within the limit.
      int secondsSinceStarted = bsd();
      if (secondsSinceStarted <= dsx)
      {
          return true;
      }

      // Logs the start date with the failure, and the method then returns false.
      cz.chi("VLM error: Time expired, started date: " + this._started.ToString(), c, false);
      return false;
    }

    protected override int __n4bff77d2c0827a417125b972() {
      return bsd();
    }

    /// <summary>
    /// Elapsed whole seconds since _started, computed under the shared lock on Ⅷ.agt. A MaxValue
    /// clock returns dsx so the comparison in bsc passes. A start in the future returns 0 when the
    /// current context has dhz.djk set, and dsx otherwise.
    /// </summary>
    internal int bsd() {
      if (_started == DateTime.MinValue) {
        throw new SecureLicenseException("E_TimeNotValidated");
      }

      lock (ZaltaVex.Licensing.v3.Ⅷ.agt) {
        var now = (DateTime)GetNow();

        if (now == DateTime.MaxValue) {
          return dsx;
        }

        var started = _started;

        if (started > now) {
          var ci = ZaltaVex.Licensing.v3.Ⅰ.af_;

          if (ci != null && ci.dhz != null && ci.dhz.djk) {
            return 0;
          }

          return dsx;
        }

        return (int)(now - started).TotalSeconds;
      }
    }

    /// <summary>
    /// Local UTC plus _offset. Every fifth call, the newest last-write time of the page file on
    /// each drive and of the user profile hive is collected; a file contributes only when opening
    /// it for writing fails. All errors in this check are swallowed. If that time is more than two
    /// hours ahead of now, E_InvalidClock is raised and License.dgk is cleared: a file written at
    /// 12:30 against a now of 10:00 triggers it, one written at 11:30 does not.
    /// </summary>
    private object GetNow() {
      var now = DateTime.UtcNow;

      if (_offset != TimeSpan.Zero) {
        now += _offset;
      }

      // Additional security.
      var modified = DateTime.MinValue;
      var fsModified = DateTime.MinValue;

      if (_tryCount++ % 5 == 0) {
        try {
          foreach (var device in Environment.GetLogicalDrives()) {
            if (bw.ⅱ(device) == 3) {
              var file = Path.Combine(device, "pag" + "efile.sys");

              if (File.Exists(file)) {
                try {
                  using (var f = File.OpenWrite(file)) {
                  }
                } catch {
                  var fileLastModified = File.GetLastWriteTimeUtc(file);

                  if (fileLastModified > modified) {
                    modified = fileLastModified;
                  }
                }
              }
            }
          }
        } catch {
        }

        try {
          var profilePath = new StringBuilder(256);

          if (bw.ↂ(IntPtr.Zero, 40, IntPtr.Zero, 0, profilePath) == 0) {
            profilePath.Append('\\');
            profilePath.Append("NT");
            profilePath.Append("user");
            profilePath.Append(".");
            profilePath.Append("dat");
            var file = profilePath.ToString();

            try {
              using (var f = File.OpenWrite(file)) {
              }
            } catch {
              fsModified = File.GetLastWriteTimeUtc(file);
            }
          }
        } catch {
        }

        if (modified > fsModified) {
          fsModified = modified;
        }

        if (now < fsModified) {
          var span = fsModified - now;

          if (span.TotalHours > 2.0) {
            ZaltaVex.Licensing.v3.Ⅰ.Ⅵ("E_InvalidClock", this, new SecureLicenseException("Clock has been modified."), ErrorSeverity.High, true);
            License.dgk = null;
          }
        }
      }

      // The value is returned boxed, and callers cast it back to DateTime.
      return now;
    }

    /// <summary>
    /// An absolute limit never counts as reached here; a relative one defers to the base check.
    /// </summary>
    protected override bool CheckLimitReached(int maxAmount) {
      return _timeLimitType != ↆ.Absolute && base.CheckLimitReached(maxAmount);
    }

    /// <summary>
    /// A failed check reports InvalidForever when this.Ⅳ is false, and InvalidNow otherwise.
    /// </summary>
    public override ⅿ Peek(Ⅰ context) {
      if (bsc(context, false)) {
        return ⅿ.ValidNow;
      }

      return !this.Ⅳ ? ⅿ.InvalidForever : ⅿ.InvalidNow;
    }

    /// <summary>
    /// Relative mode shows max(0, allowance − elapsed) out of the allowance, so dsx 3600 with bsd
    /// 1000 shows 2600 of 3600. Absolute mode shows the remaining seconds out of remaining plus
    /// elapsed.
    /// </summary>
    public override string __naf6c9607e53b3e0f679bf27e(Ⅰ c) {
      long current = dsx;
      var left = bsd();

      return _timeLimitType == ↆ.Absolute ? ck.cdb("M_TimeRemaining", cn.Ⅷ(current, current, false), cn.Ⅷ(current + left, current + left, true)) : ck.cdb("M_TimeRemaining", cn.Ⅷ(Math.Max(0L, current - left), current, false), cn.Ⅷ(current, current, true));
    }

    /// <summary>
    /// bsd runs before bsc, so _started must already be loaded or this throws. done is always 0.
    /// When the check passes, absolute mode adds the elapsed time to left, and total is the smaller
    /// of elapsed and left.
    /// </summary>
    public override void __n438ff7a12797b562f76ad285(Ⅰ c, out int done, out int left, out int total) {
      done = 0;
      left = dsx;
      var additional = bsd();

      if (bsc(c, false)) {
        if (_timeLimitType == ↆ.Absolute) {
          left = left + additional;
        }

        total = Math.Min(additional, left);
      } else {
        total = left;
      }
    }
  }

#pragma warning disable 0618 // Dns.Resolve is obsolete
  /// <summary>
  /// Fails validation when the local clock differs from an NTP server by more than the allowed
  /// number of seconds.
  /// </summary>
  [Serializable]
  internal class TimeServerLimit : Limit {
    /// <summary>
    /// Fallback servers, queried in order only when no addresses are configured.
    /// </summary>
    private static readonly string[] _ntpServers = {
      "time-a.nist.gov",
      "time-b.nist.gov",
      "time-a.timefreq.bldrdoc.gov",
      "time-b.timefreq.bldrdoc.gov",
      "time-c.timefreq.bldrdoc.gov",
      "utcnist.colorado.edu",
      "time.nist.gov",
      "time-nw.nist.gov",
      "nist1.datum.com",
      "nist1.dc.glassey.com",
      "nist1.ny.glassey.com",
      "nist1.sj.glassey.com",
      "nist1.aol-ca.trutime.com",
      "nist1.aol-va.truetime.com"
    };

    /// <summary>
    /// Allowed difference in seconds, 1200 by default. It is written to XML only when it differs
    /// from that default.
    /// </summary>
    private int _allowedDifference = 20 * 60;
    private StringCollection _addresses = new StringCollection();

    public TimeServerLimit() {
    }

    public override string Description { get { return ck.cdb("M_TimeServerLimitDescription"); } }
    public override string Name { get { return "TimeServer"; } }

    public int dte {
      get { return _allowedDifference; }
      set {
        bau();
        // The value goes through the bj.bvv check before any assignment.
        bj.bvv(value, 5, "AllowedDifference");

        if (_allowedDifference != value) {
          _allowedDifference = value;
          baa("AllowedDifference");
        }
      }
    }

    public StringCollection dtf { get { return _addresses; } }

    /// <summary>
    /// When no server answers, bsz returns int.MaxValue, which always exceeds the limit and fails
    /// with E_ClockWrong.
    /// </summary>
    public override ValidationResult Validate(Ⅰ context) {
      return bsz(context) > _allowedDifference ? context.Ⅲ("E_ClockWrong", this) : base.Validate(context);
    }

    /// <summary>
    /// Returns the absolute clock offset in whole seconds from the first server that answers. The
    /// client start time goes into the transmit field at byte 40 and comes back as the originate
    /// field at byte 24, and port 123 is the standard NTP port. Example: a server 60 s ahead with
    /// 100 ms delay each way and 10 ms processing gives 60110 − (210 − 10) / 2 = 60010 ms, reported
    /// as 60.
    /// </summary>
    protected int bsz(Ⅰ c) {
      IEnumerable servers = _addresses.Count != 0 ? (IEnumerable)_addresses : _ntpServers;
      var ntpData = new byte[48 + 4];
      ntpData[0] = 27;
      var warnAboutServerCall = false;

      foreach (string server in servers) {
        var socket = new UdpClient();

        try {
          socket.Client.ReceiveTimeout = 5000;
          var addresses = Dns.Resolve(server);

          var endPoint = new IPEndPoint(addresses.AddressList[0], 123);

          socket.Connect(endPoint);

          Array.Clear(ntpData, 0, ntpData.Length);
          ntpData[0] = 27;
          var start = c.ag_;
          WriteNtpTimestamp(ntpData, 40 + 0, start);
          socket.Send(ntpData, ntpData.Length);
          ntpData = socket.Receive(ref endPoint);
          socket.Close();
          var stop = c.ag_;

          var transmit = ReadNtpTimestamp(ntpData, 40 + 0);
          var receive = ReadNtpTimestamp(ntpData, 32 + 0);
          var originate = ReadNtpTimestamp(ntpData, 24 + 0);

          var milliseconds = transmit - originate - ((stop - start).TotalMilliseconds - (transmit - receive)) / 2;

          int difference = (int)Math.Abs(Math.Floor(milliseconds / 1000));
          return difference;
        } catch (Exception e) {
          // cn.ⅲ is consulted for each failure until it first returns true, and not after that.
          if (!warnAboutServerCall && cn.ⅲ(e, c)) {
            warnAboutServerCall = true;
          }
        } finally {
          socket.Close();
        }
      }

      return int.MaxValue;
    }

    /// <summary>
    /// Writes seconds since 1 January 1900 as 4 big-endian bytes, followed by the fraction of a
    /// second scaled to 2^32, so 500 ms becomes 0x80000000. Seconds above 32 bits are dropped by
    /// the byte masks.
    /// </summary>
    private static void WriteNtpTimestamp(byte[] buffer, int offset, DateTime date) {
      var ms = (date - new DateTime(1900, 1, 1)).TotalMilliseconds;
      var inteval = (ulong)(ms / 1000);
      var fraction = (ulong)(ms % 1000 * 0x100000000L / 1000);

      buffer[offset + 3] = (byte)(inteval >> 0 & 0xFF);
      buffer[offset + 2] = (byte)(inteval >> 8 & 0xFF);
      buffer[offset + 1] = (byte)(inteval >> 16 & 0xFF);
      buffer[offset + 0] = (byte)(inteval >> 24 & 0xFF);

      buffer[offset + 7] = (byte)(fraction >> 0 & 0xFF);
      buffer[offset + 6] = (byte)(fraction >> 8 & 0xFF);
      buffer[offset + 5] = (byte)(fraction >> 16 & 0xFF);
      buffer[offset + 4] = (byte)(fraction >> 24 & 0xFF);
    }

    /// <summary>
    /// Reverses the layout into milliseconds using integer arithmetic, so 0x80000000 reads back as
    /// 500 and sub-millisecond parts are truncated.
    /// </summary>
    private static double ReadNtpTimestamp(byte[] buffer, int offset) {
      ulong intpart = (uint)(buffer[offset + 0] << 24 | buffer[offset + 1] << 16 | buffer[offset + 2] << 8 | buffer[offset + 3] << 0);
      ulong fracpart = (uint)(buffer[offset + 4] << 24 | buffer[offset + 5] << 16 | buffer[offset + 6] << 8 | buffer[offset + 7] << 0);

      return intpart * 1000 + fracpart * 1000 / 0x100000000UL;
    }

    /// <summary>
    /// Always ValidForever, so this limit never asks to be shown or run ahead of validation.
    /// </summary>
    public override ⅿ Peek(Ⅰ context) {
      return ⅿ.ValidForever;
    }

    protected override bool WriteToXml(XmlWriter writer, z signing) {
      if (_allowedDifference != 20 * 60) {
        writer.WriteAttributeString("allowedDifference", _allowedDifference.ToString());
      }

      foreach (string address in (IEnumerable)_addresses) {
        writer.WriteStartElement("Server");
        writer.WriteAttributeString("address", cn.Ⅽ(address));
        writer.WriteEndElement();
      }

      return true;
    }

    /// <summary>
    /// Clears the addresses first so that a reread does not accumulate entries. A missing
    /// allowedDifference restores the 1200 default. The child loop mirrors the one in TimeLimit.
    /// </summary>
    protected override bool ReadFromXml(XmlReader reader) {
      _addresses.Clear();
      var allowedDifferenceValue = reader.GetAttribute("allowedDifference");
      _allowedDifference = allowedDifferenceValue != null ? cn.Ⅻ(allowedDifferenceValue) : 20 * 60;

      if (reader.IsEmptyElement) {
        reader.Read();
        return true;
      }

      reader.Read();

      while (!reader.EOF) {
        if (reader.IsStartElement()) {
          switch (reader.Name) {
            case "Server":
              allowedDifferenceValue = reader.GetAttribute("address");
              if (allowedDifferenceValue == null) {
                return false;
              }

              _addresses.cgk(cn.Ⅾ(allowedDifferenceValue));
              reader.Read();
              break;
            case "Limit":
              if (!bar(reader)) {
                return false;
              }

              break;
            default:
              reader.Skip();
              break;
          }
        } else {
          reader.Read();
          break;
        }
      }

      return true;
    }
  }
#pragma warning restore 0618
}
