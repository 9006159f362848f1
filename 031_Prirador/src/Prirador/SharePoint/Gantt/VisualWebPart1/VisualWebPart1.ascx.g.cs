using System;
using System.ComponentModel;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint.WebControls;

namespace Prirador.SharePoint.Gantt.VisualWebPart1
{
	public partial class PriradorGantt
	{
		protected ScriptLink ScriptLink1;
		protected ScriptLink ScriptLink2;
		protected ScriptLink ScriptLink3;
		protected ScriptLink ScriptLink4;
		protected ScriptLink ScriptLink5;
		protected HyperLink hlConfigureDataSources;
		protected HyperLink hlConfigureGantts;
		protected Panel pnConfigLinks;
		protected HiddenField ihSelectedGantt;
		protected Panel pnControl;

		public static implicit operator TemplateControl(PriradorGantt target)
		{
			return target == null ? null : target.TemplateControl;
		}

		private ScriptLink BuildScriptLink(string id, string name)
		{
			ScriptLink link = new ScriptLink();
			((Control)link).ID = id;
			link.Name = name;
			link.LoadAfterUI = true;
			link.Localizable = false;
			return link;
		}

		private HyperLink BuildConfigureLink(string id, string text)
		{
			HyperLink link = new HyperLink();
			link.ApplyStyleSheetSkin(this.Page);
			link.ID = id;
			link.Target = "_blank";
			IParserAccessor parser = link;
			parser.AddParsedSubObject(new LiteralControl(text));
			return link;
		}

		private Panel BuildConfigLinksPanel()
		{
			Panel panel = new Panel();
			pnConfigLinks = panel;
			panel.ApplyStyleSheetSkin(this.Page);
			panel.ID = "pnConfigLinks";
			panel.Visible = false;
			IParserAccessor parser = panel;
			parser.AddParsedSubObject(new LiteralControl("\r\n\t"));
			hlConfigureDataSources = BuildConfigureLink("hlConfigureDataSources", "Configure Prirador Gantt data sources");
			parser.AddParsedSubObject(hlConfigureDataSources);
			parser.AddParsedSubObject(new LiteralControl("&nbsp;|&nbsp;"));
			hlConfigureGantts = BuildConfigureLink("hlConfigureGantts", "Configure Prirador Gantts");
			parser.AddParsedSubObject(hlConfigureGantts);
			parser.AddParsedSubObject(new LiteralControl("\r\n"));
			return panel;
		}

		private HiddenField BuildSelectedGanttField()
		{
			HiddenField field = new HiddenField();
			ihSelectedGantt = field;
			field.ID = "ihSelectedGantt";
			return field;
		}

