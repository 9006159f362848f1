/*
 * Implements a trial-period limit that needs UI. When UI is requested for an evaluation-only
 * license, Validate first runs the RegistrationLimit's Register flow, then rejects the license if
 * the trial is no longer active. Whether the trial is active depends only on the status reported
 * by the base SuperFormLimit. GetStatus filters that same base status through ShouldShowForm to
 * decide whether the form is offered. ReadSettings and WriteSettings store the settings as XML
 * attributes before handing the rest to the base class and _ReadLimits.
 */
using System;
using System.Xml;
using System.ComponentModel;
using System.Security.Cryptography;
using System.Text;

using Microsoft.Win32;

using ZaltaVex.Licensing.v3;
        
namespace ZaltaVex.Licensing.v3
{
///  <summary>
///  Limits the use of the application to a trial period.
///  </summary>
    [Serializable()]internal class TrialLimit: SuperFormLimit, IPurchaseLimit
    {
    public TrialLimit()
        {
        }

    public string Terms
      {
      get { return _terms; }
      // Every setter here follows the same order: _ACheckSealed first, then any guard, and the
      // field changes and _NotifyChanged fires only when the new value differs from the current
      // one.
      set { _ACheckSealed(); if (_terms != value) { _terms = value; _NotifyChanged("Terms"); } }
      }
    private string _terms;
  
    public string PurchaseUrl
      {
      get { return _purchaseUrl; }
      set
        {
        _ACheckSealed();
        if (_purchaseUrl != value)
          {
          // The format check runs only when the value changes, so assigning the current value
          // again skips it; the field is assigned only after the check.
          ArgumentChecker.ValidateResourceIdentifierFormat(value, true);
          _purchaseUrl = value;
          _NotifyChanged("PurchaseUrl");
          }
        }
      }
    private string _purchaseUrl;

    public string InfoResource
      {
      get { return _infoResource; }
      set
        {
        _ACheckSealed();
        if (_infoResource != value)
          {
          ArgumentChecker.ValidateResourceIdentifierFormat(value, true);
          _infoResource = value;
          _NotifyChanged("InfoResource");
          }
        }
      }
    private string _infoResource;
 
    public ShowFormOption ShouldShowForm
      {
      get { return _shouldShowForm; }
      set { _ACheckSealed(); if (_shouldShowForm != value) { _shouldShowForm = value; _NotifyChanged("ShouldShowForm"); } }
      }
    /// <summary>
    /// Always is also the value ReadSettings assigns when the shouldShowForm attribute is missing.
    /// </summary>
    private ShowFormOption _shouldShowForm = ShowFormOption.Always;
 
    public bool ShowOnce
      {
      get { return _showOnce; }
      set { _ACheckSealed(); if (_showOnce != value) { _showOnce = value; _NotifyChanged("ShowOnce"); } }
      }
    /// <summary>
    /// This default and the other true defaults below match ReadSettings, which treats any
    /// attribute value other than "false", including a missing one, as true.
    /// </summary>
    private bool _showOnce = true;
 
    public string BitmapResource
      {
      get { return _bitmapResource; }
      set
        {
        _ACheckSealed();
        if (_bitmapResource != value)
          {
          ArgumentChecker.ValidateResourceIdentifierFormat(value, true);
          _bitmapResource = value;
          _NotifyChanged("BitmapResource");
          }
        }
      }
    private string _bitmapResource;
  
    public string LogoResource
      {
      get { return _logoResource; }
      set
        {
        _ACheckSealed();
        if (_logoResource != value)
          {
          ArgumentChecker.ValidateResourceIdentifierFormat(value, true);
          _logoResource = value;
          _NotifyChanged("LogoResource");
          }
        }
      }
    private string _logoResource;

    public bool ShowRegisterIfAvailable
      {
      get { return _showRegisterIfAvailable; }
      set { _ACheckSealed(); if (_showRegisterIfAvailable != value) { _showRegisterIfAvailable = value; _NotifyChanged("ShowRegisterIfAvailable"); } }
      }
    private bool _showRegisterIfAvailable = true;

    public int ContinueDelay
      {
      get { return _continueDelay; }
      // Values below zero fail the guard; zero is the default and is left out of the XML by
      // WriteSettings.
      set { _ACheckSealed(); Guard.RequireGreaterOrEqual(value, 0, "ContinueDelay"); if (_continueDelay != value) { _continueDelay = value; _NotifyChanged("ContinueDelay"); } }
      }
    private int _continueDelay = 0;

    public bool HideExtendButton
      {
      get { return _hideExtendButton; }
      set { _ACheckSealed(); if (_hideExtendButton != value) { _hideExtendButton = value; _NotifyChanged("HideExtendButton"); } }
      }
    private bool _hideExtendButton;

    ///  <summary>
    ///  A human-readable description of this limit.
    ///  </summary>
    public override string Description
      {
      get { return LicenseMessages.GetString("M_TrialLimitDescription"); }
      }

  
    ///  <summary>
    ///  The tag used to identify this limit in the XML license file.
    ///  </summary>
    public override string Name
      {
      get { return "Trial"; }
      }
    

    public bool DontShowIfFormAlreadyShown
      {
      get { return _dontShowIfFormAlreadyShown; }
      set { _ACheckSealed(); if (_dontShowIfFormAlreadyShown != value) { _dontShowIfFormAlreadyShown = value; _NotifyChanged("DontShowIfFormAlreadyShown"); } }
      }
    private bool _dontShowIfFormAlreadyShown = true;
  
    ///  <summary>
    ///  Gets whether or not this limit depends on UI implementation.
    ///  </summary>
    public override bool IsGui { get { return true; } }



    public override ValidationResult Validate(LicenseValidationContext context)
      {
      // If we are the active limit, ask to see the UI
      if (context.RequestingUI && context.License.EvaluationOnly)
        {
        // FormShown is set before Register runs, so it stays true even if registration is retried
        // or canceled.
        this.FormShown = true;

        // Show the registration limit
        var registrationLimit = License.Limits.FirstOfType(typeof(RegistrationLimit), true) as RegistrationLimit;

        // Register is called with the license's Values; its result decides whether validation
        // stops here or goes on to the trial-period check.
        ValidationResult registerResult = registrationLimit.Register(context, true, context.License.Values);
        // On Retry, RetryHandler.Retry is triggered and Retry is returned, without checking the
        // trial period.
        if (registerResult == ValidationResult.Retry)
          {
          RetryHandler.Retry();
          return registerResult;
          }
        // Canceled and Invalid also end validation here; any other result goes on to the
        // IsTrialActive check below.
        if (registerResult == ValidationResult.Canceled || registerResult == ValidationResult.Invalid)
          {
          context.MakeResult("Invalid serial number", this);
          return registerResult;
          }
        }

      if (!IsTrialActive(context))
        {
        context.MakeResult("E_TrialExpired", this);
        return ValidationResult.Invalid;
        }
      return base.Validate(context);
      }


    /// <summary>
    /// The base status is filtered by ShouldShowForm. Always passes it through and Never gives
    /// None. For the other options, AfterExpires suppresses every status except GetUserInformation,
    /// and BeforeExpires suppresses only GetUserInformation. For example, with BeforeExpires and a
    /// base status of GetUserInformation the result is None.
    /// </summary>
    public override ExtensionState GetStatus(LicenseValidationContext context)
      {
      ShowFormOption showForm = _shouldShowForm;
      if (showForm == ShowFormOption.Always) return base.GetStatus(context);
      
      if (_shouldShowForm == ShowFormOption.Never) return ExtensionState.None;
      
      var purpose = base.GetStatus(context);
        
      if (purpose != ExtensionState.GetUserInformation)
        {
        if (_shouldShowForm == ShowFormOption.AfterExpires) return ExtensionState.None;
        return purpose;
        }
            
      if (_shouldShowForm == ShowFormOption.BeforeExpires) return ExtensionState.None;
      return purpose;
      }
  
    /// <summary>
    /// Fields are assigned directly rather than through the property setters, so sealed checks,
    /// guards and change notifications do not run while loading. Missing attributes reset each
    /// field to its declared default.
    /// </summary>
    protected override bool ReadSettings(XmlReader reader)
      {
      _terms = reader.GetAttribute("terms");
      _purchaseUrl = NumberParser.Decode(reader.GetAttribute("purchaseUrl"));
      _infoResource = NumberParser.Decode(reader.GetAttribute("infoResource"));
      _bitmapResource = NumberParser.Decode(reader.GetAttribute("bitmapResource"));
      _logoResource = NumberParser.Decode(reader.GetAttribute("logoResource"));
      var showFormValue = reader.GetAttribute("shouldShowForm");
      if (showFormValue != null)
        this._shouldShowForm = (ShowFormOption)NumberParser.ParseInt32(showFormValue);
      else
        _shouldShowForm = ShowFormOption.Always;
      this._showOnce = reader.GetAttribute("showOnce") != "false";
      // Unlike the other flags, hideExtendButton becomes true only when the attribute is exactly
      // "true".
      this._hideExtendButton = reader.GetAttribute("hideExtendButton") == "true";
      this._dontShowIfFormAlreadyShown = reader.GetAttribute("dontShowIfFormAlreadyShown") != "false";
      this._showRegisterIfAvailable = reader.GetAttribute("showRegisterIfAvailable") != "false";
      // The showFormValue variable is reused here to hold the continueDelay text.
      showFormValue = reader.GetAttribute("continueDelay");
      if (showFormValue != null)
        this._continueDelay = NumberParser.ParseInt32(showFormValue);
      else
        _continueDelay = 0;

      // All attributes are read before base.ReadSettings and _ReadLimits are called; a failure in
      // the base stops loading before the nested limits are read.
      if (!base.ReadSettings(reader)) return false;

	  return _ReadLimits(reader);
      }


    /// <summary>
    /// Most values are written only when they differ from the defaults ReadSettings assumes. All
    /// attributes are written before base.WriteSettings is called, because an XmlWriter accepts
    /// attributes only before the element's content.
    /// </summary>
    protected override bool WriteSettings(XmlWriter requestWriter, LicenseSerializationContext context)
      {
      if (_terms != null) requestWriter.WriteAttributeString("terms", this._terms);
      ShowFormOption showForm = _shouldShowForm;
      // ShouldShowForm is written as its integer value, and only when it is not Never.
      if (showForm != ShowFormOption.Never) requestWriter.WriteAttributeString("shouldShowForm", ((int)this._shouldShowForm).ToString());
      if (_hideExtendButton) requestWriter.WriteAttributeString("hideExtendButton", "true");
      if (!_showOnce) requestWriter.WriteAttributeString("showOnce", "false");
      if (_purchaseUrl != null) requestWriter.WriteAttributeString("purchaseUrl", NumberParser.Encode(_purchaseUrl));
  	  if (_infoResource != null) requestWriter.WriteAttributeString("infoResource", NumberParser.Encode(_infoResource));
  	  if (_bitmapResource != null) requestWriter.WriteAttributeString("bitmapResource", NumberParser.Encode(_bitmapResource));
  	  if (_logoResource != null) requestWriter.WriteAttributeString("logoResource", NumberParser.Encode(_logoResource));
  	  if (!_showRegisterIfAvailable) requestWriter.WriteAttributeString("showRegisterIfAvailable", "false");
  	  if (_continueDelay != 0) requestWriter.WriteAttributeString("continueDelay", _continueDelay.ToString());

  	  // dontShowIfFormAlreadyShown is written only when it is false; both paths then finish
  	  // through base.WriteSettings.
  	  if (_dontShowIfFormAlreadyShown) return base.WriteSettings(requestWriter, context);
      
      requestWriter.WriteAttributeString("dontShowIfFormAlreadyShown", "false");
      return base.WriteSettings(requestWriter, context);
      }
  
    /// <summary>
    /// This uses base.GetStatus rather than the overridden GetStatus, so ShouldShowForm has no
    /// effect here. Disallow and None count as expired, and every other base status counts as
    /// active.
    /// </summary>
    public bool IsTrialActive(LicenseValidationContext context)
      {
      switch (base.GetStatus(context))
          {
          case ExtensionState.Disallow:
          case ExtensionState.None:
              return false;
          }
      return true;
      }
    
    }
   
}
