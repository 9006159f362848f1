/*
 * BetaLimit ends a beta period. While Peek does not return Invalid or NeedsUser, validation passes
 * through to the base class. Otherwise it shows an information form once, when the context allows
 * forms, and reports an expiry error. The form's default page either browses to the update URL or
 * shows a message.
 */
using System;
using System.Windows.Forms;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Text;
using System.ComponentModel.Design.Serialization;
using System.Drawing.Design;
using System.Xml;

using Microsoft.Win32;
using System.Xml.Serialization;
using ZaltaVex.Licensing.v3;

namespace ZaltaVex.Licensing.v3 {
  [Serializable]
  internal class BetaLimit : SuperFormLimit {
    /// <summary>
    /// Set after the form has been shown once; later failures return the base validation instead of
    /// showing it again.
    /// </summary>
    private bool _shown;
    private string _updateUrl;
    private bool _browseUpdate;
    private string _message;

    private bool _shouldShowForm = true;

    public BetaLimit()
      : base() {
    }

    // Public properties
    public string UpdateUrl {
      get { return _updateUrl; }
      set {
        AssertNotReadOnly();
        if (_updateUrl != value) {
          SharedToolbox.ValidateUrl(value, true);
          _updateUrl = value;
          OnChanged("UpdateUrl");
        }
      }
    }
    public bool BrowseUpdate {
      get { return _browseUpdate; }
      set {
        AssertNotReadOnly();
        if (_browseUpdate != value) {
          _browseUpdate = value;
          OnChanged("BrowseUpdate");
        }
      }
    }
    public string Message {
      get { return _message; }
      set {
        AssertNotReadOnly();
        if (_message != value) {
          _message = value;
          OnChanged("Message");
        }
      }
    }

    public bool ShouldShowForm {
      get { return _shouldShowForm; }
      set {
        AssertNotReadOnly();
        if (_shouldShowForm != value) {
          _shouldShowForm = value;
          OnChanged("ShouldShowForm");
        }
      }
    }

    public override string Description {
      get {
        return SR.GetString("M_BetaLimitDescription");
      }
    }

    public override string Name {
      get {
        return "Beta";
      }
    }

    public override bool IsGui {
      get {
        // Showing the expiry form makes this a GUI limit whatever the base class says.
        if (_shouldShowForm)
          return true;
        return base.IsGui;
      }
    }

    // License implement
    public override ValidationResult Validate(SecureLicenseContext context) {
      if (CanContinueBeta(context))
        return base.Validate(context);
      else {
        if (_shouldShowForm && context.CanShowWindowsForm) {
          if (_shown)
            return base.Validate(context);
          ShowForm(context, "DEFAULT");
          // Tells the context that the failure has already been presented to the user through the
          // form.
          context.CanSkipFailureReport = true;
          _shown = true;
        }

        // A custom message is passed to ReportError in place of a resource key; otherwise the
        // error names the update URL when one is set.
        if (_message != null)
          context.ReportError(_message, this, ErrorSeverity.Low);
        else if (_updateUrl == null)
          context.ReportError("E_BetaExpired", this, null, ErrorSeverity.Low);
        else
          context.ReportError("E_BetaExpiredUrl", this, null, ErrorSeverity.Low, _updateUrl);

        return ValidationResult.Invalid;
      }
    }

    // Serialization
    protected override bool ReadFromXml(XmlReader reader) {
      string s = reader.GetAttribute("browseUpdate");
      if (s != null && s == "true")
        _browseUpdate = true;
      else
        _browseUpdate = false;

      s = reader.GetAttribute("shouldShowForm");
      // An absent attribute reads as false despite the field's default of true; WriteToXml writes
      // it only when true, so a round trip keeps the value.
      if (s != null && s == "true")
        _shouldShowForm = true;
      else
        _shouldShowForm = false;

      // The URL is stored XML-encoded, matching the encoding in WriteToXml.
      _updateUrl = Toolbox.XmlDecode(reader.GetAttribute("updateUrl"));
      _message = reader.GetAttribute("message");

      if (!base.ReadFromXml(reader))
        return false;

      return ReadChildLimits(reader);
    }

    protected override bool WriteToXml(XmlWriter writer, LicenseSaveType signing) {
      Check.NotNull(writer, "writer");

      if (_updateUrl != null)
        writer.WriteAttributeString("updateUrl", Toolbox.XmlEncode(_updateUrl));
      if (_browseUpdate)
        writer.WriteAttributeString("browseUpdate", "true");
      if (_shouldShowForm)
        writer.WriteAttributeString("shouldShowForm", "true");
      if (_message != null)
        writer.WriteAttributeString("message", _message);

      return base.WriteToXml(writer, signing);
    }

    /// <summary>
    /// Only the DEFAULT page without a custom form is built here: with browsing enabled and a URL
    /// set, the panel shows the resolved URL, otherwise it shows the message or a resource
    /// fallback. All other pages go to the base class.
    /// </summary>
    internal override SuperFormPanel CreatePanel(string pageId, SecureLicenseContext context) {
      if (CustomForm == null) {
        if (pageId == "DEFAULT") {
          if (_browseUpdate && _updateUrl != null)
            return new InfoPanel(Toolbox.ResolveUrl(_updateUrl, context).ToString());

          string s = _message;
          if (s == null || s.Length == 0) {
            if (_updateUrl == null)
              s = SR.GetString("E_BetaExpired");
            else
              s = SR.GetString("E_BetaExpiredUrl", _updateUrl);
          }

          return new InfoPanel(s, Toolbox.ResolveUrl(_updateUrl, context));
        }
      }

      return base.CreatePanel(pageId, context);
    }

    // Methods
    public bool CanContinueBeta(SecureLicenseContext context) {
      PeekResult result = this.Peek(context);

      // Invalid and NeedsUser both count as an expired beta; any other Peek result lets it
      // continue.
      if (result == PeekResult.Invalid || result == PeekResult.NeedsUser)
        return false;

      return true;
    }
  }
}
