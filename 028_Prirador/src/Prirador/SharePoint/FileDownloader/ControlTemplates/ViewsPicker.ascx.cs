/*
 * Shows a SharePoint list's visible views in two client-side select boxes, one for available views
 * and one for chosen views, and carries the chosen view IDs back to the server in a hidden field.
 * The host sets List and SelectedViews. On pre-render the control splits the views between the two
 * boxes and registers a generated script that fills the boxes and wires up the add and remove
 * buttons. Each click moves the highlighted option and rewrites the hidden field as a comma-joined
 * ID list, which the SelectedViews getter splits on the next postback.
 */
using Microsoft.SharePoint;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Prirador.SharePoint.FileDownloader.ControlTemplates
{
	public partial class ViewsPicker : UserControl
	{
		/// <summary>
		/// Each ID is a prefix to which the script appends ClientID, so the markup must carry
		/// elements with the same combined IDs, giving one set per control instance.
		/// </summary>
		private const string SOURCE_ID = "vfd_views_source";
		private const string SELECTED_ID = "vfd_views_selected";
		private const string ADD_BUTTON_ID = "vfd_views_add";
		private const string REMOVE_BUTTON_ID = "vfd_views_remove";

		/// <summary>
		/// This list is filled only through the SelectedViews setter, and OnPreRender uses it, not
		/// the hidden field, to decide which views start in the chosen box.
		/// </summary>
		private List<string> selectedViews = new List<string>();
		private SPList list;

		/// <summary>
		/// Gets or sets the list.
		/// </summary>
		/// <value>
		/// The list.
		/// </value>
		internal SPList List
		{
			get { return this.list; }
			set { this.list = value; }
		}

		/// <summary>
		/// The getter reads the hidden field posted back from the browser, not the in-memory list;
		/// for example "a,,b" yields the two entries a and b because empty pieces are dropped.
		/// </summary>
		internal List<string> SelectedViews
		{
			get
			{
				List<string> retval = new List<string>();
				if (!string.IsNullOrEmpty(vfd_hfViews.Value))
				{
					var views = vfd_hfViews.Value.Split(',');
					foreach (var @field in views)
					{
						if (!string.IsNullOrEmpty(@field))
							retval.Add(@field);
					}
				}

				return retval;
			}

			set
			{
				// A null value is ignored, leaving both the in-memory list and the hidden field as
				// they were.
				if (value != null)
				{
					this.selectedViews = value;

					vfd_hfViews.Value = string.Join(",", this.selectedViews);
				}
			}
		}

		#region [ Overrides ]

		protected override void OnPreRender(EventArgs e)
		{
			base.OnPreRender(e);
			// Without a List no script is registered, so both boxes stay empty and the buttons get
			// no handlers.
			if (list != null)
			{
				var views = list.Views;
				List<ListItem> sourceItems = new List<ListItem>();
				List<ListItem> selectedItems = new List<ListItem>();

				//prepare source and selected list collections:
				foreach (SPView view in views)
				{
					//skip hidden views
					if (view.Hidden)
						continue;

					// View IDs are compared as Guid strings, the same form used as option values,
					// so a view starts as chosen only when its ID text matches exactly.
					if (this.selectedViews.Contains(view.ID.ToString()))
						selectedItems.Add(new ListItem(view.Title, view.ID.ToString()));
					else
						sourceItems.Add(new ListItem(view.Title, view.ID.ToString()));
				}

				//build script
				var script = BuildJSHandlers(sourceItems, selectedItems);

				//add script to the page:
				var page = this.Page;
				var scriptManager = page.ClientScript;

				// The key is the page type plus ClientID, so each picker on the page gets its own
				// block, and a repeat registration in the same request is skipped.
				if (!scriptManager.IsClientScriptBlockRegistered(this.Page.GetType(), this.ClientID))
				{
					scriptManager.RegisterClientScriptBlock(this.Page.GetType(), this.ClientID, script, true);
				}
			}
		}

		#endregion

		#region [ Support methods ]

		/// <summary>
		/// Builds the JS handlers.
		/// </summary>
		/// <param name="sourceItems">The source items.</param>
		/// <param name="selectedItems">The selected items.</param>
		/// <returns></returns>
		private string BuildJSHandlers(List<ListItem> sourceItems, List<ListItem> selectedItems)
		{
			StringBuilder script = new StringBuilder();

			// All handlers live on a private object inside an immediately run function, assigned
			// to a variable named per ClientID so that several pickers don't clash.
			script.Append(string.Format("var VFDFS_{0} = (function () {{", this.ClientID));
			script.Append("var pub = {};");

			//define variables
			script.Append("pub.source =null;");
			script.Append("pub.selected = null;");
			script.Append("pub.addBtn = null;");
			script.Append("pub.removeBtn = null;");

			//handlers:
			script.Append("pub.addClick = function () {");
			// This returns null when no option is highlighted; then nothing moves, but the button
			// states and the hidden field are still refreshed.
			script.Append("var element = pub.removeElementFromSelect(pub.source);");
			script.Append("if (element !== null) {");
			script.Append("pub.addElementToSelect(pub.selected,element);");
			script.Append("}");
			script.Append("pub.removeBtn.disabled = false;");
			script.Append("if (pub.source.options.length === 0) {");
			script.Append("pub.addBtn.disabled = true;");
			script.Append("}");
			script.Append("pub.saveSelected();");
			script.Append("};");

			script.Append("pub.removeClick = function () {");
			script.Append("var element = pub.removeElementFromSelect(pub.selected);");
			script.Append("if (element !== null) {");
			script.Append("pub.addElementToSelect(pub.source, element);");
			script.Append("}");
			script.Append("pub.addBtn.disabled = false;");
			script.Append("if (pub.selected.options.length === 0) {");
			script.Append("pub.removeBtn.disabled = true;");
			script.Append("}");
			script.Append("pub.saveSelected();");
			script.Append("};");

			//helpers method
			script.Append(@"pub.addElementToSelect = function(select, element){");
			script.Append("var option = document.createElement('option');");
			script.Append("option.value = element.value;");
			script.Append("option.text = element.text;");
			script.Append("select.appendChild(option);");
			script.Append("};");

			script.Append(@"pub.removeElementFromSelect = function(select){");
			script.Append("var retval = null;");
			// selectedIndex is -1 when nothing is highlighted; the option's text and value are
			// copied out before the element itself is removed.
			script.Append("if (select.selectedIndex !== -1) {");
			script.Append("var optionToRemove = select.options[select.selectedIndex];");
			script.Append("retval = {");
			script.Append("text: optionToRemove.text,");
			script.Append("value: optionToRemove.value");
			script.Append("};");
			script.Append("if(optionToRemove.remove) {");
			script.Append("optionToRemove.remove();");
			script.Append("} else {");
			script.Append("optionToRemove.removeNode();"); //for IE only
			script.Append("}");
			script.Append("}");
			script.Append("return retval;");
			script.Append("};");

			script.Append("pub.saveSelected = function () {");
			// join() with no argument uses a comma, which matches the Split(',') in the
			// SelectedViews getter.
			script.Append("var values = [], l = pub.selected.options.length;");
			script.Append("for (var i = 0; i < l; i++) {");
			script.Append("values.push(pub.selected.options[i].value);");
			script.Append("}");

			//Save selected views to the HiddenField for later retrieval on server side
			script.Append(string.Format("document.getElementById('{0}').value = values.join();", this.vfd_hfViews.ClientID));

			script.Append("};");


			//binding event:
			script.Append("document.addEventListener('DOMContentLoaded', function () {");

			//get element by ID:
			script.Append(string.Format("pub.source = document.getElementById('{0}');", SOURCE_ID + this.ClientID));
			// Elements are looked up only after DOMContentLoaded, because a registered client
			// script block is emitted before the controls it refers to.
			script.Append(string.Format("pub.selected = document.getElementById('{0}');", SELECTED_ID + this.ClientID));
			script.Append(string.Format("pub.removeBtn = document.getElementById('{0}');", REMOVE_BUTTON_ID + this.ClientID));
			script.Append(string.Format("pub.addBtn = document.getElementById('{0}');", ADD_BUTTON_ID + this.ClientID));

			//setup select
			script.Append(string.Format("pub.addBtn.disabled = {0};", (sourceItems.Count == 0).ToString().ToLower()));
			foreach (var item in sourceItems)
			{
				// The text is assigned as plain option text by addElementToSelect. It is
				// JavaScript-encoded to fit inside the single-quoted literal.
				script.Append(string.Format("pub.addElementToSelect(pub.source, {{ value: '{0}', text: '{1}' }});", HttpUtility.JavaScriptStringEncode(item.Value), HttpUtility.JavaScriptStringEncode(item.Text)));
			}

			// A button starts disabled when the box it takes from is empty; with 2 available and 0
			// chosen views, add starts enabled and remove starts disabled.
			script.Append(string.Format("pub.removeBtn.disabled = {0};", (selectedItems.Count == 0).ToString().ToLower()));
			foreach (var item in selectedItems)
			{
				script.Append(string.Format("pub.addElementToSelect(pub.selected, {{ value: '{0}', text: '{1}' }});", HttpUtility.JavaScriptStringEncode(item.Value), HttpUtility.JavaScriptStringEncode(item.Text)));
			}

			// Click handlers are attached only after both boxes are filled, so the first click
			// already sees the initial options.
			script.Append("pub.addBtn.addEventListener('click', pub.addClick);");
			script.Append("pub.removeBtn.addEventListener('click', pub.removeClick);");

			script.Append("});");

			script.Append("}());");

			return script.ToString();
		}

		#endregion
	}
}
