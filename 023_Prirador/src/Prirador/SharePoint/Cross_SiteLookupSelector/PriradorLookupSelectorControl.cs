/*
 * Shows a SharePoint cross-site lookup field. In display mode it writes HTML links to the
 * referenced items in another web; in other modes it loads a single-value or multi-value selector
 * user control and routes Value through it. The child selector is found by an ID built from this
 * control's ID and the field's AllowMultipleValues, so creation and lookup must agree. During
 * prerender a license check runs, and if it fails every child is removed and only the license
 * placeholder stays. jQuery and the stylesheet are then registered.
 */
using System;
using System.Linq;
using System.Text;
using System.Web.UI;
using System.Web.UI.WebControls;

using System.Web;

using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebPartPages;

using Prirador.Licensing.Helpers;
using Prirador.SharePoint.Cross_SiteLookupSelector.FieldTypeCode;
using Prirador.SharePoint.Cross_SiteLookupSelector.Helpers;
using Microsoft.SharePoint.Administration;

namespace Prirador.SharePoint.Cross_SiteLookupSelector
{
    /// <summary>
    /// This control provides the core functionality for the field type after appropriately initialized by one
    /// of the ascx templates used for each different rendering mode.
    /// </summary>
    public class PriradorLookupSelectorControl : FieldTypeCode.FieldLicenseBaseControl
    {
        /// <summary>
        /// Field definition given to the constructor. It supplies AllowMultipleValues, the lookup
        /// web and list IDs, and the extra columns to show.
        /// </summary>
        private PriradorLookupSelector _lookupField;

        /// <summary>
        /// With ID "Lookup1", a multi-value field yields "Lookup1__MultiSelectorControl" and a
        /// single-value field yields "Lookup1__SelectorControl". LoadInputControl and Value both
        /// depend on this.
        /// </summary>
        private string INPUTCONTROL_ID
        {
            get
            {
                if (_lookupField.AllowMultipleValues)
                {
                    return ID + "__MultiSelectorControl";
                }

                return ID + "__SelectorControl";
            }
        }

        /// <summary>
        /// Constructor taking the field object to hook to this control.
        /// </summary>
        /// <param name="c"></param>
        public PriradorLookupSelectorControl(PriradorLookupSelector c)
        {
            _lookupField = c;
        }

        protected override void CreateChildControls()
        {
            // No child controls are built when there is no bound field or at design time.
            if (Field == null || DesignMode)
            {
                return;
            }
            
            if (ControlMode == SPControlMode.Display)
            {
                // Display mode keeps the base template rendering, and RenderLinks appends the link
                // markup into its TemplateContainer.
                base.CreateChildControls();
                RenderLinks();
            }
            else
            {
                // ASP.NET allows one ScriptManager per page, so one with partial rendering is
                // added only when the page has none.
                if (ScriptManager.GetCurrent(Page) == null)
                {
                    ScriptManager ManagerScripts = new ScriptManager();
                    ManagerScripts.ID = "SM";
                    ManagerScripts.EnablePartialRendering = true;
                    Controls.Add(ManagerScripts);
                }

                LoadInputControl();
            }
        }

        protected override void OnPreRender(EventArgs e)
        {
            // License output goes into this placeholder, which is added after the check so it
            // survives Controls.Clear.
            PlaceHolder ph = new PlaceHolder();
            var checkLicense = Prirador.SharePoint.Cross_SiteLookupSelector.FieldTypeCode.FieldLicenseBaseControl.CheckLicense(this, ph);
            if (!checkLicense)
            {
                // When the license check fails, everything built in CreateChildControls is
                // discarded, including the selector and any ScriptManager added there.
                Controls.Clear();
            }
            Controls.Add(ph);
            if (!DesignMode)
            {
                // The shared key "jQuery" registers the script once per page, even when several of
                // these fields are present.
                if (!Page.ClientScript.IsClientScriptIncludeRegistered("jQuery"))
                {
                    Page.ClientScript.RegisterClientScriptInclude("jQuery", "/_layouts/Prirador.Cross-SiteLookupSelector/jquery-1.7.2.js");
                }

                Microsoft.SharePoint.WebControls.CssRegistration.Register(Helpers.Constants.StyleCssPath);
            }

            base.OnPreRender(e);
        }

        #region Properties

        public override object Value
        {
            get
            {
                // EnsureChildControls runs CreateChildControls first, so the selector exists
                // before it is looked up by INPUTCONTROL_ID.
                EnsureChildControls();

                var inputControl = FindControl(INPUTCONTROL_ID) as SelectorBase;
                return inputControl.GetValue();
            }
            set
            {
                EnsureChildControls();

                var inputControl = FindControl(INPUTCONTROL_ID) as SelectorBase;
                // ValueLoaded is cleared before SetValue; LoadInputControl sets it to true when
                // the selector is created.
                inputControl.ValueLoaded = false;
                inputControl.SetValue(value);
            }
        }

        /// <summary>
        /// Returns a template name to use to render the control in display mode.
        /// </summary>
        public override string DisplayTemplateName
        {
            get { return "PriradorCrossSiteSelectorDisplay"; }
            set { base.DisplayTemplateName = value; }
        }

