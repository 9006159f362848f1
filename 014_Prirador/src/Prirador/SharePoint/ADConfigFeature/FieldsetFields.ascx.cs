/*
 * A SharePoint user control for managing three grids: the fields of the default fieldset, the list
 * of fieldsets, and the field formats, each format having a name, a comment and a regular
 * expression. On the first load it binds all three grids from FieldDefinitionManager and records
 * that in ViewState, so postbacks rely on the grids' saved state and skip rebinding. After that,
 * each grid command or button click calls FieldDefinitionManager and then rebinds only the grids
 * that change. Handlers are wired in Page_Init, and header texts, link URLs and button images are
 * set on every load.
 */
using System;
using System.Data;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.DirectoryServices;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebPartPages;

namespace Prirador.SharePoint.ADConfigFeature
{
	public class FieldsetFields : UserControl
	{
		protected DataGrid dgFieldsetFields;
		protected DataGrid dgFieldSets;
		protected DataGrid dgFieldFormats;
		protected TextBox tbNewFieldset;
		protected HyperLink hlAddFieldset;
		protected LinkButton lbNewFieldFormat;
		protected ImageButton imbCancel;
		protected ImageButton imbNewFieldset;
		protected HtmlGenericControl spanLink;
		protected HtmlGenericControl spanInput;

		/// <summary>
		/// Kept in ViewState so it survives postbacks. A missing entry reads as false, which makes
		/// the first request do the full bind.
		/// </summary>
		public bool IsBound
		{
			get
			{
				if (ViewState["IsBound"] != null && (bool)ViewState["IsBound"])
				{
					return true;
				}
				else
				{
					return false;
				}
			}
			set
			{
				ViewState["IsBound"] = true;
			}
		}

		/// <summary>
		/// Runs on every request. Column indexes 0–3 and 0 must match the column order declared in
		/// the markup.
		/// </summary>
		protected void ApplyLocalization()
		{
			dgFieldsetFields.Columns[0].HeaderText = ADConfigResources.DisplayedName;
			dgFieldsetFields.Columns[1].HeaderText = ADConfigResources.ADName;
			dgFieldsetFields.Columns[2].HeaderText = ADConfigResources.TabNameColumn;
			dgFieldsetFields.Columns[3].HeaderText = ADConfigResources.SortingOrder;
			dgFieldSets.Columns[0].HeaderText = ADConfigResources.FieldsetTitle;
			hlAddFieldset.Text = ADConfigResources.AddField;
			SPWeb root = SPContext.Current.Site.RootWeb;
			hlAddFieldset.NavigateUrl = SPContext.Current.Site.Url + "/_layouts/15/ADConfigFeature/FieldEdit.aspx?FieldSet=" + ADConfigResources.DefaultFieldsetName;
			imbCancel.Attributes.Add("title", ADConfigResources.Cancel);
			imbCancel.ToolTip = ADConfigResources.Cancel;
			imbCancel.ImageUrl = root.Url + "/_layouts/15/images/ADConfigFeature/cancel.gif";
			imbNewFieldset.Attributes.Add("title", ADConfigResources.Save);
			imbNewFieldset.ToolTip = ADConfigResources.Save;
			imbNewFieldset.ImageUrl = root.Url + "/_layouts/15/images/ADConfigFeature/plus.png";
		}


		/// <summary>
		/// The three grids are bound only on the first request. Postbacks reuse the grids'
		/// ViewState, which keeps edit rows and command arguments intact until a handler rebinds.
		/// </summary>
		protected void Page_Load(object sender, EventArgs e)
		{
			if (!IsBound)
			{
				bindFields();
				bindFieldSets();
				bindFieldFormats();
				IsBound = true;
			}
			ApplyLocalization();
		}

		#region Page Events

		/// <summary>
		/// Handlers are attached again on each request because delegates are not persisted.
		/// Attaching them in init ensures they exist before the postback events are raised.
		/// </summary>
		protected void Page_Init(object sender, EventArgs e)
		{
			dgFieldsetFields.ItemCommand += new DataGridCommandEventHandler(dgFieldsetFields_ItemCommand);
			dgFieldSets.ItemCommand += new DataGridCommandEventHandler(dgFieldSets_ItemCommand);
			imbNewFieldset.Click += new ImageClickEventHandler(imbNewFieldset_Click);
			dgFieldFormats.ItemCommand += new DataGridCommandEventHandler(dgFieldFormats_ItemCommand);
			lbNewFieldFormat.Click += new EventHandler(lbNewFieldFormat_Click);
		}

