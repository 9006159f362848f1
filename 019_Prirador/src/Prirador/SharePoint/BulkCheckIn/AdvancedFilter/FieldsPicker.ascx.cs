using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using Prirador.Helpers;
using Microsoft.SharePoint;

namespace Prirador.SharePoint.BulkCheckIn.AdvancedFilter
{
	/// <summary>
	/// Moves list fields between a source drop-down and a selected list box. The selection is kept
	/// as internal names joined by semicolons.
	/// </summary>
	public class FieldsPicker : UserControl
	{
		protected DropDownList ddlSource;
		protected ListBox lbSelected;
		protected Button btnAdd;
		protected Button btnRemove;

		private SPList _List = null;

		internal SPList List
		{
			get
			{
				return _List;
			}

			set
			{
				_List = value;
			}
		}

		protected override void OnInit(EventArgs e)
		{
			base.OnInit(e);
			AddDelegates();
			SetExplanatoryText();
		}

		protected override void OnPreRender(EventArgs e)
		{
			base.OnPreRender(e);
		}

		#region Functionality

		/// <summary>
		/// Set IDes and buttons texts
		/// </summary>
		private void SetExplanatoryText()
		{
			btnAdd.Text = ResourceHelper.GetLocalizedString("Title_FieldsPickerAdd");
			btnRemove.Text = ResourceHelper.GetLocalizedString("Title_FieldsPickerRemove");
		}

		/// <summary>
		/// Add delegates to the buttons
		/// </summary>
		private void AddDelegates()
		{
			btnAdd.Click += btnAdd_Click;
			btnRemove.Click += btnRemove_Click;
		}

		/// <summary>
		/// Add element to one Listbox from another
		/// </summary>
		/// <param name="currentElement">Element that clicked on</param>
		/// <param name="to">Target Listbox</param>
		private void AddAndMarkSelected(ListItem currentElement, ListControl to)
		{
			ListItem lieSelected = to.SelectedItem;
			if (lieSelected != null)
			{
				// The moved item keeps its own Selected flag, so the target's old selection is
				// cleared first to leave a single selected item.
				lieSelected.Selected = false;
			}
			to.Items.Add(currentElement);
		}

		/// <summary>
		///  Handling of element removal from Selected elements
		/// </summary>
		/// <param name="sender">Sender</param>
		/// <param name="e">EventArgs</param>
		private void btnRemove_Click(object sender, EventArgs e)
		{
			ListItem selectedItem = lbSelected.SelectedItem;
			if (selectedItem == null)
				return;
			// The item is moved, not copied, so it appears in only one control at a time.
			lbSelected.Items.Remove(selectedItem);
			AddAndMarkSelected(selectedItem, ddlSource);
		}

		/// <summary>
		/// Handling of element Adding to Selected elements list
		/// </summary>
		/// <param name="sender">Sender</param>
		/// <param name="e">EventArgs</param>

		private void btnAdd_Click(object sender, EventArgs e)
		{
			ListItem selectedItem = ddlSource.SelectedItem;
			if (selectedItem == null)
				return;
			ddlSource.Items.Remove(selectedItem);
			AddAndMarkSelected(selectedItem, lbSelected);
		}

		/// <summary>
		/// Get selected fields from listbox
		/// </summary>
		/// <returns></returns>
		internal string GetSelectedFields()
		{
			if (lbSelected.Items.Count == 0)
				return string.Empty;
			StringBuilder resultContainer = new StringBuilder();
			foreach (ListItem item in lbSelected.Items)
			{
				resultContainer.Append(item.Value);
				resultContainer.Append(";");
			}
			// Drops the trailing semicolon. For example, Title and Created give "Title;Created".
			resultContainer.Remove(resultContainer.Length - 1, 1);
			return resultContainer.ToString();
		}

		/// <summary>
		/// Move fields names to selected fields listbox
		/// </summary>
		/// <param name="fieldsInXml"></param>
		internal void SetSelectedFields(string fieldsInXml)
		{
			lbSelected.Items.Clear();
			if (string.IsNullOrEmpty(fieldsInXml))
				return;
			string[] colFieldsId = fieldsInXml.Split(';');
			if (colFieldsId.Length == 0)
				return;
			// Items are matched by value, the internal name, in ddlSource order rather than saved
			// order. Names not in ddlSource are ignored.
			foreach (ListItem item in ddlSource.Items)
			{
				for (int i = 0; i < colFieldsId.Length; i++)
				{
					if (item.Value.Equals(colFieldsId[i]))
					{
						AddAndMarkSelected(item, lbSelected);
						break;
					}
				}
			}
			// Removal from ddlSource waits until its enumeration has finished, since changing
			// Items during a foreach over them throws.
			foreach (ListItem item in lbSelected.Items)
			{
				ddlSource.Items.Remove(item);
			}
		}

		/// <summary>
		/// Sets the list fields from Libraries Workflow list.
		/// </summary>
		internal void SetListFieldsFromLibrariesWorkflowList()
		{
			if (_List == null)
				return;
			SPFieldCollection cFields = _List.Fields;
			foreach (SPField field in cFields)
			{
				// Skips hidden fields and the ID, FileRef and UniqueId fields.
				if (field.Hidden ||
					field.Title.Equals("ID") ||
					field.InternalName.Equals("FileRef") ||
					field.InternalName.Equals("UniqueId"))
					continue;
				// When a title repeats, the later field shows its internal name so the two entries
				// can be told apart.
				if (ddlSource.Items.FindByText(field.Title) == null)
				{
					ddlSource.Items.Add(new ListItem(field.Title, field.InternalName));
				}
				else
				{
					ddlSource.Items.Add(new ListItem(field.InternalName, field.InternalName));
				}
			}
		}

		/// <summary>
		/// Returns inline JS that need to get data about added and selected fields
		/// </summary>
		/// <returns>Script string</returns>
		internal string GetClientSideVariablesInline()
		{
			StringBuilder resultBuilder = new StringBuilder();

			// Declares one JavaScript variable per control, named by its server ID and holding its
			// ClientID.
			resultBuilder.Append(string.Format("var {0} = \"{1}\";", ddlSource.ID, ddlSource.ClientID));
			resultBuilder.Append(string.Format("var {0} = \"{1}\";", lbSelected.ID, lbSelected.ClientID));
			resultBuilder.Append(string.Format("var {0} = \"{1}\";", btnAdd.ID, btnAdd.ClientID));
			resultBuilder.Append(string.Format("var {0} = \"{1}\";", btnRemove.ID, btnRemove.ClientID));
			return resultBuilder.ToString();
		}

		#endregion
	}
}