        #endregion

        /// <summary>
        /// Initialize the inner input control with appropriate ascx template, and add it to the control tree. 
        /// </summary>
        private void LoadInputControl()
        {
            // The template path follows AllowMultipleValues, as INPUTCONTROL_ID does, so the
            // loaded control and its ID match.
            string path = _lookupField.AllowMultipleValues ? "~/_controltemplates/Prirador.Cross-SiteLookupSelector/SelectorMulti.ascx"
                                     : "~/_controltemplates/Prirador.Cross-SiteLookupSelector/Selector.ascx";
            SelectorBase control = Page.LoadControl(path) as SelectorBase;
            control.Field = _lookupField;
            control.ID = INPUTCONTROL_ID;
            control.ValueLoaded = true;
            // The selector takes this control's mode and the field definition before it joins the
            // control tree.
            control.ControlMode = ControlMode;
            Controls.Add(control);
        }

        /// <summary>
        /// Removes the Edit Item button from the ribbon in display mode
        /// </summary>
        private void MinimizeMenu()
        {
            // When the page has no ribbon, nothing is trimmed.
            SPRibbon current = SPRibbon.GetCurrent(this.Page);
            if (current != null)
            {
                ((Microsoft.Web.CommandUI.Ribbon) current).TrimById("Ribbon.ListForm.Display.Manage.EditItem");
            }
        }

        /// <summary>
        /// Generate and append a rendered link control for each item in the associated lookup field.
        /// </summary>

        private void RenderLinks()
        {
            MinimizeMenu();

            // A single value is wrapped in a collection so both cases share one loop. A failed
            // multi-value cast leaves null, which stops rendering below.
            var _listConfiguration = new SPFieldLookupValueCollection();

            if (!_lookupField.AllowMultipleValues)
            {
                var val = ListItemFieldValue as SPFieldLookupValue;
                if (val != null)
                    _listConfiguration.Add(val);
            }
            else
            {
                _listConfiguration = ListItemFieldValue as SPFieldLookupValueCollection;
            }

            if (_listConfiguration == null || _listConfiguration.Count == 0)
                return;

            var outputContent = new StringBuilder();

            // Elevation plus a fresh SPSite opened by ID reads the lookup web with the application
            // pool identity, not the current user's rights held by SPContext objects.
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                using (var site = new SPSite(SPContext.Current.Site.ID))
                {
                    using (var web = site.OpenWeb(_lookupField.LookupWebId))
                    {
                        var list = web.Lists[new Guid(_lookupField.LookupList)];
                        // A '#'-separated list of internal field names. For example,
                        // "Title#Status" gives two columns whose values follow the link text, each
                        // preceded by ", ".
                        var moreField = _lookupField.showOtherColumns.Split(new char[]{'#'}, StringSplitOptions.RemoveEmptyEntries);

                        foreach (SPFieldLookupValue lkv in _listConfiguration)
                        {
                            // Entries with LookupId -1 are skipped and produce no link.
                            if (lkv != null && lkv.LookupId != -1)
                            {
                                string url = GetComposedUrl(list, lkv.LookupId);

                                // The URL, the text and the extra values are all HTML-encoded,
                                // because the markup is emitted raw through a LiteralControl.
                                outputContent.AppendFormat("<a href=\"{0}\">{1}", SPHttpUtility.HtmlEncode(url), SPHttpUtility.HtmlEncode(lkv.LookupValue));
                                if (moreField.Length > 0)
                                {
                                    try
                                    {
                                        // Only the listed fields are loaded. If this fails, the
                                        // error is logged and the anchor is still closed below, so
                                        // the markup stays balanced.
                                        var item = list.GetItemByIdSelectedFields(lkv.LookupId, moreField);
                                        foreach (var mf in moreField)
                                        {
                                            var fieldValue = string.Empty;
                                            try
                                            {
                                                // A column that fails to convert is logged and left
                                                // out, and the remaining columns are still appended.
                                                fieldValue = item.Fields.GetFieldByInternalName(mf).GetFieldValueAsText(item[mf]);
                                            }
                                            catch(Exception ex)
                                            {
                                                ErrorLogger.LogError(ex);
                                            }
                                            if (!String.IsNullOrEmpty(fieldValue))
                                            {
                                                outputContent.Append(", " + SPHttpUtility.HtmlEncode(fieldValue));
                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        ErrorLogger.LogError(ex);
                                    }
                                }                                                                                        
                                outputContent.Append("</a><br/>");
                            }
                        }
                    }
                }
            });
            // The markup is added after the elevated block, once the SPSite and SPWeb have been
            // disposed.
            TemplateContainer.Controls.Add(new LiteralControl(outputContent.ToString()));
         }

        private string GetComposedUrl(SPList list, int id)
        {
            // Produces an absolute link from the server root and the server-relative form URL, such as "http://server/sites/a/Lists/X/DispForm.aspx?ID=7".
            return list.ParentWeb.Site.MakeFullUrl(list.DefaultDisplayFormUrl + "?ID=" + id);
        }
    }
}
