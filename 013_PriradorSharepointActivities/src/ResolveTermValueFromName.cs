/*
 * Workflow activity that turns a term path given by name into the WssId;#Label|TermGuid text used
 * for managed-metadata values and writes it to OutputValue. Execute checks the license, stores the
 * execution context and runs ExtendPermissions under elevated privileges. That method opens the
 * site as the user from a preceding SetUserToken sibling. It then uses TaxonomyHelper to find, by
 * name, the term store, the group, the term set and each nested term, and finally asks
 * TaxonomyHelper for the term's WssId in that site. A missing term store or an unresolved user
 * throws. A missing group, set or term only logs an error and leaves OutputValue empty.
 */
using System;
using Prirador.Sharepoint.Activities.Net.Taxonomy;
using System.ComponentModel;
using System.Diagnostics;
using ZaltaVex.Licensing.v3;
using Microsoft.SharePoint;
using System.Workflow.ComponentModel;
using System.Workflow.Activities;
using System.Workflow.ComponentModel.Compiler;
using Microsoft.SharePoint.Taxonomy;

namespace Prirador.Sharepoint.Activities
{
	[LicenseProvider(typeof(ZaltaVex.Licensing.v3.SecureLicenseManager))]
	public class ResolveTermValueFromName : BaseSharepointActivity
	{
		public static readonly DependencyProperty __ContextProperty = DependencyProperty.Register("__Context", typeof(Microsoft.SharePoint.WorkflowActions.WorkflowContext), typeof(ResolveTermValueFromName));

		[Description("Current SharePoint Site")]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[ValidationOption(ValidationOption.Required)]
		public Microsoft.SharePoint.WorkflowActions.WorkflowContext __Context
		{
			get { return ((Microsoft.SharePoint.WorkflowActions.WorkflowContext)(base.GetValue(ResolveTermValueFromName.__ContextProperty))); }
			set { base.SetValue(ResolveTermValueFromName.__ContextProperty, value); }
		}

		public static readonly DependencyProperty SiteUrlProperty = DependencyProperty.Register("SiteUrl", typeof(string), typeof(ResolveTermValueFromName));

		[Description("Url of the site")]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[ValidationOption(ValidationOption.Required)]
		public string SiteUrl
		{
			get { return ((string)(base.GetValue(ResolveTermValueFromName.SiteUrlProperty))); }
			set { base.SetValue(ResolveTermValueFromName.SiteUrlProperty, value); }
		}

		public static readonly DependencyProperty TermProperty = DependencyProperty.Register("Term", typeof(string), typeof(ResolveTermValueFromName));

		[Description("term")]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[ValidationOption(ValidationOption.Required)]
		public string Term
		{
			get { return ((string)(base.GetValue(ResolveTermValueFromName.TermProperty))); }
			set { base.SetValue(ResolveTermValueFromName.TermProperty, value); }
		}


		public static readonly DependencyProperty TermStoreProperty = DependencyProperty.Register("TermStore", typeof(string), typeof(ResolveTermValueFromName));

		[Description("term store")]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[ValidationOption(ValidationOption.Required)]
		public string TermStore
		{
			get { return ((string)(base.GetValue(ResolveTermValueFromName.TermStoreProperty))); }
			set { base.SetValue(ResolveTermValueFromName.TermStoreProperty, value); }
		}


		public static readonly DependencyProperty GroupProperty = DependencyProperty.Register("Group", typeof(string), typeof(ResolveTermValueFromName));

		[Description("term group")]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[ValidationOption(ValidationOption.Required)]
		public string Group
		{
			get { return ((string)(base.GetValue(ResolveTermValueFromName.GroupProperty))); }
			set { base.SetValue(ResolveTermValueFromName.GroupProperty, value); }
		}