		private Panel BuildControlPanel()
		{
			Panel panel = new Panel();
			pnControl = panel;
			panel.ApplyStyleSheetSkin(this.Page);
			panel.ID = "pnControl";
			IParserAccessor parser = panel;
			parser.AddParsedSubObject(new LiteralControl("\r\n\t<div class=\"hidden\" id=\"divSplash\" style=\"position:absolute; left:0px; top:0px; width:100%; height:100%; z-index:20; background-image:url(/_layouts/15/Images/Prirador.SharePoint.Gantt/splash_bg.gif); background-repeat:repeat;\">\r\n\t</div>\r\n"));
			parser.AddParsedSubObject(BuildConfigLinksPanel());
			parser.AddParsedSubObject(new LiteralControl("\r\n<div ng-app=\"vgApp\" ng-controller=\"vgController\">\r\n\t"));
			parser.AddParsedSubObject(BuildSelectedGanttField());
			parser.AddParsedSubObject(new LiteralControl("\r\n\t<img id=\"imgProgress\" alt=\"\" src=\"/_layouts/15/Images/Prirador.SharePoint.Gantt/gears_anv4.gif\" class=\"progress_hidden\" />\r\n\t<div class=\"editor_container\">\r\n\t<div id=\"efEditor\" class=\"editor hidden\">\r\n\t\t<table class=\"settings_table\" style=\"width:100%; height:100%;\">\r\n\t\t\t<thead>\r\n\t\t\t\t<tr>\r\n\t\t\t\t\t<th colspan=\"2\" class=\"k-header\" style=\"padding:0px;\">{{newTaskAction}} task</th>\r\n\t\t\t\t</tr>\r\n\t\t\t</thead>\r\n\t\t\t<tr>\r\n\t\t\t\t<td colspan=\"2\" style=\"border-bottom:0px;\">\r\n\t\t\t\t\t<div id=\"vMessage\" class=\"error\">\r\n\t\t\t\t\t</div>\r\n\t\t\t\t</td>\r\n\t\t\t</tr>\r\n\t\t\t<tr id=\"efDataSource\">\r\n\t\t\t\t<td>\r\n\t\t\t\t\tData source:\r\n\t\t\t\t</td>\r\n\t\t\t\t<td>\r\n\t\t\t\t\t<select ng-model=\"newTaskDataSource\" ng-options=\"ds as ds.Name for ds in newTaskDataSources\" ng-change=\"OnDataSourceChange()\">\r\n\t\t\t\t\t</select>\r\n\t\t\t\t</td>\r\n\t\t\t</tr>\r\n\t\t\t<tr>\r\n\t\t\t\t<td>\r\n\t\t\t\t\tTask name:\r\n\t\t\t\t</td>\r\n\t\t\t\t<td>\r\n\t\t\t\t\t<input type=\"text\" id=\"efTaskName\" ng-model=\"newTaskTitle\" class=\"noDeleteButton\" />\r\n\t\t\t\t</td>\r\n\t\t\t</tr>\r\n\t\t\t<tr>\r\n\t\t\t\t<td>\r\n\t\t\t\t\tStart date:\r\n\t\t\t\t</td>\r\n\t\t\t\t<td>\r\n\t\t\t\t\t<input type=\"text\" id=\"efStartDate\" ng-model=\"newTaskStartDate\" />\r\n\t\t\t\t</td>\r\n\t\t\t</tr>\r\n\t\t\t<tr>\r\n\t\t\t\t<td>End date:</td>\r\n\t\t\t\t<td>\r\n\t\t\t\t\t<input type=\"text\" id=\"efEndDate\" ng-model=\"newTaskEndDate\" />\r\n\t\t\t\t</td>\r\n\t\t\t</tr>\r\n\t\t\t<tr id=\"efPercentComplete\">\r\n\t\t\t\t<td>\r\n\t\t\t\t\tPercent complete:\r\n\t\t\t\t</td>\r\n\t\t\t\t<td>\r\n\t\t\t\t\t<input type=\"text\" ng-model=\"newTaskPercentComplete\" class=\"noDeleteButton\" />&nbsp;%\r\n\t\t\t\t</td>\r\n\t\t\t</tr>\r\n\t\t\t<tr id=\"efResources\">\r\n\t\t\t\t<td>\r\n\t\t\t\t\tResources:\r\n\t\t\t\t</td>\r\n\t\t\t\t<td>\r\n\t\t\t\t\t<div id=\"efPeoplePicker\"></div>\r\n\t\t\t\t</td>\r\n\t\t\t</tr>\r\n\t\t\t<tr>\r\n\t\t\t\t<td style=\"border-bottom:0px;\">\r\n\t\t\t\t\t<input type=\"button\" value=\"Delete\" class=\"k-button\" id=\"efDelete\" ng-click=\"efOnDeleteClick()\" />\r\n\t\t\t\t</td>\r\n\t\t\t\t<td style=\"text-align:right; border-bottom:0px;\">\r\n\t\t\t\t\t<input type=\"button\" value=\"Save\" class=\"k-button\" id=\"efSave\" ng-click=\"efOnSaveClick()\" />&nbsp;<input type=\"button\" value=\"Cancel\" class=\"k-button\" ng-click=\"efOnCancelClick()\" id=\"efCancel\" />\r\n\t\t\t\t</td>\r\n\t\t\t</tr>\r\n\t\t</table>\r\n\t</div>\r\n\t</div>\r\n\t<div id=\"message\">\r\n\t</div>\r\n\t<div id=\"dHeader\">\r\n\t\t<table style=\"width:100%;\">\r\n\t\t\t<tr>\r\n\t\t\t\t<td style=\"text-align:left; width:40px;\">\r\n\t\t\t\t\t<span class=\"ms-cui-ctl-iconContainer\" unselectable=\"on\">\r\n\t\t\t\t\t\t<span class=\"ms-cui-img-cont-float\" unselectable=\"on\" style=\"width:26px; height:24px;\">\r\n\t\t\t\t\t\t\t<img style=\"left: -125px; top: -30px; cursor:pointer;\" title=\"Move one {{selectedTimeScale}} left\" alt=\"\" src=\"/_layouts/15/Images/Prirador.SharePoint.Gantt/SPOIcons.png\" unselectable=\"on\" ng-click=\"ToTheLeft()\" />\r\n\t\t\t\t\t\t</span>\r\n\t\t\t\t\t</span>\r\n\t\t\t\t\t\r\n\t\t\t\t</td>\r\n\t\t\t\t<td style=\"text-align:left;\">\r\n\t\t\t\t\t{{viewStartDate | date: 'longDate'}}\r\n\t\t\t\t</td>\r\n\t\t\t\t<td style=\"text-align:center;\">\r\n\t\t\t\t\t<input id=\"sdDatePicker\" class=\"noDeleteButton\" />\r\n\t\t\t\t</td>\r\n\t\t\t\t<td style=\"text-align:right;\">\r\n\t\t\t\t\t{{viewEndDate | date: 'longDate'}}\r\n\t\t\t\t</td>\r\n\t\t\t\t<td style=\"text-align:right; width:40px;\">\r\n\t\t\t\t\t\r\n\t\t\t\t\t<span class=\"ms-cui-ctl-iconContainer\" unselectable=\"on\">\r\n\t\t\t\t\t\t<span class=\"ms-cui-img-cont-float\" unselectable=\"on\" style=\"width:26px; height:24px;\">\r\n\t\t\t\t\t\t\t<img style=\"left: -104px; top: -112px; cursor:pointer;\" title=\"Move one {{selectedTimeScale}} right\" alt=\"\" src=\"/_layouts/15/Images/Prirador.SharePoint.Gantt/SPOIcons.png\" unselectable=\"on\" ng-click=\"ToTheRight()\" />\r\n\t\t\t\t\t\t</span>\r\n\t\t\t\t\t</span>\r\n\t\t\t\t</td>\r\n\t\t\t</tr>\r\n\t\t</table>\r\n\t</div>\r\n\t<div id=\"priradorGantt\">\r\n\t</div>\r\n\t<script id=\"headerTemplate\" type=\"text/x-kendo-template\">\r\n\t\t<input id='btRefresh' class='k-button' type='button' value='Refresh' />&nbsp;\t\r\n\t\t<input id='btAddTask' class='k-button' type='button' value='+ Add Task' />\r\n\t\t&nbsp;<input type='button' id='btAddChildTask' class='k-button hidden' value='+ Add Child Task'>\r\n</script>\r\n</div>\r\n"));
			return panel;
		}

