/*
 * Shows a date-only condition value as a clickable text label with a hidden SharePoint date picker
 * behind it. Clicking the label hides it and shows the picker. A picked date is stored in
 * ViewState through Value and bubbled to parent controls. BindData seeds the date from a filter
 * node, and OnPreRender copies the stored date into the label.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;

using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using System.Web.UI.HtmlControls;

namespace Prirador.SharePoint.FilterExpression
{
   internal class DateOnlyField : WebControl, IConditionValue
   {
      protected HtmlGenericControl divContainer;
      protected HtmlGenericControl divTextContainer;
      protected DateTimeControl dtControl;
      protected Label lblText;

      protected override void CreateChildControls()
      {
         divContainer = new HtmlGenericControl("div");
         divTextContainer = new HtmlGenericControl("div");
         dtControl = new DateTimeControl();
         lblText = new Label();

         dtControl.ID = ID + "_dtControl";
         dtControl.DateOnly = true;
         dtControl.AutoPostBack = false;

         divContainer.ID = ID + "_divContainer";
         divTextContainer.ID = ID + "_divTextContainer";

         lblText.ID = ID + "_lblText";

         // The picker container is added before the label container, so it renders just before it;
         // the label's click script depends on that order.
         divContainer.Controls.Add(dtControl);
         divTextContainer.Controls.Add(lblText);

         divContainer.Attributes.Add("class", "innerInline");

         divContainer.Style.Add(HtmlTextWriterStyle.WhiteSpace, "nowrap");

         divTextContainer.Style.Add(HtmlTextWriterStyle.Display, "inline");

         divContainer.Style.Add(HtmlTextWriterStyle.Display, "none");

         lblText.CssClass = "dropLabel";
         lblText.Style.Add(HtmlTextWriterStyle.Width, "30%");

         // Clicking the label shows its previous sibling, the picker container, and hides itself,
         // all in the browser with no postback.
         divTextContainer.Attributes.Add("onclick", "this.previousSibling.style.display = 'inline'; this.style.display = 'none';");

         Controls.Add(divContainer);
         Controls.Add(divTextContainer);

         // This reads Page, so child controls can only be built once the control sits on a page;
         // the reference is built without registering for event validation.
         Attributes.Add("onclick", string.Format("onfocusDefaultHandler(this, \"{0}\")", Page.ClientScript.GetPostBackEventReference(dtControl, string.Empty, false)));
         Attributes.Add("class", "dropLabel");
      }

      protected override void OnLoad(EventArgs e)
      {
         EnsureChildControls();

         // EnsureChildControls guarantees dtControl exists before the handler is attached.
         dtControl.DateChanged += new EventHandler(DateTimeField_DateChanged);
      }

      protected override void OnPreRender(EventArgs e)
      {
         // This is skipped while Value is null, because getStringFromValue would fail casting null
         // to DateTime.
         if (Value != null)
         {
            lblText.Text = getStringFromValue();
         }
         base.OnPreRender(e);
      }

      private string getStringFromValue(DateTime value)
      {
         // Only the date part is kept, in the current culture's short pattern.
         return string.Format("{0}"
            , value.ToShortDateString()
            );

      }

      private string getStringFromValue()
      {
         // Callers must make sure Value holds a DateTime first; a null value throws on the cast.
         return getStringFromValue((DateTime)Value);
      }


      #region IConditionValue Members

      private void DateTimeField_DateChanged(object sender, EventArgs e)
      {
         Value = dtControl.SelectedDate;

         RaiseBubbleEvent(this, e);
      }

      public void BindData(string expressionPlace, string expressionKey, FilterExpressionNode node, ConditionElement condition)
      {
         EnsureChildControls();

         // With no date on the node or in ViewState the current date is used; otherwise the node's
         // date is taken, or the date already held when the node has none.
         if (Value == null && node.Value == null)
         {
            dtControl.SelectedDate = DateTime.Now;
            lblText.Text = getStringFromValue(DateTime.Now);
            Value = DateTime.Now;
         }
         else
         {
            // A node date overrides any held date; the ViewState date stays only when the node has
            // none.
            Value = (DateTime)(node.Value ?? Value);
            dtControl.ClearSelection();
            dtControl.SelectedDate = (DateTime)Value;
            lblText.Text = getStringFromValue();
         }

      }

      public object Value
      {
         // The date is kept in ViewState so it survives postbacks; it stays null until BindData or
         // a date change sets it.
         get { return ViewState["_Value"]; }
         set { ViewState["_Value"] = value; }
      }


      #endregion
   }
}
