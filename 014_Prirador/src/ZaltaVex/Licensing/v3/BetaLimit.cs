/*
 * Ends a beta build according to the base form limit's state. It can show a form once and report
 * either an expiry message or an update URL. Validate passes through to the base while
 * IsBetaActive holds. Otherwise, on the last license file with ShouldShowForm, the first call asks
 * the context to show the form and still returns invalid, while later calls defer to the base. The
 * update URL is checked when set and stored encoded in XML. Custom attributes are read before the
 * SuperFormLimit data and the limit state.
 */
using System;
using System.Xml;
using System.ComponentModel;





namespace ZaltaVex.Licensing.v3
{
  [Serializable()]
  internal class BetaLimit : SuperFormLimit
  {

    private string _url;
    private bool _browseUpdate = false;
    private string _message = null;
    private bool _showForm = true;
    private bool _hasShown = false;

    public BetaLimit()
    {
    }

    public string UpdateUrl
    {
      get { return _url;}
      set
      {
        Check();
        if(_url != value)
        {
          // The URL is validated before it is stored.
          UrlValidator.Validate(value, true);
          _url = value;
          OnChange("UpdateUrl");
        }
      }
    }

    public bool BrowseUpdate
    {
      get { return _browseUpdate;}
      set
      {
        Check();
        if(_browseUpdate != value)
        {
          _browseUpdate = value;
          OnChange("BrowseUpdate");
        }
      }
    }
    
    public string Message
    {
      get { return _message;}
      set
      {
        Check();
        if(_message != value)
        {
          _message = value;
          OnChange("Message");
        }
      }
    }
    
    public bool ShouldShowForm
    {
      get { return _showForm;}
      set
      {
        Check();
        if(_showForm != value)
        {
          _showForm = value;
          OnChange("ShouldShowForm");
        }
      }
    }

    public override string Description
    {
      get { return MessageResources.GetString("M_BetaLimitDescription");}
    }
    
    public override string Name
    {
      get
      {
        return "Beta";
      }
    }
    
    public override bool IsGui
    {
      get
      {
        // Showing the form makes this a GUI limit whatever the base says.
        if (ShouldShowForm)
          return true;
          
        return base.IsGui;
      }
    }


    public override ValidationResult Validate(ValidationObserver context)
    {
      if (IsBetaActive(context))
        return base.Validate(context);

      if (ShouldShowForm && context.IsLastLicenseFile)
      {
        // _hasShown is per instance, so once the form has been requested, later validations go to
        // the base instead of showing it again.
        if (_hasShown)
          return base.Validate(context);
        context.ShowForm = true;
        _hasShown = true;
      }

      // Order of precedence: a custom message, reported once; then the generic expiry error; then
      // the error that includes the update URL.
      if (_message != null)
        context.ReportErrorOnce(_message, this, ErrorSeverity.Low);
      else if (_url == null)
        context.ReportError("E_BetaExpired", this, null, ErrorSeverity.Low);
      else
        context.ReportError("E_BetaExpiredUrl", this, null, ErrorSeverity.Low, _url);

      return ValidationResult.Invalid;
    }
    
    protected override bool ReadCustomXml(XmlReader reader)
    {
      string s = reader.GetAttribute("browseUpdate");

      if (s != null && s == "true")
        _browseUpdate=true;
      else
        _browseUpdate=false;


      s = reader.GetAttribute("shouldShowForm");
      // Absent means false here, although the field starts as true. WriteCustomXml writes the
      // attribute only when true, so saving and loading keep the value.
      if (s != null && s == "true")
        _showForm=true;
      else
        _showForm=false;

            
      _url = ResourceLoader.Decode(reader.GetAttribute("updateUrl"));
      _message = reader.GetAttribute("message");
      
      if(!base.ReadCustomXml(reader))
        return false;
      
      return LoadLimitState(reader);
    }
    
    protected override bool WriteCustomXml(System.Xml.XmlWriter writer, ExportContext saveType)
    {
      SecurityGuard.ThrowIfNull(writer, "writer");
      
      if(_url!=null)
        writer.WriteAttributeString("updateUrl", ResourceLoader.Encode(_url));
        
      if(_browseUpdate)
        writer.WriteAttributeString("browseUpdate", "true");

      if(_showForm)
        writer.WriteAttributeString("shouldShowForm", "true");

      if(_message!=null)
        writer.WriteAttributeString("message", _message);

      return base.WriteCustomXml(writer, saveType);
    }

    public bool IsBetaActive(ValidationObserver context)
    {
      LimitState e = base.GetLimitState(context);
      // Expired and Pending count as inactive, and every other state as active.
      if (e == LimitState.Expired || e == LimitState.Pending)
        return false;
      return true;
    }
  }
}
