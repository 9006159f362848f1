/*
 * Trial limit that shows a trial form and stays valid only while its nested limits, checked
 * through the base Peek, are not invalid. Each setter calls bau first and raises a named change
 * notification only when the value actually changes. Resource and URL values pass through cg.Ⅰ
 * before being stored. Validate may first run registration through a RegistrationLimit, then fails
 * with E_TrialExpired when btw reports that the trial is over. Attributes that match their
 * defaults are left out of the XML, and ReadFromXml restores the same defaults.
 */
using System;
using System.Xml;

namespace ZaltaVex.Licensing.v3 {
  /// <summary>
  /// Peek decides whether the form is shown, while btw judges expiry from the base result alone.
  /// </summary>
  [Serializable]
  internal class TrialLimit : SuperFormLimit, IPurchaseLimit {
    private string _terms;
    private string _purchaseUrl;
    private string _infoResource;
    private string _bitmapResource;
    private string _logoResource;
    private int _continueDelay;
    private bool _hideExtendButton = false;

    public TrialLimit() {
    }

    public string dtg {
      get { return _terms; }
      set {
        bau();

        if (_terms != value) {
          _terms = value;
          baa("Terms");
        }
      }
    }

    /// <summary>
    /// cg.Ⅰ runs before assignment, so if it throws, the old value stays in place.
    /// </summary>
    public string dth {
      get { return _purchaseUrl; }
      set {
        bau();

        if (_purchaseUrl != value) {
          cg.Ⅰ(value, true);
          _purchaseUrl = value;
          baa("PurchaseUrl");
        }
      }
    }

    public string dti {
      get { return _infoResource; }
      set {
        bau();

        if (_infoResource != value) {
          cg.Ⅰ(value, true);
          _infoResource = value;
          baa("InfoResource");
        }
      }
    }

    public ⅾ dtj {
      get { return _shouldShowForm; }
      set {
        bau();

        if (_shouldShowForm != value) {
          _shouldShowForm = value;
          baa("ShouldShowForm");
        }
      }
    }

    /// <summary>
    /// Always by default, and that default is left out of the XML.
    /// </summary>
    private ⅾ _shouldShowForm = ⅾ.Always;

    public bool dtk {
      get { return _showOnce; }
      set {
        bau();

        if (_showOnce != value) {
          _showOnce = value;
          baa("ShowOnce");
        }
      }
    }

    /// <summary>
    /// True by default, so only false is written.
    /// </summary>
    private bool _showOnce = true;

    public string dtl {
      get { return _bitmapResource; }
      set {
        bau();

        if (_bitmapResource != value) {
          cg.Ⅰ(value, true);
          _bitmapResource = value;
          baa("BitmapResource");
        }
      }
    }

    public string dtm {
      get { return _logoResource; }
      set {
        bau();

        if (_logoResource != value) {
          cg.Ⅰ(value, true);
          _logoResource = value;
          baa("LogoResource");
        }
      }
    }

    public bool dtn {
      get { return _showRegisterIfAvailable; }
      set {
        bau();

        if (_showRegisterIfAvailable != value) {
          _showRegisterIfAvailable = value;
          baa("ShowRegisterIfAvailable");
        }
      }
    }

    private bool _showRegisterIfAvailable = true;

    /// <summary>
    /// The value goes through the bj.bvv check before any assignment.
    /// </summary>
    public int dto {
      get { return _continueDelay; }
      set {
        bau();
        bj.bvv(value, 0, "ContinueDelay");

        if (_continueDelay != value) {
          _continueDelay = value;
          baa("ContinueDelay");
        }
      }
    }

    public bool dtp {
      get { return _hideExtendButton; }
      set {
        bau();

        if (_hideExtendButton != value) {
          _hideExtendButton = value;
          baa("HideExtendButton");
        }
      }
    }

    public override string Description { get { return ck.cdb("M_TrialLimitDescription"); } }
    public override string Name { get { return "Trial"; } }

    public bool dtq {
      get { return _dontShowIfFormAlreadyShown; }
      set {
        bau();

        if (_dontShowIfFormAlreadyShown != value) {
          _dontShowIfFormAlreadyShown = value;
          baa("DontShowIfFormAlreadyShown");
        }
      }
    }

    private bool _dontShowIfFormAlreadyShown = true;

    public override bool IsGui { get { return true; } }

    /// <summary>
    /// When context.dhn and context.dhz.Ⅳ are both set, the registration limit is fetched with
    /// bkl(..., true) and run through bpd first. Retry calls cz.chg and returns. Canceled or the
    /// zero value records an error and returns that result.
    /// </summary>
    public override ValidationResult Validate(Ⅰ context) {
      if (context.dhn && context.dhz.Ⅳ) {
        doh = true;
        var r = License.dgr.bkl(typeof(RegistrationLimit), true) as RegistrationLimit;
        var result = r.bpd(context, true, context.dhz.djn);

        if (result == ValidationResult.Retry) {
          cz.chg();
          return result;
        }

        if (result == ValidationResult.Canceled || result == default(ValidationResult)) {
          context.Ⅲ("Invalid serial number", this);
          return result;
        }
      }

      if (!btw(context)) {
        context.Ⅲ("E_TrialExpired", this);
        return ValidationResult.Invalid;
      }

      return base.Validate(context);
    }

