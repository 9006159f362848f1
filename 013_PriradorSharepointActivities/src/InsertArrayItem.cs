/*
 * Inserts one bound value into a bound ArrayList at a bound zero-based position when the workflow
 * runs this activity. The designer binds Array, ArrayItem and Index as dependency properties.
 * Execute reads them only after the licence check passes, performs a single ArrayList.Insert, and
 * then defers to the base class for the returned status. The list is changed in place, so any
 * other activity bound to the same ArrayList sees the new element afterward.
 */
namespace Prirador.Sharepoint.Activities
{
    using System;
    using System.Collections;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Workflow.ComponentModel;
    using System.Workflow.ComponentModel.Compiler;
    using Microsoft.SharePoint.WorkflowActions;
    using Microsoft.SharePoint;
    using System.Web;
    using Microsoft.SharePoint.Workflow;

    /// <summary>
    /// Places an object (Variable, constant value etc.) into an Arraylist
    /// </summary>
    [LicenseProvider(typeof(ZaltaVex.Licensing.v3.SecureLicenseManager))]
    public class InsertArrayItem: BaseSharepointActivity
    {
       public InsertArrayItem()
       {
          this.InitializeComponent();
       }

       protected override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
       {
          var license = new VLicense();
          // If CheckLicense returns false, the activity reports Closed straight away and the list
          // is left unchanged.
          if (!license.CheckLicense(this, executionContext, true))
             return ActivityExecutionStatus.Closed;

          try
          {
             // ExecutionContext is set on the base class only for the span of this call, and the
             // finally block clears it whether the insert succeeds or throws.
             ExecutionContext = executionContext;
             // Insert shifts the element at Index, and every element after it, up by one. With
             // Array holding [a, b, c] and Index 1, inserting x gives [a, x, b, c]. Index 3, which
             // equals Count, appends instead. A negative Index or one above Count makes ArrayList
             // throw ArgumentOutOfRangeException, and a null Array throws before any change is
             // made.
             Array.Insert(Index, ArrayItem);
          }
          catch (Exception ex)
          {
             // The exception is traced and logged, then rethrown so the workflow runtime still
             // sees the fault.
             Trace.WriteLine(ex.ToString());
             this.LogException(ex);
             throw;
          }
          finally
          {
             ExecutionContext = null;
          }
          return base.Execute(executionContext);
       }

       [DebuggerNonUserCode]
       private void InitializeComponent()
       {
          this.Name = "InsertArrayItem";
       }

       public static readonly DependencyProperty __ContextProperty = DependencyProperty.Register("__Context", typeof(Microsoft.SharePoint.WorkflowActions.WorkflowContext), typeof(InsertArrayItem));

       [ValidationOption(ValidationOption.Required)]
       [Browsable(true)]
       [Description("Current SharePoint Site")]
       [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
       public Microsoft.SharePoint.WorkflowActions.WorkflowContext __Context
       {
          get
          {
             return ((Microsoft.SharePoint.WorkflowActions.WorkflowContext)(this.GetValue(__ContextProperty)));
          }
          set
          {
             this.SetValue(__ContextProperty, value);
          }
       }

       public static readonly DependencyProperty ArrayProperty = DependencyProperty.Register("Array", typeof(System.Collections.ArrayList), typeof(InsertArrayItem));

       /// <summary>
       /// The output result
       /// </summary>
       [ValidationOption(ValidationOption.Required)]
       [Browsable(true)]
       [Description("The output result")]
       [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
       public System.Collections.ArrayList Array
       {
          get
          {
             return ((System.Collections.ArrayList)(this.GetValue(ArrayProperty)));
          }
          set
          {
             this.SetValue(ArrayProperty, value);
          }
       }

       public static readonly DependencyProperty ArrayItemProperty = DependencyProperty.Register("ArrayItem", typeof(object), typeof(InsertArrayItem));

       /// <summary>
       /// The Object to insert
       /// </summary>
       [ValidationOption(ValidationOption.Required)]
       [Browsable(true)]
       [Description("The Object to insert")]
       [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
       public object ArrayItem
       {
          get
          {
             return this.GetValue(ArrayItemProperty);
          }
          set
          {
             this.SetValue(ArrayItemProperty, value);
          }
       }

       /// <summary>
       /// Index defaults to 0 through its metadata, so an unbound Index inserts at the front of the
       /// list.
       /// </summary>
       public static readonly DependencyProperty IndexProperty = DependencyProperty.Register("Index", typeof(System.Int32), typeof(InsertArrayItem), new System.Workflow.ComponentModel.PropertyMetadata(0));

       /// <summary>
       /// The zero-based index at which value should be inserted
       /// </summary>
       [ValidationOption(ValidationOption.Required)]
       [Browsable(true)]
       [Description("The zero-based index at which value should be inserted")]
       [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
       public int Index
       {
          get
          {
             return ((int)(this.GetValue(IndexProperty)));
          }
          set
          {
             this.SetValue(IndexProperty, value);
          }
       }
    }
}
