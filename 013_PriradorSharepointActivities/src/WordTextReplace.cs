/*
 * A workflow activity that replaces text inside a Word document stored as the file of a list item.
 * Execute checks the license and stores the execution context, then runs ExecuteInternal with
 * elevated privileges. It clears the context afterwards, and it logs and rethrows any failure.
 * ExecuteInternal opens the site through SetUserToken.OpenSiteAsUser and finds the item by list
 * GUID and item ID. It checks the file and its extension, copies it into memory, runs the
 * search-and-replace there, and writes the result back over the same URL.
 */
using ZaltaVex.Licensing.v3;
namespace Prirador.Sharepoint.Activities
{
	using Microsoft.SharePoint;
	using Microsoft.SharePoint.Utilities;
	using Microsoft.SharePoint.Workflow;
	using System;
	using System.ComponentModel;
	using System.ComponentModel.Design;
	using System.Workflow.ComponentModel;
	using System.Workflow.ComponentModel.Compiler;
	using System.Workflow.ComponentModel.Serialization;
	using System.Workflow.Runtime;
	using System.Workflow.Activities;
	using System.Workflow.Activities.Rules;

	/// <summary>
	/// Names the license provider type for this class; Execute makes its own VLicense check before
	/// any work.
	/// </summary>
	[System.ComponentModel.LicenseProvider(typeof(ZaltaVex.Licensing.v3.SecureLicenseManager))]
public class WordTextReplace : BaseSharepointActivity
{
	public WordTextReplace()
	{
		this.InitializeComponent();
	}

	[System.Diagnostics.DebuggerNonUserCode]
	private void InitializeComponent()
	{
		this.Name = "WordTextReplace";
	}
	
	/// <summary>
	/// ExecuteInternal reads __Context.Web to open the site and web, so this must be bound before
	/// the activity runs.
	/// </summary>
	public static readonly DependencyProperty __ContextProperty = System.Workflow.ComponentModel.DependencyProperty.Register("__Context", typeof(Microsoft.SharePoint.WorkflowActions.WorkflowContext), typeof(WordTextReplace));
	
