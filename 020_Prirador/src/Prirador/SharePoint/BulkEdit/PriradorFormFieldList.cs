/*
 * Builds a bulk-edit form for one SharePoint list, which is found by site URL and list ID kept in
 * view state. Each field gets a table row with a checkbox and an editor control. OnLoad calls
 * RebuildFields, which fills the content type drop-down and then adds rows for either the saved
 * field settings or every editable field. Checkboxes are named "cb" and editors "fldx_", each
 * followed by the field GUID with dashes turned into underscores. Validate, GetFieldValue and
 * GetSelectedFieldIds turn those IDs back into fields. cbFieldList and taxonomyCtrlIdList carry
 * state from building through to validation, value reading and pre-render.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Taxonomy;
using Microsoft.SharePoint.WebControls;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Prirador.Helpers;
using Prirador.Licensing.Helpers;
using Prirador.SharePoint.BulkEdit.AdvancedFilter;

namespace Prirador.SharePoint.BulkEdit
{
    public class PriradorFormFieldList : UserControl
    {
		public Panel pnlFields;
		protected Panel pnlCntType;
		protected Table tblFields;
		protected CheckBox cbChangeCT;

		protected DropDownList ddlContentType = new DropDownList();
		/// <summary>
		/// Prefix for every editor ID. GetFieldValue and Validate rebuild the same ID to find the
		/// editor again.
		/// </summary>
		private string fieldControlPrefix = "fldx_";
		private List<CheckBox> cbFieldList = new List<CheckBox>();
		/// <summary>
		/// IDs of taxonomy editors; OnPreRender registers their startup scripts.
		/// </summary>
		private List<string> taxonomyCtrlIdList = new List<string>();
        public List<CheckBox> CbFieldList { get { return cbFieldList; } }
		public bool ChangeCT {
			get
			{
				return this.cbChangeCT.Checked;
			}
		}
		/// <summary>
		/// Copied into cbChangeCT at every rebuild, so set it before load to preset the checkbox.
		/// </summary>
		private bool checkBoxCTChecked;

		#region Public Properties
		/// <summary>
		/// Get/Set Field Settings
		/// </summary>
		public List<Field> FieldsSettings
		{
			get
			{
				// Null when the settings were never assigned, in which case AddFormFields shows
				// every editable field instead.
				if (this.ViewState["FieldsSettings"] == null)
				{
                    return null;
				}
				return (List<Field>)this.ViewState["FieldsSettings"];
			}
			set
			{
				this.ViewState["FieldsSettings"] = value;
			}
		}


		/// <summary>
		/// Get/Set SourceSiteUrl
		/// 
		/// </summary>
		public string SourceSiteUrl
		{
			get
			{
				if (this.ViewState["SourceSiteUrl"] == null)
				{
					return string.Empty;
				}
				return (string)this.ViewState["SourceSiteUrl"];
			}
			set
			{
				this.ViewState["SourceSiteUrl"] = value;
			}
		}


		/// <summary>
		/// Get/Set SourceListId
		/// </summary>
		public Guid SourceListId
		{
			get
			{
				if (this.ViewState["SourceListId"] == null)
				{
					return Guid.Empty;
				}
				return (Guid)this.ViewState["SourceListId"];
			}
			set
			{
				this.ViewState["SourceListId"] = value;
			}
		}


		/// <summary>
		/// Get ContentTypeId from querystring parameters or the selected content type
		/// </summary>
		public SPContentTypeId ContentTypeId
		{
			get {

				// The query string wins, and if the parameter repeats, the last value is used.
				// Without it, the drop-down selection is used, and with an empty drop-down the
				// result is SPContentTypeId.Empty.
				string[] values = Request.QueryString.GetValues("ContentTypeId");
				if (values != null)
				{
					return new SPContentTypeId(values[values.Length - 1]);
				}

                if (ddlContentType.Items.Count > 0)
				{
					return new SPContentTypeId(ddlContentType.SelectedValue);
				}

				return SPContentTypeId.Empty;

			}
		}

		public bool CheckBoxCTChecked
		{
			get { return checkBoxCTChecked; }
			set { checkBoxCTChecked = value; }
		}
		#endregion


		/// <summary>
		/// Runs on every request, including postbacks, so the rows and their controls are recreated
		/// each time.
		/// </summary>
		protected override void OnLoad(EventArgs e)
		{
			EnableViewState = true;

			RebuildFields();
		}

		internal void RebuildFields()
		{
			cbChangeCT.Checked = CheckBoxCTChecked;

			tblFields = new Table { CssClass = "vs-fields-edit" };
			// SourceSiteUrl and SourceListId must be set before this runs.
			using (SPSite site = new SPSite(this.SourceSiteUrl))
			{
				using (SPWeb web = site.OpenWeb())
				{
					bool settingsVal = SPSecurity.CatchAccessDeniedException;
					// With catching turned off, an access-denied error is thrown as an exception
					// and traced below. The previous setting is restored in finally.
					SPSecurity.CatchAccessDeniedException = false;
					try
					{
						SPList list = web.Lists[SourceListId];
						GetContentTypeDDL(list);
						AddFormFields(list);
					}
					catch (Exception ex)
					{
						PriradorTraceProvider.WriteLicensingTrace(ex.ToString());
					}
					finally
					{
						SPSecurity.CatchAccessDeniedException = settingsVal;
					}
				}
			}
			// The panel receives the table even when loading failed, and then it shows no rows.
			pnlFields.Controls.Clear();
			pnlFields.Controls.Add(tblFields);

		}

		private void AddFormFields(SPList list)
		{

			taxonomyCtrlIdList.Clear();

			IEnumerable<SPField> fields = null;
			if (list.ContentTypesEnabled)
			{

				// With content types on, only the fields of the chosen content type are offered.
				SPContentTypeId ctId = !ContentTypeId.Equals(SPContentTypeId.Empty) ?
					ContentTypeId : new SPContentTypeId(ddlContentType.SelectedValue);


				fields = list.ContentTypes[ctId].Fields;
			}
			else
				fields = list.Fields;

			if (this.FieldsSettings != null && this.FieldsSettings.Count > 0)
			{

				// Rows follow the order of the saved settings, and only entries with Apply set are
				// shown. An ID that is not among the fields makes First throw, and that entry is
				// skipped.
				foreach (Field f in FieldsSettings)
				{
					if (f.Apply == true)
					{
						SPField field = null;
						try
						{
							field = fields.First(x => x.Id == f.Id);
						}
						catch
						{ continue; }


						Control control = GetFieldRenderingControl(field);
						if (control != null)
						{
							FieldControlViewRender(field, control, f.Checked);
						}
					}
				}
			}
			else
			{

				// Without saved settings, every field passing IsEditableField gets a row, with its
				// checkbox cleared.
				foreach (SPField fld in fields.Cast<SPField>().Where(f => IsEditableField(f)))
				{

					Control control = GetFieldRenderingControl(fld);
					if (control != null)
					{
						FieldControlViewRender(fld, control, false);
					}

				}
			}
		}

		private static bool IsEditableField(SPField field)
		{
			// Excludes hidden, file, read-only, content type and attachment fields. It also
			// excludes fields with ShowInEditForm explicitly false, while a null value still
			// passes.
			return !field.Hidden
				&& field.Type != SPFieldType.File
				&& !field.ReadOnlyField
				&& field.ShowInEditForm != false
				&& !field.Id.Equals(SPBuiltInFieldId.ContentType)
				&& !field.Id.Equals(SPBuiltInFieldId.Attachments);
		}

		private void GetContentTypeDDL(SPList list)
		{
			if (list.ContentTypesEnabled)
			{
				this.pnlCntType.Visible = true;
				// Content types appear in the root folder's order, leaving out hidden ones and any
				// that derive from Folder.
				IEnumerable<ListItem> ctList = list.RootFolder.ContentTypeOrder
					.Cast<SPContentType>()
					.Where(ct => (!ct.Hidden && !ct.Id.IsChildOf(SPBuiltInContentTypeId.Folder)))
					.Select(ct => new ListItem(ct.Name, ct.Id.ToString()));

				ddlContentType.Items.Clear();

				ddlContentType.Items.AddRange(ctList.ToArray());
				ListItem selCT;
				// When no content type is known, the drop-down keeps its default selection.
				if (!ContentTypeId.Equals(SPContentTypeId.Empty))
				{
					selCT = ddlContentType.Items
					.FindByValue(ContentTypeId.ToString());
				}
				else return;


				if (selCT != null)
				{
					ddlContentType.ClearSelection();
					selCT.Selected = true;
				}
			}
			else
			{
				this.pnlCntType.Visible = false;
			}
		}


		private void FieldControlViewRender(SPField field, Control control, bool isChecked)
		{
			CheckBox cb = new CheckBox();
			// The checkbox ID carries the field GUID; Validate and GetSelectedFieldIds read it
			// back by dropping the two-letter "cb".
			cb.ID = "cb" + field.Id.ToString().Replace("-", "_");
			cb.Text = field.Title;
			cb.Checked = isChecked;

			cb.Attributes.Add("onclick", "OnFieldCheckBoxClick(event)");
			cbFieldList.Add(cb);

			TableRow row = new TableRow { CssClass = "vs-formRow" };

			TableCell tcLabel = new TableCell();
			tcLabel.CssClass = "vs-formLabel";
			if (field.Required)
			{
				tcLabel.CssClass += " vs-required";
			}

			TableCell tbvalue = new TableCell { CssClass = "vs-formBody" }; ;

			tcLabel.Controls.Add(cb);
			tbvalue.Controls.Add(control);

			// The label cell must come first and hold the checkbox, because OnPreRender reads the
			// editor as the first control of the second cell.
			row.Cells.Add(tcLabel);
			row.Cells.Add(tbvalue);

			tblFields.Rows.Add(row);
		}


		/// <summary>
		/// Picks the editor by field kind. Rich text gets a multi-line rich InputFormTextBox, and
		/// date/time gets DatePickerEx set from the web's regional settings. Taxonomy fields get
		/// the helper's control, and anything else gets the field's own rendering control in New
		/// mode. Any exception is traced and null is returned, so callers leave the field out.
		/// </summary>
		private Control GetFieldRenderingControl(SPField field)
		{
			Control control = null;
			try
			{
				Microsoft.SharePoint.SPList list = field.ParentList;
				Guid listId = list.ID;

				Console.WriteLine(field.FieldRenderingControl);

				if (field.FieldRenderingControl is RichTextField)
				{
					control = new InputFormTextBox()
					{
						RichText = true,
						RichTextMode = SPRichTextMode.Compatible,
						Rows = 6,
						TextMode = TextBoxMode.MultiLine,
						EnableViewState = true,
						ID = fieldControlPrefix + field.Id.ToString().Replace("-", "_"),
					};
				}
				else if (field.FieldRenderingControl is DateTimeField)
				{
					SPFieldDateTime fieldDateTime = (SPFieldDateTime)field;

					DatePickerEx control2 = new DatePickerEx()
					{
						DatePickerFrameUrl = list.ParentWeb.Url + "/_layouts/15/iframe.aspx",
						ID = fieldControlPrefix + field.Id.ToString().Replace("-", "_"),
						DateOnly = fieldDateTime.DisplayFormat == SPDateTimeFieldFormatType.DateOnly,
						TimeZoneID = (int)list.ParentWeb.RegionalSettings.TimeZone.ID,
						HoursMode24 = list.ParentWeb.RegionalSettings.Time24,
						LocaleId = (int)list.ParentWeb.RegionalSettings.LocaleId,
					};

					return control2;
				}
				else if (field.TypeAsString == "TaxonomyFieldType" || field.TypeAsString == "TaxonomyFieldTypeMulti")
				{
					control = TaxonomyFieldHelper.CreateTaxonomyControl(list.ParentWeb.Site, field);
					control.ID = fieldControlPrefix + field.Id.ToString().Replace("-", "_");
					// Taxonomy controls need a client script, which is registered in OnPreRender.
					taxonomyCtrlIdList.Add(control.ID);
				}
				else
				{
					BaseFieldControl fieldControl = field.FieldRenderingControl;
					fieldControl.ID = fieldControlPrefix + field.Id.ToString().Replace("-", "_");
					fieldControl.ControlMode = SPControlMode.New;
					fieldControl.ListId = listId;
					fieldControl.FieldName = field.InternalName;


					// The rendering control is bound to a context built from the list's default
					// view.
					SPContext _context = SPContext.GetContext(
						HttpContext.Current, list.DefaultView.ID, listId, list.ParentWeb);

					fieldControl.RenderContext = _context;
					control = fieldControl;
				}
			}
			catch (Exception ex)
			{
				PriradorTraceProvider.WriteLicensingTrace(ex.ToString());
			}

			return control;
		}

		//Form validation
		private ValidateResult FormValidate(string controlId)
		{
			ValidateResult result = new ValidateResult();

			foreach (IValidator validator in Page.Validators)
			{
				if (!validator.IsValid)
				{
					Control parentControl = (validator as Control).Parent;
					while (parentControl != null)
					{
						if (parentControl.ID != null && parentControl.ID.Equals(controlId))
						{
							result.Error = validator.ErrorMessage;
							result.IsValid = false;
							break;
						}
						parentControl = parentControl.Parent;
					}
					if (!result.IsValid)
						break;
				}
			}
			return result;
		}

		internal ValidateResult Validate()
		{
			ValidateResult result = new ValidateResult();

			using (SPSite site = new SPSite(this.SourceSiteUrl))
			{
				using (SPWeb web = site.OpenWeb())
				{
					SPList list = web.Lists[SourceListId];

					foreach (CheckBox cb in cbFieldList)
					{
						if (cb.Checked == true)
						{
							// Recovers the field GUID from the checkbox ID. For example,
							// "cb1a2b_…" gives "1a2b-…".
							SPField field = list.Fields[new Guid(cb.ID.Substring(2).Replace("_", "-"))];
							if (field.Id.Equals(SPBuiltInFieldId.ContentType))
								continue;

							// On success, Field holds the title of the last checked field that was
							// examined.
							result.Field = field.Title;

							string controlId = fieldControlPrefix + field.Id.ToString().Replace("-", "_");

							Control fld = WebHelper.FindControlRecursive(this, controlId);

							if (fld != null)
							{
								ValidateResult r = FormValidate(fld.ID);
								if (!r.IsValid)
								{
									result.Error = r.Error;
									result.IsValid = false;
									// Validation stops at the first failing field.
									break;
								}
							}
							else
							{
								result.Error = "Control not found";
								result.IsValid = false;
								break;
							}
						}
					}
				}
			}

			return result;
		}

		/// <summary>
		/// Collects every control of type T found under each of the given controls, in collection
		/// order.
		/// </summary>
		private List<T> FindLookupControls<T>(ControlCollection Controls) where T : class
		{
			List<T> list = new List<T>();
			if (Controls != null)
			{
				foreach (Control value in Controls)
				{
					List<T> lookupFields = WebHelper.FindControlRecursive<T>(value);
					if (lookupFields != null && lookupFields.Any())
						list.AddRange(lookupFields);
				}
			}
			return list;
		}

		private Control FindRecursiveFieldById(ControlCollection controls, string controlId)
		{
			Control ctrl = null;
			if (controls != null)
			{
				foreach (object control in controls)
				{
					// Returns the first match found while walking the top-level controls in order.
					ctrl = WebHelper.FindControlRecursive((Control)control, controlId);
					if (ctrl != null)
					{
						break;
					}
				}
			}
			return ctrl;
		}

		private object GetFieldValue(ControlCollection Controls, Guid fieldId)
		{
			string controlId = fieldControlPrefix + fieldId.ToString().Replace("-", "_");

			Control fieldControl = FindRecursiveFieldById(Controls, controlId);
			Control fieldControl2 = fieldControl;

			if (fieldControl2 == null)
			{
				return null;
			}
			// The type checks run in order. InputFormTextBox is tested before BaseFieldControl,
			// and any other control is read as taxonomy text.
			if (fieldControl2 is DropDownList)
			{
				return new SPContentTypeId(((DropDownList)fieldControl2).SelectedValue);
			}
			if (fieldControl2 is InputFormTextBox)
			{
				return ((InputFormTextBox)fieldControl2).Text;
			}
			DatePickerEx datePicker = fieldControl2 as DatePickerEx;
			if (datePicker != null)
			{
				DateTime date = datePicker.SelectedDate;
				TimeSpan? timeOfDay = datePicker.GetTime();
				if (timeOfDay != null)
				{
					// Joins the selected day with the drop-down time. For example, 2 PM and "30"
					// give midnight of that day plus 14:30.
					return date.Date + (TimeSpan)timeOfDay;
				}
				return date; 
			}
			if (fieldControl2 is Microsoft.SharePoint.WebControls.BaseFieldControl)
			{

				return ((BaseFieldControl)fieldControl2).Value;
			}
			return TaxonomyFieldHelper.GetTaxonomyText(fieldControl2);
		}

		internal object GetFieldValue(Guid fieldId)
		{
			// Searches the whole page, not only this control.
			return GetFieldValue(this.Page.Controls, fieldId);
		}


		internal List<Guid> GetSelectedFieldIds()
		{
			List<Guid> fieldIdCol = new List<Guid>();

			if (cbFieldList != null)
				fieldIdCol.AddRange(cbFieldList.Where(p => p.Checked == true).Select(c => new Guid(c.ID.Substring(2).Replace("_", "-"))));

			return fieldIdCol;
		}

		protected override void OnPreRender(EventArgs e)
		{
			base.OnPreRender(e);
			if (taxonomyCtrlIdList.Count > 0)
			{
				foreach (TableRow row in tblFields.Rows)
				{
					Control ctrl = row.Controls[1].Controls[0];
					if (taxonomyCtrlIdList.Contains(ctrl.ID))
					{
						// Using the control ID in the key registers each taxonomy script once per
						// control.
						ScriptManager.RegisterStartupScript(this, GetType(),
							  "TaxonomyWebTaggingAjaxIncludeOnce" + ctrl.ID,
							  TaxonomyControlHelper.GetOnLoadScript(ctrl, false), true);
					}
				}
			}
		}
    }
}