    /// <summary>
    /// Never leaves the base result as it is, and Always forces InvalidNow so the form shows.
    /// IfValid turns a ValidNow into InvalidNow, and IfNotValid turns any other result into
    /// InvalidNow. Other results pass through unchanged.
    /// </summary>
    public override ⅿ Peek(Ⅰ context) {
      switch (_shouldShowForm) {
        case ⅾ.Never:
          return base.Peek(context);
        case ⅾ.Always:
          return ⅿ.InvalidNow;
        default:
          var result = base.Peek(context);

          if (result == ⅿ.ValidNow) {
            return _shouldShowForm == ⅾ.IfValid ? ⅿ.InvalidNow : result;
          }

          return _shouldShowForm == ⅾ.IfNotValid ? ⅿ.InvalidNow : result;
      }
    }

    /// <summary>
    /// Attributes are read before the base call moves the reader. Missing booleans fall back to the
    /// defaults that WriteToXml omits, and only "true" sets hideExtendButton. bas runs only if the
    /// base read succeeds.
    /// </summary>
    protected override bool ReadFromXml(XmlReader reader) {
      _terms = reader.GetAttribute("terms");
      _purchaseUrl = cn.Ⅾ(reader.GetAttribute("purchaseUrl"));
      _infoResource = cn.Ⅾ(reader.GetAttribute("infoResource"));
      _bitmapResource = cn.Ⅾ(reader.GetAttribute("bitmapResource"));
      _logoResource = cn.Ⅾ(reader.GetAttribute("logoResource"));
      var shouldShowFormValue = reader.GetAttribute("shouldShowForm");
      _shouldShowForm = shouldShowFormValue != null ? (ⅾ)cn.Ⅻ(shouldShowFormValue) : ⅾ.Always;
      _showOnce = reader.GetAttribute("showOnce") != "false";
      _hideExtendButton = reader.GetAttribute("hideExtendButton") == "true";
      _dontShowIfFormAlreadyShown = reader.GetAttribute("dontShowIfFormAlreadyShown") != "false";
      _showRegisterIfAvailable = reader.GetAttribute("showRegisterIfAvailable") != "false";

      var continueDelay = reader.GetAttribute("continueDelay");
      _continueDelay = continueDelay != null ? cn.Ⅻ(continueDelay) : 0;

      return base.ReadFromXml(reader) && bas(reader);
    }

    /// <summary>
    /// Attributes come first because XmlWriter accepts attributes only before any child content the
    /// base call may write. Each attribute is written only when it differs from its read default.
    /// </summary>
    protected override bool WriteToXml(XmlWriter writer, z signing) {
      if (_terms != null) {
        writer.WriteAttributeString("terms", _terms);
      }

      if (_shouldShowForm != ⅾ.Always) {
        writer.WriteAttributeString("shouldShowForm", ((int)_shouldShowForm).ToString());
      }

      if (_hideExtendButton) {
        writer.WriteAttributeString("hideExtendButton", "true");
      }

      if (!_showOnce) {
        writer.WriteAttributeString("showOnce", "false");
      }

      if (_purchaseUrl != null) {
        writer.WriteAttributeString("purchaseUrl", cn.Ⅽ(_purchaseUrl));
      }

      if (_infoResource != null) {
        writer.WriteAttributeString("infoResource", cn.Ⅽ(_infoResource));
      }

      if (_bitmapResource != null) {
        writer.WriteAttributeString("bitmapResource", cn.Ⅽ(_bitmapResource));
      }

      if (_logoResource != null) {
        writer.WriteAttributeString("logoResource", cn.Ⅽ(_logoResource));
      }

      if (!_showRegisterIfAvailable) {
        writer.WriteAttributeString("showRegisterIfAvailable", "false");
      }

      if (_continueDelay != 0) {
        writer.WriteAttributeString("continueDelay", _continueDelay.ToString());
      }

      if (!_dontShowIfFormAlreadyShown) {
        writer.WriteAttributeString("dontShowIfFormAlreadyShown", "false");
      }

      return base.WriteToXml(writer, signing);
    }

    /// <summary>
    /// Uses the base Peek, so the form-display rules in Peek do not affect whether the trial counts
    /// as expired.
    /// </summary>
    public bool btw(Ⅰ c) {
      var n = base.Peek(c);
      return n != ⅿ.InvalidNow && n != ⅿ.InvalidForever;
    }
  }
}
