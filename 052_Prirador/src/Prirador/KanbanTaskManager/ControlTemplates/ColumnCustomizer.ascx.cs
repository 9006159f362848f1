/*
 * Lets a user arrange board columns in a ListView. Each row holds a title, a display checkbox, a
 * WIP limit box and a position dropdown. On every load, PopulatePage builds the rows from saved
 * XML in ColumnSetting, or from the options of ChoiceField when that XML is empty; if neither is
 * set, a red prompt replaces the list. GetColumnSetting later reads the rows back and serializes
 * them into ColumnSetting. The owner therefore sets ChoiceField or ColumnSetting before load and
 * reads ColumnSetting only after GetColumnSetting returns true.
 */
using System;
using System.Linq;
using System.Text;
using Prirador.KanbanTaskManager.Helpers;
using Microsoft.SharePoint;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Prirador.KanbanTaskManager.ControlTemplates
{
    public class ColumnCustomizer : UserControl
    {
        #region Fields

        protected ListView lvFields;

        protected Label lblMessage;

        #endregion Fields

        #region Properties

        #region Public Properties

        public SPFieldChoice ChoiceField { get; set; }

        /// <summary>
        /// Empty means no saved layout, which makes PopulatePage build rows from ChoiceField
        /// instead.
        /// </summary>
        public string ColumnSetting { get; set; } = string.Empty;

        #endregion Public Properties

        #endregion Properties

        #region Public Methods

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            this.InitializeEvents();
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            PopulatePage();
        }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            ScriptManager.RegisterClientScriptInclude(this, this.GetType(), "columnCustomizerScript",
               this.ResolveClientUrl("/_layouts/Prirador.KanbanTaskManager/scripts/js/columnCustomizer.js"));
            ScriptManager.RegisterClientScriptBlock(this, this.GetType(), "columnCustomizerUpdatePanelScript", RegisterEndRequestRefreshHanlder(), true);
        }

        #endregion Public Methods

        #region Private Methods

        private string RegisterEndRequestRefreshHanlder()
        {
            //This JavaScript is added so that when a page update event occurs javascript declared in the EndRequest handler also renders.
            StringBuilder csBuilder = new StringBuilder();
            // The variable and handler names carry the control's ID so each instance gets distinct
            // JavaScript identifiers; for example, ID ccFields yields myPrmccFields and
            // EndRequestccFields.
            string prmName = "myPrm" + this.ID;
            csBuilder.Append(string.Format("var {0} = Sys.WebForms.PageRequestManager.getInstance();", prmName));
            csBuilder.Append(string.Format("{0}.add_endRequest(EndRequest{1});", prmName, this.ID));
            csBuilder.Append(string.Format("function EndRequest{0}(sender, args)", ID));
            csBuilder.Append("{");
            csBuilder.Append("checkJquery();");
            csBuilder.Append("}");
            return csBuilder.ToString();
        }

        private void InitializeEvents()
        {
        }

        private void BindDataByColumnConfig()
        {
            // Malformed XML makes the deserializer throw out of this method, since nothing here
            // catches it.
            Columns cols = CustomXmlSerializer.DeserializeXmlToObject<Columns>(ColumnSetting);
            if (cols != null)
            {
                lvFields.DataSource = cols;
                lvFields.DataBind();
                // Positions are bound after DataBind because the dropdowns exist only once the
                // ListView has created its items.
                BindPosition(cols, cols.Count);
            }
        }

        private void BindDataByChoiceField()
        {
            Columns cols = new Columns();

            int count = ChoiceField.Choices.Count;

            for (int i = 0; i < count; i++)
            {
                // Index is one-based, so choices A, B, C become columns 1, 2, 3, all shown and
                // with a WIP limit of 0.
                Column c = new Column
                {
                    Title = ChoiceField.Choices[i],
                    Index = i + 1,
                    Display = true
                };

                cols.Add(c);
            }

            lvFields.DataSource = cols;
            lvFields.DataBind();
            BindPosition(cols, count);
        }

        /// <summary>
        /// Fills each row's position dropdown with the values 1 to count and preselects the row's
        /// own Index. For three columns where row 0 has Index 2, that row's list is 1, 2, 3 with 2
        /// selected. If an Index falls outside 1 to count, no item is marked selected.
        /// </summary>
        private void BindPosition(Columns cols, int count)
        {
            for (int i = 0; i < count; i++)
            {
                // Rows without a position dropdown are skipped rather than failing.
                DropDownList ddlPosition = lvFields.Items[i].FindControl("ddlPosition") as DropDownList;
                if (ddlPosition != null)
                {
                    for (int j = 1; j <= count; j++)
                    {
                        ListItem li = new ListItem(j.ToString(), j.ToString());
                        int index = cols[i].Index;
                        if (index == j)
                        {
                            // Earlier selections are cleared before the match is marked, because a
                            // DropDownList cannot render more than one selected item.
                            ddlPosition.ClearSelection();
                            li.Selected = true;
                        }
                        ddlPosition.Items.Add(li);
                    }
                }
            }
        }

        /// <summary>
        /// Saved XML takes precedence: when ColumnSetting is non-empty, the choice field is ignored
        /// even if it is set. The message label is hidden again whenever rows are bound.
        /// </summary>
        internal void PopulatePage()
        {
            SPFieldChoice fD = ChoiceField;
            bool isColumnSettingEmpty = string.IsNullOrEmpty(ColumnSetting);

            if (fD != null || !isColumnSettingEmpty)
            {
                if (isColumnSettingEmpty)
                {
                    BindDataByChoiceField();
                }
                else
                {
                    BindDataByColumnConfig();
                }

                lvFields.Visible = true;
            }
            else
            {
                lvFields.Visible = false;
                lblMessage.Visible = true;
                lblMessage.ForeColor = System.Drawing.Color.Red;
                lblMessage.Text = "Please select choice field";
                return;
            }

            lblMessage.Visible = false;
        }

        /// <summary>
        /// Rebuilds the columns in row order. Position comes from each row's dropdown, and a blank
        /// WIP limit is read as 0. Returns false and leaves ColumnSetting unchanged when there are
        /// no rows, when no column is marked for display, or when serialization fails. A
        /// non-numeric WIP limit makes int.Parse throw instead of returning false.
        /// </summary>
        internal bool GetColumnSetting()
        {
            Columns cols = new Columns();
            if (lvFields.Items.Count == 0)
            {
                return false;
            }

            foreach (ListViewDataItem item in lvFields.Items)
            {
                CheckBox cbDisplay = item.FindControl("cbDisplay") as CheckBox;
                Label lblTitle = item.FindControl("lblTitle") as Label;
                TextBox wipLimit = item.FindControl("wipLimit") as TextBox;
                DropDownList ddlPosition = item.FindControl("ddlPosition") as DropDownList;
                cols.Add(
                    new Column
                    {
                        Title = lblTitle.Text,
                        Display = cbDisplay.Checked,
                        WipLimit = int.Parse(string.IsNullOrEmpty(wipLimit.Text) ? "0" : wipLimit.Text),
                        Index = int.Parse(ddlPosition.SelectedValue)
                    }
                );
            }

            // At least one visible column is required for the layout to be accepted.
            if (cols.Where(c => c.Display).ToList().Count == 0)
            {
                return false;
            }

            try
            {
                ColumnSetting = CustomXmlSerializer.SerializeObjectToXmlString(cols);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        #endregion Private Methods
    }
}
