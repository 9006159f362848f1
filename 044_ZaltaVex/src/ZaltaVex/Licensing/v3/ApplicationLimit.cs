/*
 * ApplicationLimit caps how many running instances may use a license at once with a named
 * semaphore whose count is AllowedInstances. IsApplicationValid opens or creates the semaphore,
 * takes one slot without waiting, and records it in a static process-wide map and in a
 * per-instance name list. Dispose releases this instance's slots and the process-exit handler
 * releases whatever is left in the map. Only allowedInstances is persisted, and it is omitted when
 * it is 1.
 */
using System;
using System.Windows.Forms;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Text;
using System.ComponentModel.Design.Serialization;
using System.Drawing.Design;
using System.Xml;
using System.Threading;

using Microsoft.Win32;
using System.Xml.Serialization;
using System.Sddl;
using System.Security.AccessControl;

using ZaltaVex.Licensing.v3;
using ZaltaVex.Licensing.v3.Forms;
using ZaltaVex.Licensing.v3.Client;
using ZaltaVex.Licensing.v3.Code;
using ZaltaVex.Licensing.v3.Code.Xml;
using ZaltaVex.Licensing.v3.Code.Security;
using System.Collections.Generic;

namespace ZaltaVex.Licensing.v3 {
  [Serializable]
  internal class ApplicationLimit : Limit {
    // Global list of the semaphores that are currently held
    private readonly static Dictionary<String, Semaphore> _semaphores = new Dictionary<string, Semaphore>();
    // The list of semaphores that this instance currently holds
    private readonly List<String> _cookies = new List<string>();
    private string _baseCookie;
    private int _allowedInstances = 1;

    public ApplicationLimit()
      : base() {
      // Every instance subscribes, but the handler works on the static map and clears it, so
      // handlers that run later find nothing to release.
      AppDomain.CurrentDomain.ProcessExit += new EventHandler(CurrentDomain_ProcessExit);
    }

    void CurrentDomain_ProcessExit(object sender, EventArgs e) {
      // Release all open semaphores
      foreach (Semaphore s in _semaphores.Values)
        s.Release();
      _semaphores.Clear();
    }

    protected override void Dispose(bool disposing) {
      try {
        if (disposing) {
          Semaphore s;
          // Only names still in the map are released, and they are removed so the exit handler
          // does not release them again.
          foreach (string c in _cookies) {
            if (!_semaphores.TryGetValue(c, out s))
              continue;
            s.Release();
            _semaphores.Remove(c);
          }
        }
      }
      finally {
        base.Dispose(disposing);
      }
    }

    public override string Description {
      get {
        return SR.GetString("M_ApplicationLimitDescription");
      }
    }
    public override string Name {
      get {
        return "Application";
      }
    }

    public int AllowedInstances {
      get { return _allowedInstances; }
      set {
        AssertNotReadOnly();
        if (_allowedInstances != value) {
          _allowedInstances = value;
          OnChanged("AllowedInstances");
        }
      }
    }

    public override ValidationResult Validate(SecureLicenseContext context) {
      if (IsApplicationValid(context, true))
        return base.Validate(context);
      return ValidationResult.Invalid;
    }

    protected bool IsApplicationValid(SecureLicenseContext context, bool reportError) {
      // Built once from the license and limit ids; the "Global\" prefix puts the name in the
      // machine-wide namespace so all sessions share one count.
      if (_baseCookie == null)
        _baseCookie = string.Format(@"Global\{0}.{1}", License.LicenseId, LimitId);

      string cookie;
      if (!Toolbox.IsWebRequest) {
        cookie = _baseCookie;
      } else {
        // In a web request the IIS site's INSTANCE_META_PATH is appended, so each site keeps its
        // own count.
        cookie = _baseCookie + '.' + System.Web.HttpContext.Current.Request.ServerVariables["INSTANCE_META_PATH"];
      }

      Semaphore semaphore;
      if (!_semaphores.TryGetValue(cookie, out semaphore)) {
        // Cache miss, see if another instance already made the semaphore
        try {
          // Modify and Synchronize are enough to wait on the semaphore and release it.
          semaphore = Semaphore.OpenExisting(cookie, SemaphoreRights.Modify | SemaphoreRights.Synchronize);
        }
        catch (WaitHandleCannotBeOpenedException) {
        }
        catch (UnauthorizedAccessException uax) {
          context.ReportError("E_CouldNotCreateApplicationMonitor", this, uax, ErrorSeverity.High);
          return false;
        }
        catch (Exception ex) {
          context.ReportError("E_CouldNotCreateApplicationMonitor", this, ex, ErrorSeverity.High);
          return false;
        }

        // Still no semaphore, so make one...
        if (semaphore == null) {
          try {
            bool createdNew;
            SemaphoreSecurity ss = new SemaphoreSecurity();
            // Grants Everyone these rights so that processes under other accounts can open the
            // same semaphore.
            ss.SetAccessRule(new SemaphoreAccessRule("Everyone", SemaphoreRights.Modify | SemaphoreRights.Synchronize, AccessControlType.Allow));
            // Initial and maximum counts both equal _allowedInstances; if another process created
            // the name first, this opens that semaphore instead.
            semaphore = new Semaphore(this._allowedInstances, this._allowedInstances, cookie, out createdNew, ss);
          }
          catch (Exception ex) {
            context.ReportError("E_CouldNotCreateApplicationMonitor", this, ex, ErrorSeverity.High);
            return false;
          }
        }
      }

      // A name already in this instance's list means it holds a slot, so repeated validations do
      // not take another.
      if (!_cookies.Contains(cookie)) {
        // A zero timeout tries without blocking; with AllowedInstances at 2, the third instance
        // fails here with E_TooManyApplications.
        if (semaphore.WaitOne(0, false)) {
          _cookies.Add(cookie);
          _semaphores[cookie] = semaphore;
        } else {
          if (reportError)
            context.ReportError("E_TooManyApplications", this);
          return false;
        }
      }
      
      return true;
    }

    protected override bool ReadFromXml(XmlReader reader) {
      string s = reader.GetAttribute("allowedInstances");
      if (s == null)
        _allowedInstances = 1;
      else
        _allowedInstances = Toolbox.FastParseInt32(s);

      return ReadChildLimits(reader);
    }

    protected override bool WriteToXml(XmlWriter writer, LicenseSaveType signing) {
      if (_allowedInstances != 1)
        writer.WriteAttributeString("allowedInstances", _allowedInstances.ToString());

      return true;
    }
  }
}