		/// <summary>
		/// Shows a blank editable row for a new format. For example, with 3 stored formats the new
		/// row gets index 3, and EditItemIndex becomes 4-1=3. Its ID of -1 tells the Save command
		/// to insert rather than update.
		/// </summary>
		void lbNewFieldFormat_Click(object sender, EventArgs e)
		{
			DataTable dt = FieldDefinitionManager.GetFieldListTable((false));
			DataRow dr = dt.NewRow();
			dr["ID"] = -1;
			dr["Title"] = "";
			dr["FieldFormatComment"] = "";
			dr["FieldFormatRegEx"] = "";
			dt.Rows.Add(dr);
			dt.AcceptChanges();
			dgFieldFormats.EditItemIndex = dt.Rows.Count - 1;
			dgFieldFormats.DataSource = dt;
			dgFieldFormats.DataBind();

		}

		void dgFieldFormats_ItemCommand(object source, DataGridCommandEventArgs e)
		{
			// CommandArgument holds the format's ID. A value that is not an integer makes
			// int.Parse throw.
			if(e.CommandName == "Delete")
			{
				FieldDefinitionManager.DeleteFieldFormat(int.Parse(e.CommandArgument.ToString()));
				bindFieldFormats();
			}
			if (e.CommandName == "Edit")
			{
				dgFieldFormats.EditItemIndex = e.Item.ItemIndex;
				bindFieldFormats();
			}
			if (e.CommandName == "Save")
			{
				TextBox tbffName= e.Item.FindControl("tbffName") as TextBox;
				TextBox tbffComment = e.Item.FindControl("tbffComment") as TextBox;
				TextBox tbffRegEx = e.Item.FindControl("tbffRegEx") as TextBox;
				if(tbffName != null && tbffComment != null && tbffRegEx != null)
				{
					// A blank name or regex returns early, so the row stays in edit mode and
					// nothing is saved. The comment may be empty.
					if(tbffName.Text.Trim().Length ==0 || tbffRegEx.Text.Trim().Length == 0)
					{
						return;
					}
					if(e.CommandArgument.ToString() == "-1")
					{
						FieldDefinitionManager.AddFieldFormat(tbffName.Text.Trim(), tbffComment.Text.Trim(), tbffRegEx.Text.Trim());
					}
					else
					{
						FieldDefinitionManager.UpdateFieldFormat(int.Parse(e.CommandArgument.ToString()), tbffName.Text.Trim(), tbffComment.Text.Trim(), tbffRegEx.Text.Trim());
					}
				}
				// Edit mode is left even when the edit textboxes are not found.
				dgFieldFormats.EditItemIndex = -1;
				bindFieldFormats();
			}
			if (e.CommandName == "Cancel")
			{
				dgFieldFormats.EditItemIndex = -1;
				bindFieldFormats();
			}

		}
		void imbNewFieldset_Click(object sender, ImageClickEventArgs e)
		{
			// Names that are empty or only whitespace are ignored. A valid name is trimmed and
			// passed to AttachUnassignedFields, and the textbox is then cleared.
			if (tbNewFieldset.Text.Trim().Length > 0)
			{
				FieldDefinitionManager.AttachUnassignedFields(tbNewFieldset.Text.Trim());
				tbNewFieldset.Text = "";
				bindFieldSets();
			}
		}

		void dgFieldSets_ItemCommand(object source, DataGridCommandEventArgs e)
		{
			if (e.CommandName == "Delete")
			{
				// The fieldset is deleted by the string key carried in CommandArgument.
				FieldDefinitionManager.DeleteFieldSet(e.CommandArgument.ToString());
				bindFieldSets();
			}
		}

