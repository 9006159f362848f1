/*
 * Runs a SharePoint workflow step around an XML form file. Execute builds an IPAccessHelper from
 * the bound __Context and loads the form when AutoLoadForm is set. It then calls the overridable
 * ExecuteIPActivity, saves when AutoSaveForm is set and disposes the helper. Derived activities
 * set the two flags to choose whether the form is loaded and saved. Errors while loading or saving
 * are wrapped, logged and rethrown.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Diagnostics;
using System.Linq;
using System.Workflow.ComponentModel;
using System.Workflow.ComponentModel.Compiler;
using System.Workflow.ComponentModel.Serialization;
using System.Workflow.ComponentModel.Design;
using Microsoft.SharePoint.WorkflowActions;

namespace Prirador.Sharepoint.Activities
{
  /// <summary>
  /// This is an abstract base class for activities that handle updating the fields of an Inforpath form loaded from a SharePoint file.
  /// Derived classes need only override ExecuteIPActivity() to carry out the desired action.
  /// </summary>
  public class InfoPathBaseActivity : BaseSharepointActivity
  {
    #region Activity Initialization
    public InfoPathBaseActivity()
    {
      this.InitializeComponent();
    }
    /// <summary>
    /// Unlike the parameterless constructor, this one keeps the given name and does not call
    /// InitializeComponent.
    /// </summary>
    public InfoPathBaseActivity(string name)
      : base(name)
    {
    }

    [DebuggerNonUserCode]
    private void InitializeComponent()
    {
      this.Name = "InfoPathBaseActivity";
    }
    #endregion Activity Initialization
    /// <summary>
    /// Registers __Context as a workflow dependency property so it can be bound; validation marks
    /// it as required.
    /// </summary>
    public static DependencyProperty __ContextProperty = System.Workflow.ComponentModel.DependencyProperty.Register("__Context", typeof(Microsoft.SharePoint.WorkflowActions.WorkflowContext), typeof(InfoPathBaseActivity));
    [Description("Context")]
    [Browsable(true)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
    [ValidationOption(ValidationOption.Required)]
    public Microsoft.SharePoint.WorkflowActions.WorkflowContext __Context
    {
      get
      {
        return ((Microsoft.SharePoint.WorkflowActions.WorkflowContext)(base.GetValue(Prirador.Sharepoint.Activities.InfoPathBaseActivity.__ContextProperty)));
      }
      set
      {
        base.SetValue(Prirador.Sharepoint.Activities.InfoPathBaseActivity.__ContextProperty, value);
      }
    }

    /// <summary>
    /// By default the form is loaded before ExecuteIPActivity and never saved after it; subclasses
    /// change these before Execute runs.
    /// </summary>
    protected bool AutoLoadForm = true;
    protected bool AutoSaveForm = false;
    IPAccessHelper accessHelper;
    protected override System.Workflow.ComponentModel.ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
    {
      // A new helper is made for each execution, so no SharePoint handles carry over between runs.
      accessHelper = new IPAccessHelper(this.__Context);

      if(AutoLoadForm)
      {
        try
        {
          // ExecutionContext is set only while loading and is cleared in finally, even when
          // loading throws.
          this.ExecutionContext = executionContext;
          accessHelper.LoadForm();
        }
        catch (Exception e)
        {
          var newE = new Exception("Error loading form data file. Likely causes: this file is not a valid InfoPath Form!", e);
          LogException(newE);
          throw newE;
        }
        finally
        {
          this.ExecutionContext = null;
        }
      }
      
      ExecuteIPActivity(executionContext);
      
      if (AutoSaveForm)
      {
        try
        {
          this.ExecutionContext = executionContext;
          accessHelper.SaveForm();
        }
        catch(Exception e)
        {
          var newE = new Exception("Error saving form", e);
          LogException(newE);
          throw newE;
        }
        finally
        {
          this.ExecutionContext = null;
        }
      }

      accessHelper.Dispose();
      return ActivityExecutionStatus.Closed;
    }

    /// <summary>
    /// Does nothing by default; Execute discards the returned status and returns Closed itself.
    /// </summary>
    protected virtual ActivityExecutionStatus ExecuteIPActivity(ActivityExecutionContext executionContext)
    {
      return ActivityExecutionStatus.Closed;
    }
  }
}