		/// <summary>
		/// Passed to the term-set and term lookups as the language used for matching names. It
		/// defaults to 1033 when not bound.
		/// </summary>
		public static readonly DependencyProperty LcidProperty = DependencyProperty.Register("Lcid", typeof(int), typeof(ResolveTermValueFromName), new PropertyMetadata(1033));

		[Description("lcid")]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[ValidationOption(ValidationOption.Required)]
		public int Lcid
		{
			get { return ((int)(base.GetValue(ResolveTermValueFromName.LcidProperty))); }
			set { base.SetValue(ResolveTermValueFromName.LcidProperty, value); }
		}

		public static readonly DependencyProperty OutputValueProperty = DependencyProperty.Register("OutputValue", typeof(string), typeof(ResolveTermValueFromName));

		[Description("OutputValue")]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[ValidationOption(ValidationOption.Required)]
		public string OutputValue
		{
			get { return ((string)(base.GetValue(ResolveTermValueFromName.OutputValueProperty))); }
			set { base.SetValue(ResolveTermValueFromName.OutputValueProperty, value); }
		}

		public ResolveTermValueFromName()
		{
			InitializeComponent();
		}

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
			string siteUrl = this.SiteUrl;
			// An empty SiteUrl falls back to the URL of the workflow's own web.
			if (string.IsNullOrEmpty(siteUrl))
			{
				siteUrl = this.__Context.Web.Url;
			}
			using (SPSite site = SetUserToken.OpenSiteAsUser(this.__Context.Web, this, siteUrl))
			{
				// A missing term store is fatal and faults the activity, whereas the later lookups
				// only log.
				var termStore = TaxonomyHelper.FindTermStore(site, TermStore);
				if (termStore == null)
					throw new ArgumentNullException("termStore", "Couldn't find term store by name '" + TermStore + "'");
				// Cleared after the store check and before every later early return, so any logged
				// failure leaves an empty string.
				OutputValue = string.Empty;
				var targetGroup = TaxonomyHelper.FindGroup(termStore, this.Group);
				if (targetGroup != null)
				{
					var termName = this.Term;
					// Both ';' and '|' separate path segments, and empty segments are dropped. For
					// example, "Colors;Red|Dark" gives Colors, Red, Dark. A Term made only of
					// separators yields no segments, and the method ends with OutputValue empty
					// and nothing logged.
					var terms = termName.Split(new [] { ';', '|' }, StringSplitOptions.RemoveEmptyEntries);
					if (terms.Length > 0)
					{
						// The first segment names the term set. Each later segment is looked up
						// with FindTerm under the result of the previous step, and the loop stops
						// at the first miss, leaving targetSet null.
						var targetSet = TaxonomyHelper.FindTermSet(targetGroup, terms[0], Lcid);
						if (targetSet != null)
						{
							for (int i = 1; i < terms.Length; i++)
							{
								var targetTerm = TaxonomyHelper.FindTerm(targetSet, terms[i], Lcid);
								targetSet = targetTerm;
								if (targetSet == null)
									break;
							}
						}
						// The walk must end on a Term. A path holding only a set name, or any
						// failed lookup, ends here with an error logged and no output. The logged
						// message names only the first segment.
						if (!(targetSet is Microsoft.SharePoint.Taxonomy.Term))
						{
							LogErrorMessage("Could not find Term by name '" + terms[0] + "'");
							return;
						}
						// Example: WssId 7, name Dark and id g produce 7;#Dark|g.
						var idTerm = TaxonomyHelper.GetTermWssId(site, (Microsoft.SharePoint.Taxonomy.Term)targetSet);
						OutputValue = string.Format("{0};#{1}|{2}", idTerm, targetSet.Name, targetSet.Id);
					}
				}
				else
				{
					// A missing group is logged, not thrown, unlike a missing term store.
					LogErrorMessage(String.Format("Could not find Term Group by name '{0}'", Group));
				}
			}
		}

		[DebuggerNonUserCode]
		private void InitializeComponent()
		{
			this.Name = "ResolveTermValueFromName";
		}
	}
}
