/*
 * Base for limits whose real check, ValidateDelayed, can be put off until listeners are attached.
 * Validate and Granted share a marker in context.TempState keyed by LimitId plus ".Validated".
 * Validate sets it and runs the check at once, and Granted runs the check only when the marker is
 * missing. With DelayValidation set and no listeners, Validate reports E_DelayedWithoutListeners
 * outside design time. Granted queues the limit through ReportDelayedLimit unless pending forms
 * are about to be shown.
 */
using System;
using System.Xml;


namespace ZaltaVex.Licensing.v3
{
  [Serializable()]
  internal abstract class DelayedLimit : Limit
  {
    private bool _delayValidation = false;
    private bool _skipDelayedIfPending = false;

    protected DelayedLimit()
    {
    }
    
    public bool DelayValidation
    {
      get { return _delayValidation;}
      set
      {
        Check();
        if(_delayValidation!=value)
        {
          _delayValidation=value;
          OnChange("DelayValidation");
        }
      }
    }

    public bool SkipDelayedIfPending
    {
      get { return _skipDelayedIfPending;}
      set
      {
        Check();
        if(_skipDelayedIfPending!=value)
        {
          _skipDelayedIfPending=value;
          OnChange("SkipDelayedIfPending");
        }
      }
    }
    
    protected override bool WriteCustomXml(System.Xml.XmlWriter writer, ExportContext saveType)
    {
      // Flags are written only when true, and ReadCustomXml treats a missing attribute as false.
      if(_delayValidation)
        writer.WriteAttributeString("delayValidation", "true");
      if(_skipDelayedIfPending)
        writer.WriteAttributeString("skipDelayedIfPending", "true");
      return true;
    }
    
    protected override bool ReadCustomXml(XmlReader reader)
    {
      _delayValidation = reader.GetAttribute("delayValidation") == "true";
      _skipDelayedIfPending = reader.GetAttribute("skipDelayedIfPending") == "true";
      return true;
    }
    
    public override ValidationResult Validate(ValidationObserver context)
    {
      if (_delayValidation && !context.Options.HasListeners)
      {
        if (!LicenseEvents.IsDesigntime)
          return context.ReportErrorOnce("E_DelayedWithoutListeners", this);
          
        return base.Validate(context);
      }
      
      // Marks this limit as checked for the current pass, so Granted does not run ValidateDelayed
      // again.
      context.TempState[LimitId + ".Validated"] = new object();
      ValidationResult result = ValidateDelayed(context);
      if (result == ValidationResult.Valid)
        return base.Validate(context);
      else
        return result;
    }
    
    public override ValidationResult Granted(ValidationObserver context)
    {
      if (context.TempState[LimitId + ".Validated"] == null)
      {
        // When the check runs here, Granted returns its result directly instead of the base grant.
        context.TempState[LimitId + ".Validated"] = new object();
        if (_delayValidation && !context.Options.HasListeners)
        {
          // pend only if we aren't about to show pending forms
          if (!_skipDelayedIfPending || License.PendingLimits == null || License.PendingLimits.Count == 0)
            context.ReportDelayedLimit(this);
        }
        else
          return ValidateDelayed(context);
      }
      
      return base.Granted(context);
    }
    
    protected internal abstract ValidationResult ValidateDelayed(ValidationObserver context);

  }
}