	[ValidationOption(ValidationOption.Required)]
	[Browsable(true)]
	[Description("Current SharePoint Site")]
	[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
	public Microsoft.SharePoint.WorkflowActions.WorkflowContext __Context
	{
		get
		{
			return ((Microsoft.SharePoint.WorkflowActions.WorkflowContext)(base.GetValue(WordTextReplace.__ContextProperty)));
		}
		set
		{
			base.SetValue(WordTextReplace.__ContextProperty, value);
		}
	}

	/// <summary>
	/// Parsed with new Guid in ExecuteInternal, so it must hold a GUID string or execution fails.
	/// </summary>
	public static readonly DependencyProperty ListIdProperty = System.Workflow.ComponentModel.DependencyProperty.Register("ListId", typeof(System.String), typeof(WordTextReplace));
	
	[ValidationOption(ValidationOption.Required)]
	[Browsable(true)]
	[Description("ID of the list we are working with")]
	[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
	public System.String ListId
	{
		get
		{
			return ((System.String)(base.GetValue(WordTextReplace.ListIdProperty)));
		}
		set
		{
			base.SetValue(WordTextReplace.ListIdProperty, value);
		}
	}

	/// <summary>
	/// Item ID passed unchanged to GetItemById on the list chosen by ListId.
	/// </summary>
	public static readonly DependencyProperty ListItemProperty = System.Workflow.ComponentModel.DependencyProperty.Register("ListItem", typeof(System.Int32), typeof(WordTextReplace));
	
	[ValidationOption(ValidationOption.Required)]
	[Browsable(true)]
	[Description("ID of the list item we are working with")]
	[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
	public System.Int32 ListItem
	{
		get
		{
			return ((System.Int32)(base.GetValue(WordTextReplace.ListItemProperty)));
		}
		set
		{
			base.SetValue(WordTextReplace.ListItemProperty, value);
		}
	}

	public static readonly DependencyProperty OldValueProperty = System.Workflow.ComponentModel.DependencyProperty.Register("OldValue", typeof(System.String), typeof(WordTextReplace));
	
	[ValidationOption(ValidationOption.Required)]
	[Browsable(true)]
	[Description("The text to be replaced")]
	[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
	public System.String OldValue
	{
		get
		{
			return ((System.String)(base.GetValue(WordTextReplace.OldValueProperty)));
		}
		set
		{
			base.SetValue(WordTextReplace.OldValueProperty, value);
		}
	}

	public static readonly DependencyProperty NewValueProperty = System.Workflow.ComponentModel.DependencyProperty.Register("NewValue", typeof(System.String), typeof(WordTextReplace));
	
	[ValidationOption(ValidationOption.Required)]
	[Browsable(true)]
	[Description("New text")]
	[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
	public System.String NewValue
	{
		get
		{
			return ((System.String)(base.GetValue(WordTextReplace.NewValueProperty)));
		}
		set
		{
			base.SetValue(WordTextReplace.NewValueProperty, value);
		}
	}

	/// <summary>
	/// Only the value 1 makes the search case-sensitive; 0, 2 or any other number gives a
	/// case-insensitive search.
	/// </summary>
	public static readonly DependencyProperty MatchCaseProperty = System.Workflow.ComponentModel.DependencyProperty.Register("MatchCase", typeof(System.Int32), typeof(WordTextReplace));
	
	[ValidationOption(ValidationOption.Required)]
	[Browsable(true)]
	[Description("Case sensitive: yes/no")]
	[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
	public System.Int32 MatchCase
	{
		get
		{
			return ((System.Int32)(base.GetValue(WordTextReplace.MatchCaseProperty)));
		}
		set
		{
			base.SetValue(WordTextReplace.MatchCaseProperty, value);
		}
	}

	/// <summary>
	/// Cast straight to Net.Office.SearchMode with no range check, so the number must match that
	/// enum's numbering.
	/// </summary>
	public static readonly DependencyProperty ReplaceModeProperty = System.Workflow.ComponentModel.DependencyProperty.Register("ReplaceMode", typeof(System.Int32), typeof(WordTextReplace));
	
	[ValidationOption(ValidationOption.Required)]
	[Browsable(true)]
	[Description("Select search mode: 'all' to replace all occurrencies of text pattern, 'first' to replace only first one and 'last' to replace last one.")]
	[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
	public System.Int32 ReplaceMode
	{
		get
		{
			return ((System.Int32)(base.GetValue(WordTextReplace.ReplaceModeProperty)));
		}
		set
		{
			base.SetValue(WordTextReplace.ReplaceModeProperty, value);
		}
	}

	protected override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
	{
		VLicense l = new VLicense();
		// A failed license check closes the activity without running anything and without raising
		// an error.
		if (l.CheckLicense(this, executionContext, true) == false)
		{
			return ActivityExecutionStatus.Closed;
		}
		try
		{
			// Set just before the elevated call and cleared in finally, so it holds a value only
			// during this run.
			this.ExecutionContext = executionContext;
			SPSecurity.RunWithElevatedPrivileges(ExecuteInternal);
		}
		catch (Exception ex)
		{
			System.Diagnostics.Trace.WriteLine(ex.ToString());
			// LogException runs before the finally block, so the execution context is still set
			// while logging.
			this.LogException(ex);
			// Rethrowing lets the workflow runtime see the fault instead of treating the activity
			// as completed.
			throw;
		}
		finally
		{
			this.ExecutionContext = null;
		}
		// Reached only when the replacement succeeded.
		return base.Execute(executionContext);
	}
	
	void ExecuteInternal()
	{
		
		// Both the site and the web are disposed when the block ends, including when a check below
		// throws.
		using (var elevatedSite = SetUserToken.OpenSiteAsUser(this.__Context.Web, this, this.__Context.Web.Url))
		using (var elevatedWeb = elevatedSite.OpenWeb())
		{
			var list = elevatedWeb.Lists[new Guid(this.ListId)];
			var elevatedListItem = list.GetItemById(this.ListItem);
			var file = elevatedListItem.File;
			
			// An item with no attached file, or one whose file is missing, stops here.
			if (file == null || !file.Exists)
			{
				throw (new Exception("Cannot find file"));
			}
			// Check extension
			if (string.IsNullOrEmpty(file.Name))
			{
				throw(new Exception("File name is empty"));
			}

			// The check ignores case, so "Report.DOCX" passes, while ".doc" and any other
			// extension are rejected.
			if (!file.Name.EndsWith(".docx", StringComparison.CurrentCultureIgnoreCase)
			    && !file.Name.EndsWith(".docm", StringComparison.CurrentCultureIgnoreCase) 
			    && !file.Name.EndsWith(".dotx", StringComparison.CurrentCultureIgnoreCase)
			    && !file.Name.EndsWith(".dotm", StringComparison.CurrentCultureIgnoreCase))
			{
				throw(new Exception(string.Format("Unknown document format{0}.", file.Name)));
			}

			if (!file.CanOpenFile(true))
			{
				throw(new Exception("Cannot open file"));
			}

			// The whole file is copied into a memory stream; the processor works on it, and the
			// stream is then uploaded.
			using (var updatedDocumentStream = new System.IO.MemoryStream())
			{
				using (var stream = file.OpenBinaryStream())
				{
					stream.CopyTo(updatedDocumentStream);
					// The copy leaves the position at the end, so it is rewound for the processor
					// to read from the start.
					updatedDocumentStream.Position = 0;
				}

				var processor = new Net.Office.WordProcessor(updatedDocumentStream);
				processor.SearchAndReplace(this.OldValue, this.NewValue, this.MatchCase==1, (Net.Office.SearchMode)(ReplaceMode));

				// Rewound again so that Files.Add reads the full edited document rather than
				// starting at the processor's last position.
				updatedDocumentStream.Position = 0;
				// The overwrite flag replaces the existing file at the same URL instead of failing
				// on the name clash.
				elevatedWeb.Files.Add(file.Url, updatedDocumentStream, true);
			}
		}
	}
}
}