		void dgFieldsetFields_ItemCommand(object source, DataGridCommandEventArgs e)
		{

			if (e.CommandName == "Edit")
			{
				string rootUrl = SPContext.Current.Site.RootWeb.Url;
				// Redirecting with endResponse true ends the request here, so the Delete check
				// below never runs for an Edit command.
				Response.Redirect(SPContext.Current.Site.Url + "/_layouts/15/ADConfigFeature/FieldEdit.aspx?FieldSet=" + ADConfigResources.DefaultFieldsetName + "&ID=" + e.CommandArgument.ToString(), true);
			}
			if (e.CommandName == "Delete")
			{
				// Both grids are rebound so each reflects the deletion.
				FieldDefinitionManager.DeleteFieldById(int.Parse(e.CommandArgument.ToString()));
				bindFields();
				bindFieldSets();
			}
		}
		#endregion
		#region Data Binding

		protected void bindFields()
		{
			// Rows are adjusted in memory before binding, and nothing is written back.
			DataTable dt = FieldDefinitionManager.GetFieldDefinitions(ADConfigResources.DefaultFieldsetName);
			if (dt != null && dt.Rows.Count > 0)
			{
				foreach (DataRow dr in dt.Rows)
				{
					// Flags stored as the localized Yes text become booleans for the grid. Any
					// other text, including an empty value, becomes false.
					if (dr["AllowEmptyValues"].ToString() == ADConfigResources.Yes)
						dr["AllowEmptyValues"] = true;
					else
						dr["AllowEmptyValues"] = false;
					if (dr["AllowMultipleValues"].ToString() == ADConfigResources.Yes)
						dr["AllowMultipleValues"] = true;
					else
						dr["AllowMultipleValues"] = false;
					if (dr["IsLookup"].ToString() == ADConfigResources.Yes)
						dr["IsLookup"] = true;
					else
						dr["IsLookup"] = false;

					// Only the four known tab names are replaced by localized text. Any other tab
					// name is shown unchanged.
					if (dr["TabName"] != null)
					{
						switch (dr["TabName"].ToString())
						{
							case "General":
								dr["TabName"] = LicenseHelper.GetLocalizedResource("General");
								break;
							case "Organization":
								dr["TabName"] = LicenseHelper.GetLocalizedResource("Organization");
								break;
							case "About Me":
								dr["TabName"] = LicenseHelper.GetLocalizedResource("AboutMe");
								break;
							case "Contact Information":
								dr["TabName"] = LicenseHelper.GetLocalizedResource("ContactInformation");
								break;
						}
					}
				}
				// Marks the edited rows unchanged so the table holds no pending modifications.
				dt.AcceptChanges();

			}
			dgFieldsetFields.DataSource = dt;
			dgFieldsetFields.DataBind();
			foreach (DataGridItem item in dgFieldsetFields.Items)
			{
				ImageButton imbDelete = item.FindControl("imbDelete") as ImageButton;
				if (imbDelete != null)
				{
					// The delete button runs a browser confirm first. Choosing Cancel returns
					// false, which stops the postback.
					imbDelete.OnClientClick = "return confirm('" + ADConfigResources.DeleteFieldConfirmation + "');";
				}
			}
			
		}

		protected override void OnInit(EventArgs e)
		{
			base.OnInit(e);
			// Runs during init, before Page_Load binds or localizes anything.
			LicenseHelper.SetCurrentLocalization(new string[] { "1033.English" });
		}

		protected void bindFieldSets()
		{
			// Skips binding when the grid control is not present.
			if (dgFieldSets != null)
			{
				dgFieldSets.DataSource = FieldDefinitionManager.GetFieldSetUids(false);
				dgFieldSets.DataBind();
				foreach (DataGridItem item in dgFieldSets.Items)
				{
					ImageButton imbDelete = item.FindControl("imbDelete") as ImageButton;
					if (imbDelete != null)
					{
						imbDelete.OnClientClick = "return confirm('" + ADConfigResources.DeleteFieldSetConfirmation + "');";
					}
				}
			}
		}
		protected void bindFieldFormats()
		{
			dgFieldFormats.DataSource = FieldDefinitionManager.GetFieldListTable((false));
			dgFieldFormats.DataBind();
		}
		#endregion
	}
}
