/*
 * Restricts use to design time. It is valid only when IsRunningInHost reports a designer or a
 * listed host; otherwise Validate reports E_DesigntimeOnly and GetLimitState returns Expired.
 */
using System;
using System.ComponentModel;


namespace ZaltaVex.Licensing.v3
{
  [Serializable()]
  internal class DesigntimeLimit : DesigntimeOrRuntimeLimit
  {
    public DesigntimeLimit()
    {
    }
    
    public override string Description
    {
      get { return MessageResources.GetString("M_DesigntimeLimitDescription");}
    }
    
    public override string Name
    {
      get
      {
        return "Designtime";
      }
    }

    public override ValidationResult Validate(ValidationObserver context)
    {
      if(IsRunningInHost(context))
        return base.Validate(context);

      return context.ReportError("E_DesigntimeOnly", this, null, ErrorSeverity.Low);  
    }
    public override LimitState GetLimitState(ValidationObserver context)
    {
      if(!IsRunningInHost(context))
        return LimitState.Expired;
        
      return base.GetLimitState(context);
    }
  }
}
