/*
 * The opposite of the design-time limit. It is valid only when IsRunningInHost is false; inside a
 * host Validate reports E_RuntimeOnly and GetLimitState returns Expired.
 */
using System;
using System.ComponentModel;


namespace ZaltaVex.Licensing.v3
{
  [Serializable()]
  internal class RuntimeLimit : DesigntimeOrRuntimeLimit
  {
    public RuntimeLimit()
    {
    }

    public override string Description
    {
      get { return MessageResources.GetString("M_RuntimeLimitDescription");}
    }
    
    public override string Name
    {
      get
      {
        return "Runtime";
      }
    }
    
    public override ValidationResult Validate(ValidationObserver context)
    {
      if(!IsRunningInHost(context))
        return base.Validate(context);


      return context.ReportError("E_RuntimeOnly", this, null, ErrorSeverity.Low);  
    }
    
    
    public override LimitState GetLimitState(ValidationObserver context)
    {
      if (IsRunningInHost(context))
        return LimitState.Expired;
        
      return base.GetLimitState(context);
    }
  }
}
