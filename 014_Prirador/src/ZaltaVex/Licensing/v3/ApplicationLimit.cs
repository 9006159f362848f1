/*
 * Caps how many processes may hold one license limit at the same time, using a named, machine-wide
 * semaphore whose count is AllowedInstances. Validate takes a slot without waiting before
 * deferring to the base limit, and a process that gets no slot is invalid. Acquired names are
 * tracked per instance in _activatedSemaphores, while handles are shared process-wide in the
 * static semaphores map. Slots are released in Dispose or at process exit. Under a web host the
 * name is extended with the server instance path, so each site instance counts separately.
 */
using System;
using System.Collections.Generic;

using System.Web;
using System.Xml;

namespace ZaltaVex.Licensing.v3
{
  [Serializable()]
  internal class ApplicationLimit : Limit
  {
    private readonly List<string> _activatedSemaphores = new List<string>();
    private string _semaphoreName;
    
    private int _allowedInstances=1;

    /// <summary>
    /// Keyed by semaphore name, so every ApplicationLimit in the process reuses one handle.
    /// OnProcessExit releases each stored handle once and empties the map.
    /// </summary>
    private static readonly Dictionary<string, System.Threading.Semaphore> semaphores = new Dictionary<string, System.Threading.Semaphore>();
    
    public ApplicationLimit()
    {
      // Every instance subscribes, but the handler works on the shared static map.
      AppDomain.CurrentDomain.ProcessExit+=new EventHandler(OnProcessExit);
    }

    private void OnProcessExit(object sender, EventArgs e)
    {
      foreach(System.Threading.Semaphore sem in semaphores.Values)
        sem.Release();
      semaphores.Clear();
    }
    
    protected override void Dispose(bool disposing)
    {
      try
      {
        // Only names this instance acquired are released and removed from the shared map.
        if(disposing) // when disposing, release the semaphore
        {
          foreach(String semaphoreName in _activatedSemaphores)
          {
            System.Threading.Semaphore hWnd;
            if (semaphores.TryGetValue(semaphoreName, out hWnd))
            {
              hWnd.Release();
              semaphores.Remove(semaphoreName);
            }
          }
        }
      }
      finally
      {
        base.Dispose (disposing);
      }
    }

    public override string Description
    {
      get { return MessageResources.GetString("M_ApplicationLimitDescription");}
    }
    
    public override string Name
    {
      get
      {
        
         return "Application";
      }
    }

    public int AllowedInstances
    {
      get { return _allowedInstances;}
      set
      {
        Check();
        if(_allowedInstances!=value)
        {
          _allowedInstances=value;
          OnChange("AllowedInstances");
        }
      }
    }
    
    public override ValidationResult Validate(ValidationObserver context)
    {
      if (TryAcquireInstance(context, true))
        return base.Validate(context);
      else
        return ValidationResult.Invalid;
    }
    
    protected bool TryAcquireInstance(ValidationObserver context, bool reportError)
    {
      if (_semaphoreName == null)
      {
        // Built once from LicenseId and LimitId in the Global namespace, so processes in different
        // sessions share the same semaphore.
        _semaphoreName = String.Format(@"Global\{0}.{1}", License.LicenseId, LimitId);

      }
      string uniqueSemaphoreName = _semaphoreName; 

      if (ResourceLoader.IsWebInstance)
      {
        uniqueSemaphoreName = _semaphoreName + "." +  HttpContext.Current.Request.ServerVariables["INSTANCE_META_PATH"];
      }

      System.Threading.Semaphore so;
      if (!semaphores.TryGetValue(uniqueSemaphoreName, out so))
      {
        bool createdNew;


        try
        {
          // Opens an existing semaphore first. A not-found error falls through to creation, while
          // access or other errors report E_CouldNotCreateApplicationMonitor and fail.
          so = System.Threading.Semaphore.OpenExisting(uniqueSemaphoreName, System.Security.AccessControl.SemaphoreRights.Modify | System.Security.AccessControl.SemaphoreRights.Synchronize);
        }
        catch (System.Threading.WaitHandleCannotBeOpenedException)
        {

        }
        catch (UnauthorizedAccessException x)
        {
          context.ReportError("E_CouldNotCreateApplicationMonitor", this, x, ErrorSeverity.High);
          return false;
        }
        catch (Exception x)
        {
          context.ReportError("E_CouldNotCreateApplicationMonitor", this, x, ErrorSeverity.High);
          return false;
        }
        if (so == null)
        {
          try
          {
            System.Security.AccessControl.SemaphoreSecurity semaphoreSecurity = new System.Security.AccessControl.SemaphoreSecurity();
            semaphoreSecurity.SetAccessRule(new System.Security.AccessControl.SemaphoreAccessRule("Everyone", System.Security.AccessControl.SemaphoreRights.Modify | System.Security.AccessControl.SemaphoreRights.Synchronize, System.Security.AccessControl.AccessControlType.Allow));
            // A new semaphore starts full with AllowedInstances slots, and Everyone gets Modify
            // and Synchronize rights so other accounts can open it. Example: with 2 slots, the
            // third process's WaitOne(0) fails.
            so = new System.Threading.Semaphore(this._allowedInstances, this._allowedInstances, uniqueSemaphoreName, out createdNew, semaphoreSecurity);
          }
          catch(Exception x)
          {
            context.ReportError("E_CouldNotCreateApplicationMonitor", this, x, ErrorSeverity.High);
            return false;
          }
        }
      }


      // A name this instance already holds is not taken again, so repeated Validate calls use only
      // one slot.
      if (!_activatedSemaphores.Contains(uniqueSemaphoreName))
      {
        // A zero timeout polls without blocking. On success the handle is kept in the shared map.
        if (so.WaitOne(0, false))
        {
          _activatedSemaphores.Add(uniqueSemaphoreName);
          semaphores[uniqueSemaphoreName] = so;
        }
        else
        {
          if (reportError)
            context.ReportErrorOnce("E_TooManyApplications", this);
          return false;
        }
      }

      return true;
    }
    
    protected override bool ReadCustomXml(XmlReader reader)
    {
      string s = reader.GetAttribute("allowedInstances");
      // A missing attribute means one instance, and WriteCustomXml omits that default.
      if(s==null)
        _allowedInstances = 1;
      else
        _allowedInstances = ResourceLoader.ToInt32(s);

      return LoadLimitState(reader);
    }

    protected override bool WriteCustomXml(System.Xml.XmlWriter writer, ExportContext saveType)
    {
      if(_allowedInstances != 1)
        writer.WriteAttributeString("allowedInstances", _allowedInstances.ToString());

      return true;
    }
  }
}