		private void BuildControlTree(PriradorGantt control)
		{
			IParserAccessor parser = control;
			ScriptLink1 = BuildScriptLink("ScriptLink1", "clienttemplates.js");
			parser.AddParsedSubObject(ScriptLink1);
			parser.AddParsedSubObject(new LiteralControl("\r\n"));
			ScriptLink2 = BuildScriptLink("ScriptLink2", "clientforms.js");
			parser.AddParsedSubObject(ScriptLink2);
			parser.AddParsedSubObject(new LiteralControl("\r\n"));
			ScriptLink3 = BuildScriptLink("ScriptLink3", "clientpeoplepicker.js");
			parser.AddParsedSubObject(ScriptLink3);
			parser.AddParsedSubObject(new LiteralControl("\r\n"));
			ScriptLink4 = BuildScriptLink("ScriptLink4", "autofill.js");
			parser.AddParsedSubObject(ScriptLink4);
			parser.AddParsedSubObject(new LiteralControl("\r\n"));
			ScriptLink5 = BuildScriptLink("ScriptLink5", "MicrosoftAjax.js");
			parser.AddParsedSubObject(ScriptLink5);
			parser.AddParsedSubObject(new LiteralControl("\r\n\r\n"));
			parser.AddParsedSubObject(BuildControlPanel());
		}

		private void InitializeControl()
		{
			BuildControlTree(this);
			this.Load += new EventHandler(Page_Load);
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		protected virtual object Eval(string expression)
		{
			return DataBinder.Eval(this.Page.GetDataItem(), expression);
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		protected virtual string Eval(string expression, string format)
		{
			return DataBinder.Eval(this.Page.GetDataItem(), expression, format);
		}
	}
}
