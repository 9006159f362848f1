/*
 * A tool pane part that edits the data source settings of the selected GridWebPart through a user
 * control loaded from the control templates folder. OnInit registers the instance in Page.Items so
 * that GetCurrent can find it later in the request. CreateChildControls loads the template under
 * the ID DataSourceSettings and seeds it from the web part. ApplyChanges finds the template by
 * that ID, resets the grid's stored state, writes new paging and sort defaults, and copies the
 * source settings back onto the part. Failures in apply and sync are traced and rethrown.
 */
namespace Prirador.SharePoint.GridView
{
    using System;
    using System.Web;
    using System.Web.UI;
    using Microsoft.SharePoint.Security;
    using Microsoft.SharePoint;
    using Prirador.SharePoint.GridView.Templates;
    using Microsoft.SharePoint.WebPartPages;

    /// <summary>
    /// Gridview tool pane class.
    /// </summary>
    public class ToolpartSourceSettings : ToolPart
    {
        /// <summary>
        /// Set in OnInit, but the other methods read the selected web part again instead of using
        /// this field.
        /// </summary>
        public GridWebPart gridWebPart;

        public ToolpartSourceSettings()
            : base()
        {
            this.UseDefaultStyles = true;
            this.AllowMinimize = true;
        }

        protected override void OnInit(EventArgs e)
        {
            // Any failure here, such as the selected part not being a GridWebPart, is swallowed,
            // which leaves the field null and the instance unregistered.
            try
            {
                gridWebPart = (GridWebPart)ParentToolPane.SelectedWebPart;
                // Only the first instance created in a request is registered, so GetCurrent
                // returns that one.
                if (Page.Items[typeof(ToolpartSourceSettings)] == null)
                {
                    Page.Items.Add(typeof(ToolpartSourceSettings), this);
                }
            }
            catch (Exception)
            {
            }
        }

        protected override void CreateChildControls()
        {
            base.CreateChildControls();
            GridWebPart gridWebPart = (GridWebPart)this.ParentToolPane.SelectedWebPart;
            // The path is built from this class's namespace, so the .ascx must be deployed in a
            // control templates folder named after it.
            var toolpartSourceSettingsControl = (ToolpartSourceSettingsTemplate)Page.LoadControl(string.Format("~/_controltemplates/{0}/ToolpartSourceSettings.ascx", typeof(ToolpartSourceSettings).Namespace));

            // ApplyChanges looks the control up by this ID, so the two must match.
            toolpartSourceSettingsControl.ID = "DataSourceSettings";
            toolpartSourceSettingsControl.WebPartId = gridWebPart.ID;

            toolpartSourceSettingsControl.IsBlank = gridWebPart.IsBlank;

            Controls.Add(toolpartSourceSettingsControl);
        }

        /// <summary>
        /// Returns null when no instance was registered in this request's Page.Items.
        /// </summary>
        public static ToolpartSourceSettings GetCurrent(Page page)
        {
            if (page.Items[typeof(ToolpartSourceSettings)] != null)
            {
                return page.Items[typeof(ToolpartSourceSettings)] as ToolpartSourceSettings;
            }
            return null;
        }

        public override void ApplyChanges()
        {
            try
            {
                GridWebPart gridWebPart = (GridWebPart)this.ParentToolPane.SelectedWebPart;

                if (gridWebPart == null)
                {
                    throw new ArgumentNullException("wp1");
                }

                ToolpartSourceSettingsTemplate toolpartSourceSettingsControl = (this.FindControl("DataSourceSettings") as ToolpartSourceSettingsTemplate);
                if (toolpartSourceSettingsControl == null)
                {
                    throw new ArgumentNullException("source");
                }

                gridWebPart.IsBlank = toolpartSourceSettingsControl.GetIsBlank();

                // The grid's stored state is cleared first. Each default whose template field is
                // not empty is then deleted and written again, under the part ID plus a fixed
                // suffix; an empty field skips the write.
                StateManagerProvider.ClearState(SPContext.Current.Web, gridWebPart.ID);
                if (!string.IsNullOrEmpty(toolpartSourceSettingsControl.DefaultPaging))
                {
                    StateManagerProvider.DeleteState(SPContext.Current.Web, gridWebPart.ID + "Default");
                    StateManagerProvider.SetState(SPContext.Current.Web, gridWebPart.ID + "Default", toolpartSourceSettingsControl.DefaultPaging);
                }
                if (!string.IsNullOrEmpty(toolpartSourceSettingsControl.DefaultOrderBy))
                {
                    StateManagerProvider.DeleteState(SPContext.Current.Web, gridWebPart.ID + "DefaultfieldN");
                    StateManagerProvider.SetState(SPContext.Current.Web, gridWebPart.ID + "DefaultfieldN", toolpartSourceSettingsControl.DefaultOrderBy);
                }
                if (!string.IsNullOrEmpty(toolpartSourceSettingsControl.DefaultAscending))
                {
                    StateManagerProvider.DeleteState(SPContext.Current.Web, gridWebPart.ID + "DefaultSort");
                    StateManagerProvider.SetState(SPContext.Current.Web, gridWebPart.ID + "DefaultSort", toolpartSourceSettingsControl.DefaultAscending);
                }
                // The source settings are copied in full on every apply, whether or not the user
                // changed them.
                gridWebPart.VisibleFields = toolpartSourceSettingsControl.ListVisibleItems;
                gridWebPart.DataSourceType = toolpartSourceSettingsControl.DataSourceType;
                gridWebPart.ListName = toolpartSourceSettingsControl.ListName;
                gridWebPart.SiteName = toolpartSourceSettingsControl.SiteName;
                gridWebPart.SqlDatabaseName = toolpartSourceSettingsControl.SqlDatabaseName;
                gridWebPart.SqlPassword = toolpartSourceSettingsControl.SqlPassword;
                gridWebPart.SqlServerName = toolpartSourceSettingsControl.SqlServerName;
                gridWebPart.SqlTableName = toolpartSourceSettingsControl.SqlTableName;
                gridWebPart.SqlUserName = toolpartSourceSettingsControl.SqlUserName;
                gridWebPart.SqlWindowsAuthentication = toolpartSourceSettingsControl.SqlWindowsAuthentication;

                // The base call runs only after every property has been copied.
                base.ApplyChanges();
            }
            catch (Exception exception)
            {
                // The exception is written to the trace and rethrown, so the tool pane still sees
                // the failure.
                Prirador.Licensing.Helpers.PriradorTraceProvider.WriteLicensingTrace(exception.ToString());
                throw;
            }
        }

        public override void SyncChanges()
        {
            try
            {
                GridWebPart gridWebPart = (GridWebPart)this.ParentToolPane.SelectedWebPart;
                // Sync only refreshes the grid; nothing is read back into the template here.
                gridWebPart.Refresh();
            }
            catch (Exception exception)
            {
                Prirador.Licensing.Helpers.PriradorTraceProvider.WriteLicensingTrace(exception.ToString());
                throw;
            }
        }

        /// <summary>
        /// Nothing is undone on cancel; values already applied stay on the part.
        /// </summary>
        public override void CancelChanges()
        {
        }



    }


}
