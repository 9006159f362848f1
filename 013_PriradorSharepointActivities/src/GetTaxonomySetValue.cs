/*
 * Workflow activity that reads a managed-metadata field from one list item in the current web and
 * writes its value or values into OutputValue as text of the form WssId;#Label|TermGuid. Execute
 * checks the license, stores the execution context and runs ExtendPermissions under elevated
 * privileges. There, the list is found by the GUID in ListId, the item by ListItem and the field
 * through ListItemHelper.FindField. A single-value field yields one entry, and a multi-value field
 * yields entries joined by ;#. OutputValue is cleared first, so an empty field value leaves it as
 * an empty string.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Text;
using ZaltaVex.Licensing.v3;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Taxonomy;
using System.Workflow.ComponentModel;
using System.Workflow.Activities;
using System.Workflow.ComponentModel.Compiler;
using Prirador.Sharepoint.Activities.Utils;

namespace Prirador.Sharepoint.Activities
{
	[LicenseProvider(typeof(ZaltaVex.Licensing.v3.SecureLicenseManager))]
	public class GetTaxonomySetValue : BaseSharepointActivity
	{
		public static readonly DependencyProperty __ContextProperty = DependencyProperty.Register("__Context", typeof(Microsoft.SharePoint.WorkflowActions.WorkflowContext), typeof(GetTaxonomySetValue));

		[Description("Current SharePoint Site")]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[ValidationOption(ValidationOption.Required)]
		public Microsoft.SharePoint.WorkflowActions.WorkflowContext __Context
		{
			get { return ((Microsoft.SharePoint.WorkflowActions.WorkflowContext)(base.GetValue(GetTaxonomySetValue.__ContextProperty))); }
			set { base.SetValue(GetTaxonomySetValue.__ContextProperty, value); }
		}

		public static DependencyProperty ListIdProperty = DependencyProperty.Register("ListId", typeof(string), typeof(GetTaxonomySetValue));

		[Description("List")]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public string ListId
		{
			get { return ((string)(GetValue(GetTaxonomySetValue.ListIdProperty))); }
			set { SetValue(GetTaxonomySetValue.ListIdProperty, value); }
		}

		public static DependencyProperty ListItemProperty = DependencyProperty.Register("ListItem", typeof(int), typeof(GetTaxonomySetValue));

		[Description("List Item")]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public int ListItem
		{
			get { return ((int)(GetValue(GetTaxonomySetValue.ListItemProperty))); }
			set { SetValue(GetTaxonomySetValue.ListItemProperty, value); }
		}


		/// <summary>
		/// Registered under the name "FieldName", which is the name that bindings and GetValue use.
		/// </summary>
		public static DependencyProperty InputValueProperty = DependencyProperty.Register("FieldName", typeof(string), typeof(GetTaxonomySetValue));

		[Description("Field Name")]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public string FieldName
		{
			get { return ((string)(GetValue(GetTaxonomySetValue.InputValueProperty))); }
			set { SetValue(GetTaxonomySetValue.InputValueProperty, value); }
		}


		public static DependencyProperty OutputValueProperty = DependencyProperty.Register("OutputValue", typeof(string), typeof(GetTaxonomySetValue));

		[Description("OutputValue")]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public string OutputValue
		{
			get { return ((string)(base.GetValue(GetTaxonomySetValue.OutputValueProperty))); }
			set { base.SetValue(GetTaxonomySetValue.OutputValueProperty, value); }
		}

		public GetTaxonomySetValue()
		{
			InitializeComponent();
		}

		/// <summary>
		/// A failed license check closes the activity and leaves OutputValue untouched. Exceptions
		/// are traced, logged and rethrown, and ExecutionContext is always cleared afterwards.
		/// </summary>
		protected override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
		{
			var info = new VLicense();
			if (!info.CheckLicense(this, executionContext, true))
			{
				return ActivityExecutionStatus.Closed;
			}

			try
			{
				ExecutionContext = executionContext;
				SPSecurity.RunWithElevatedPrivileges(ExtendPermissions);
			}
			catch (Exception ex)
			{
				Trace.WriteLine(ex.ToString());
				LogException(ex);
				throw;
			}
			finally
			{
				ExecutionContext = null;
			}

			return base.Execute(executionContext);
		}



		private void ExtendPermissions()
		{
			OutputValue = string.Empty;
			// No site is reopened here. The list is read through the web object of the workflow
			// context, without a SetUserToken lookup.
			SPWeb web = this.__Context.Web;
			// ListId must be a GUID string, because new Guid throws FormatException otherwise. An
			// unknown list or item ID throws from the collection lookups.
			var list = web.Lists[new Guid(ListId)];
			var item = list.GetItemById(ListItem);
			var field = ListItemHelper.FindField(list.Fields, FieldName);
			if (field != null)
			{
				var taxonomyField = field as TaxonomyField;
				if (taxonomyField != null)
				{
					// The indexer returns object. A single-value field gives a TaxonomyFieldValue
					// and a multi-value field gives a TaxonomyFieldValueCollection. An empty field
					// matches neither type, so OutputValue stays empty.
					var itemValue = item[field.Id];
					var valueField = itemValue as TaxonomyFieldValue;
					if (valueField != null)
					{
						var termValue = valueField;
						// Example: WssId 12, Label Red and TermGuid g give 12;#Red|g.
						OutputValue = String.Format("{0};#{1}|{2}", termValue.WssId, termValue.Label, termValue.TermGuid);
					}
					else
					{
						var collection = itemValue as TaxonomyFieldValueCollection;
						if (collection != null)
						{
							var termValueCollection = collection;
							if (termValueCollection != null)
							{
								var sb = new StringBuilder();
								// The flag suppresses the separator before the first entry. For
								// example, the terms (12, Red, g1) and (14, Blue, g2) give
								// 12;#Red|g1;#14;#Blue|g2, and an empty collection gives an empty
								// string.
								bool first = true;
								foreach (var termValue in termValueCollection)
								{
									if (first)
									{
										first = false;
									}
									else
									{
										sb.Append(";#");
									}
									sb.Append(String.Format("{0};#{1}|{2}", termValue.WssId, termValue.Label, termValue.TermGuid));
								}
								OutputValue = sb.ToString();
							}
						}
					}

				}
				else
				{
					// A field that exists but is not a TaxonomyField throws instead of producing
					// empty output. The same happens when FindField finds no field at all.
					throw new ArgumentOutOfRangeException(string.Format("The '{0}' field should TaxonomyField.", FieldName));
				}
			}
			else
			{
				throw new ArgumentOutOfRangeException(string.Format("Could not resolve '{0}' field.", FieldName));
			}
		}

		[DebuggerNonUserCode]
		private void InitializeComponent()
		{
			this.Name = "GetTaxonomySetValue";
		}
	}
}
