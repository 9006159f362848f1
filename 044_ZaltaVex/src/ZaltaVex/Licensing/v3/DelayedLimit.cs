/*
 * DelayedLimit lets a subclass's DelayValidate run either at once during Validate or later, once
 * the license is granted, through the context's delayed-validation registration. A context item
 * keyed "<LimitId>.Validated" records that the check has run or been scheduled, so Granted does
 * not repeat it. Two flags, delayValidation and skipDelayedIfPending, persist as XML attributes
 * written only when true.
 */
using System;
using System.Windows.Forms;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.ComponentModel.Design.Serialization;
using System.Drawing.Design;
using System.Xml;

using Microsoft.Win32;
using System.Xml.Serialization;
using ZaltaVex.Licensing.v3;
using ZaltaVex.Licensing.v3.Forms;
using ZaltaVex.Licensing.v3.Client;
using ZaltaVex.Licensing.v3.Code;
using ZaltaVex.Licensing.v3.Code.Xml;

namespace ZaltaVex.Licensing.v3 {
  [Serializable]
  internal abstract class DelayedLimit : Limit {
    // Properties
    private bool _delayValidation;
    private bool _skipDelayedIfPending;

    // Methods
    protected internal abstract ValidationResult DelayValidate(SecureLicenseContext context);

    // Public properties
    public bool DelayValidation
    {
      get { return _delayValidation; }
      set
      {
        AssertNotReadOnly();
        if (_delayValidation != value)
        {
          _delayValidation = value;
          OnChanged("DelayValidation");
        }
      }
    }
    public bool SkipDelayedIfPending {
      get { return _skipDelayedIfPending; }
      set {
        AssertNotReadOnly();
        if (_skipDelayedIfPending != value) {
          _skipDelayedIfPending = value;
          OnChanged("SkipDelayedIfPending");
        }
      }
    }

    // Serialization
    protected override bool WriteToXml(XmlWriter writer, LicenseSaveType signing)
    {
      if (_delayValidation)
        writer.WriteAttributeString("delayValidation", "true");
      if (_skipDelayedIfPending)
        writer.WriteAttributeString("skipDelayedIfPending", "true");

      return true;
    }
    protected override bool ReadFromXml(XmlReader reader)
    {
      _delayValidation = (reader.GetAttribute("delayValidation") == "true");
      _skipDelayedIfPending = (reader.GetAttribute("skipDelayedIfPending") == "true");
      return true;
    }

    // License implement
    public override ValidationResult Validate(SecureLicenseContext context) {
      // Deferral applies only when it is enabled and the request does not set NoDelayed; deferring
      // with nobody listening for delayed validation is reported as an error.
      if (_delayValidation && !context.RequestInfo.NoDelayed) {
        if (!SecureLicenseManager.IsListeningForDelayed)
          return context.ReportError("E_DelayedWithoutListeners", this);
        else
          return base.Validate(context);
      } else {
        // Marked before running so that a later Granted call on the same context skips the check.
        context.Items[LimitId + ".Validated"] = new object();
        ValidationResult result = DelayValidate(context);
        if (result == ValidationResult.Valid)
          return base.Validate(context);
        return result;
      }
    }

    public override ValidationResult Granted(SecureLicenseContext context) {
      if (context.Items[LimitId + ".Validated"] == null) {
        context.Items[LimitId + ".Validated"] = new object();

        if (_delayValidation && !context.RequestInfo.NoDelayed) {
          // With SkipDelayedIfPending set, no registration happens while the license has pending
          // contexts.
          if (!_skipDelayedIfPending || 
            (License._pendingContexts == null || License._pendingContexts.Count == 0))
            context.RegisterForDelayedValidation(this);
        } else
          return DelayValidate(context);
      }
      return base.Granted(context);
    }
  }
}
