/*
 * Fills the controls of a calendar data tool part with the choices for each kind of data source.
 * For SharePoint these are sites, lists, views and user columns. For SQL Server they are
 * databases, tables and columns. Remote lists go through SPWSDataSource, external entities through
 * the BDC metadata catalog, and Exchange, Google and SalesForce get fixed column names. The
 * loaders form a chain: site dropdown, then lists, then views, then fields, each reading what the
 * previous step left selected, so they must run in that order. Panel visibility (pnSelectSite,
 * pnSiteCollectionTextBox and the per-source panels) decides which control each step reads its
 * input from. SharePoint reads run under SPSecurity.RunWithElevatedPrivileges, and the public Get*
 * methods return small DataTables with ID/Title or ID/Name columns for other callers.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Microsoft.BusinessData.Infrastructure;
using Microsoft.BusinessData.MetadataModel;
using Microsoft.BusinessData.MetadataModel.Collections;
using Microsoft.SharePoint;
using Microsoft.SharePoint.BusinessData.SharedService;
using Microsoft.SharePoint.WebControls;
using Prirador.SharePoint.Calendar.Spfx;
using Microsoft.SharePoint.Administration;
using System.Linq;

namespace Prirador.SharePoint.Calendar.Templates
{
    public partial class CalendarDataToolPartTemplate : CalendarToolPartTemplateBase
    {
        #region Databind

        /// <summary>
        /// Rebuilds the filter-type radio list from three fixed entries, so the selected value of
        /// rbFiltersType is always "0", "1" or "2". Clearing first keeps a second call on the same
        /// request or postback from doubling the items.
        /// </summary>
        private void LoadFiltersTypeOptions()
        {
            rbFiltersType.Items.Clear();

            rbFiltersType.Items.Add( new System.Web.UI.WebControls.ListItem( "None", "0" ) );
            rbFiltersType.Items.Add( new System.Web.UI.WebControls.ListItem( "List View", "1" ) );
            rbFiltersType.Items.Add( new System.Web.UI.WebControls.ListItem( "Advanced", "2" ) );
        }

        /// <summary>
        /// Lists the internal names of the visible, person-type columns of the selected list so one
        /// can be picked as a user filter. The site collection URL comes from the dropdown when it
        /// is shown and from the text box otherwise, the same switch that BindSiteDropDown
        /// controls.
        /// </summary>
        private void LoadUserFilterColumns()
        {
            string siteCollectionUrl = ddlSelectSiteCollection.Visible 
                ? ddlSelectSiteCollection.SelectedValue 
                : tbSiteCollection.Text.Trim();
            
            string siteId = ddSelectSite.SelectedValue;
            string listId = ddSelectList.SelectedValue;

            ddlListColumnUserFilter.Items.Clear();
            // The "none" entry with value "0" is added before any lookup, so the dropdown is never
            // empty. It is also all that remains when a selection is missing or the list cannot be
            // found.
            ddlListColumnUserFilter.Items.Add( new System.Web.UI.WebControls.ListItem( Utilities.GetLocalizedString( "DataToolPart_NoneViewSelected" ), "0" ) );

            // All three selections must be present. For example, with a site collection chosen but
            // no site yet, the dropdown keeps only the "none" entry.
            if( !string.IsNullOrEmpty( siteCollectionUrl ) && !string.IsNullOrEmpty( siteId ) && !string.IsNullOrEmpty( listId ) )
            {
                // SPSite is created inside the elevated delegate so that it opens with the
                // elevated identity rather than the caller's. Objects taken from SPContext would
                // keep the caller's rights.
                SPSecurity.RunWithElevatedPrivileges( delegate ()
                    {
                        using( SPSite site = new SPSite( siteCollectionUrl ) )
                        using( SPWeb web = site.OpenWeb( Guid.Parse( siteId ) ) )
                        {
                            SPList list;

                            bool success = web.Lists.TryGetList( listId, out list );

                            // When no list matches listId, the delegate returns early and the
                            // dropdown keeps only the "none" entry.
                            if( list == null )
                            {
                                return;
                            }

                            foreach( SPField field in list.Fields )
                            {
                                if( field.Hidden )
                                {
                                    continue;
                                }

                                // Skips fields whose internal name starts with "_x" followed by a
                                // digit. For example, "_x0031_Owner" is skipped while "AssignedTo"
                                // is kept.
                                if( System.Text.RegularExpressions.Regex.IsMatch( field.InternalName, @"^(_x[\d])" ) )
                                {
                                    continue;
                                }

                                // Only User-typed fields are offered, and the internal name serves
                                // as both the shown text and the stored value.
                                if( field.Type == SPFieldType.User )
                                {
                                    ddlListColumnUserFilter.Items.Add( new System.Web.UI.WebControls.ListItem( field.InternalName, field.InternalName ) );
                                }
                            }
                        }
                    } );
            }
        }

        /// <summary>
        /// Asks SiteWebs for the subwebs of webUrl and shows them in the site dropdown when the
        /// returned flag allows it. Otherwise it swaps the site-collection and site dropdowns for
        /// the free-text site collection box.
        /// </summary>
        private void BindSiteDropDown( string webUrl )
        {
            bool useDataTableForDropDown;
            DataTable table = SiteWebs( webUrl, out useDataTableForDropDown );
            if( useDataTableForDropDown )
            {

                pnSelectSite.Visible = true;
                // Binds through DefaultView so the dropdown reads the table's rows as they stand
                // after SiteWebs finished.
                ddSelectSite.DataSource = table.DefaultView;
                ddSelectSite.DataBind();
                return;
            }
            // Hiding both dropdowns and showing pnSiteCollectionTextBox is the state that
            // LoadListDropDowns and LoadViewDropDown test. They then read the site collection from
            // tbSiteCollection and derive the web with GetWebId.
            ddlSelectSiteCollection.Visible = false;
            pnSelectSite.Visible = false;

            pnSiteCollectionTextBox.Visible = true;

        }

        /// <summary>
        /// Builds the ID/Name table of subwebs for the site collection the page runs in, starting
        /// from the context web. Failures are logged, and whatever rows were added before the
        /// failure are returned.
        /// </summary>
        private DataTable GetLocalSiteWebs( out bool useDataTableForDropDown )
        {
            DataTable table = new DataTable();
            table.Columns.Add(new DataColumn("ID", typeof(string)));
            table.Columns.Add(new DataColumn("Name", typeof(string)));

            useDataTableForDropDown = true;
            // The current CatchAccessDeniedException setting is saved and then switched off, so an
            // access-denied error reaches the catch below as an ordinary exception. The finally
            // block puts the saved value back even when something throws.
            bool isCatchAccessDeniedException = SPSecurity.CatchAccessDeniedException;
            try
            {
                SPSecurity.CatchAccessDeniedException = false;
                SPSecurity.RunWithElevatedPrivileges(delegate ()
                {
                    // SPContext.Current.Web was opened with the caller's identity. Running inside
                    // the elevated delegate does not change that, which is why the web is reopened
                    // below when CurrentPincipal is null.
                    SPWeb oSPWSPWeb = SPContext.Current.Web;
                    UserTokenWrapper wrapper = null;
                    SPWeb web = oSPWSPWeb;
                    CurrentSPUser user = oSPWSPWeb.CurrentUser;
                    // When CurrentPincipal is null, the web is reopened by its ID with a
                    // UserTokenWrapper built from the site's system account token.
                    // GetSubwebsForCurrentUser then runs with that token instead of the context
                    // user.
                    if (user.CurrentPincipal == null)
                    {
                        web = oSPWSPWeb.Site.OpenWeb(oSPWSPWeb.ID);

                        wrapper = new UserTokenWrapper(web.Site.SystemAccount.UserToken);

                        web = oSPWSPWeb.Site.OpenWeb(oSPWSPWeb.ID, wrapper);
                    }


                    // GetSubwebsForCurrentUser returns the direct subwebs that the identity behind
                    // this web may open, not the whole tree.
                    SPWeb[] webs = web.GetSubwebsForCurrentUser();
                    // A null or empty result leaves the table with its two columns and no rows.
                    // BindSiteDropDown then binds an empty dropdown.
                    if (webs?.Any() ?? false)
                    {
                        foreach (SPWeb relatedWeb in webs)
                        {
                            if (relatedWeb != null)
                            {
                                DataRow row = table.NewRow();
                                
                                // The web's Guid is stored in the string column, so the ID becomes
                                // its standard text form. That text is what
                                // ddSelectSite.SelectedValue later hands to Guid.Parse and
                                // OpenWeb.
                                row["ID"] = relatedWeb.ID;

                                // Name is the web URL followed immediately by the title in
                                // parentheses. For example, a web titled Team shows its URL and
                                // then "(Team ) ".
                                row["Name"] = relatedWeb.Url + "(" + relatedWeb.Title + " ) ";
                                
                                // The filter looks for a row with the same web ID and adds the new
                                // row only when none exists, so a web returned twice appears once.
                                if (table.Select("ID='" + relatedWeb.ID + "'").Length == 0)
                                {
                                    table.Rows.Add(row);
                                }
                                
                                table.AcceptChanges();
                            }
                        }
                    }

                });
            }
            catch (Exception ex)
            {
                // Every exception inside the elevated block ends up here. The log entry carries
                // the full exception text, and the method still returns the partly filled table.
                Logger.LogError("VACC SiteWebsEx: " + ex.ToString());

            }
            finally
            {
                SPSecurity.CatchAccessDeniedException = isCatchAccessDeniedException;

            }
            // The flag is true on every return of this method, including after a logged exception.
            useDataTableForDropDown = true;

            return table;
        }

        /// <summary>
        /// Gets the site webs.
        /// </summary>
        /// <param name="siteCollectionUrl">The site collection URL.</param>
        /// <returns></returns>
        public DataTable SiteWebs( string siteCollectionUrl, out bool forDropDown )
        {

            // An empty URL, or one equal to the current site's primary URI ignoring case, takes
            // the local path. The comparison is on strings, so a URL written another way, such as
            // with a different trailing slash, is handled as another site collection.
            if (string.IsNullOrEmpty(siteCollectionUrl)
                || string.Equals(siteCollectionUrl, SPContext.Current.Site.PrimaryUri.AbsoluteUri, StringComparison.InvariantCultureIgnoreCase))
            {
                return GetLocalSiteWebs(out forDropDown);
            }
            DataTable table = new DataTable();
            table.Columns.Add( new DataColumn( "ID", typeof( string ) ) );
            table.Columns.Add( new DataColumn( "Name", typeof( string ) ) );

            // The current user is read here, outside the elevated delegate, so the CurrentPincipal
            // test below reflects the caller rather than the elevated account.
            CurrentSPUser user = SPContext.Current.Web.CurrentUser;

            bool useDataTableForDropDown = true;

            forDropDown = true;

            // Same save-and-restore pattern as GetLocalSiteWebs: access-denied errors surface as
            // exceptions in the catch, and the finally block restores the original setting.
            bool isCatchAccessDeniedException = SPSecurity.CatchAccessDeniedException;
            try
            {   
                SPSecurity.CatchAccessDeniedException = false;

                SPSecurity.RunWithElevatedPrivileges( delegate ()
                    {
                        // The remote site collection is opened inside the delegate, so it runs
                        // elevated, and it is disposed when the delegate ends.
                        using( SPSite ossite = new SPSite( siteCollectionUrl ) )
                        {
                            UserTokenWrapper wrapper = null;
                            // OpenWeb() with no argument opens the site collection's root web, so
                            // only the root web's direct subwebs are listed.
                            SPWeb web = ossite.OpenWeb();
                            if( user.CurrentPincipal == null )
                            {
                                // Without a principal, the root web is reopened by its own ID with
                                // the system account token, so the subweb query runs under that
                                // account.
                                wrapper = new UserTokenWrapper( ossite.SystemAccount.UserToken );
                                web = ossite.OpenWeb(web.ID, wrapper);
                            }


                            SPWeb[] webs = web.GetSubwebsForCurrentUser();
                            if( webs != null )
                            {
                                foreach( SPWeb ospweb in webs )
                                {
                                    if( ospweb != null )
                                    {
                                        // With the flag set, each subweb becomes a row keyed by
                                        // its web ID, which is the value later passed to OpenWeb
                                        // as the site selection.
                                        if( useDataTableForDropDown )
                                        {
                                            DataRow row = table.NewRow();
                                            row["ID"] = ospweb.ID;

                                            // Here Name uses the web ID rather than its URL. For
                                            // example, a web titled Sales shows its GUID text
                                            // followed by "(Sales ) ".
                                            row["Name"] = ospweb.ID + "(" + ospweb.Title + " ) ";
                                            if( table.Select( "ID='" + ospweb.ID + "'" ).Length == 0 )
                                            {
                                                table.Rows.Add( row );
                                            }
                                            table.AcceptChanges();

                                        }
                                        else
                                        {
                                            // In this format only webs with their own role
                                            // assignments are listed. The key joins the site
                                            // collection ID and the web ID with a semicolon, in
                                            // the form siteGuid;webGuid.
                                            if (ospweb.HasUniqueRoleAssignments || string.IsNullOrEmpty(siteCollectionUrl))
                                            {
                                                DataRow row = table.NewRow();
                                                row["ID"] = ossite.ID + ";" + ospweb.ID;

                                                row["Name"] = ospweb.Url + "(" + ospweb.Title + " ) ";

                                                if (table.Select("ID='" + ospweb.ID + "'").Length == 0)
                                                {
                                                    table.Rows.Add(row);
                                                }

                                                table.AcceptChanges();
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    } );
            }
            catch( Exception e)
            {
                // The full exception text is logged under its own prefix, and the rows gathered so
                // far are still returned.
                Logger.LogError( "VACC SiteWebs: " + e.ToString() );

            }
            finally
            {
                SPSecurity.CatchAccessDeniedException = isCatchAccessDeniedException;

            }
            // The out flag is copied from the local variable only at the end, so the caller sees
            // the value that decided the row format.
            forDropDown = useDataTableForDropDown;
            return table;
        }


        /// <summary>
        /// Rebuilds the list dropdown from the current site selection, and then, separately, the
        /// remote list dropdown when the SPWS panel is shown. Both steps can run in the same call.
        /// </summary>
        private void LoadListDropDowns()
        {
            ddSelectList.Items.Clear();

            // With the site panel hidden, the site collection URL typed into tbSiteCollection is
            // required. If it is blank, the list dropdown stays empty.
            if( !pnSelectSite.Visible )
            {
                //set the source for lists dropdown
                if( !string.IsNullOrEmpty( tbSiteCollection.Text.Trim() ) )
                {
                    // GetWebId is called with the typed URL. Its result is used only in the
                    // text-box branch below, while the other branch keeps the dropdown selections.
                    string siteId = GetWebId( tbSiteCollection.Text.Trim() );
                    if( !pnSiteCollectionTextBox.Visible )
                    {
                        // When the text box panel is hidden too, the site collection and site come
                        // from the two dropdowns.
                        ddSelectList.DataSource = WebLists( ddlSelectSiteCollection.SelectedValue, ddSelectSite.SelectedValue );
                    }
                    else
                    {
                        ddSelectList.DataSource = WebLists( tbSiteCollection.Text.Trim(), siteId );
                    }

                    // WebLists always returns a table with ID/Title columns, possibly empty, so
                    // DataBind here never receives a null source.
                    ddSelectList.DataBind();
                }
            }
            else
            {
                // With the site panel shown, a selected site is required. Without one the list
                // dropdown stays cleared, which in turn leaves LoadViewDropDown with nothing to
                // read.
                if( !string.IsNullOrEmpty( ddSelectSite.SelectedValue ) )
                {
                    if( !pnSiteCollectionTextBox.Visible )
                    {
                        ddSelectList.DataSource = WebLists( ddlSelectSiteCollection.SelectedValue, ddSelectSite.SelectedValue );
                        ddSelectList.DataBind();
                    }
                    else
                    {
                        // The site collection comes from the text box, but the web ID still comes
                        // from the site dropdown.
                        ddSelectList.DataSource = WebLists(tbSiteCollection.Text.Trim(), ddSelectSite.SelectedValue);
                        ddSelectList.DataBind();
                    }
                }
            }

            //set the source for lists dropdown
            if( pnSPWSPanel.Visible )
            {
                // Hiding the result label first clears an error message left over from an earlier
                // call. It becomes visible again only if this lookup fails.
                lbSPWSConnectionResult.Visible = false;
                //set binding to the lists dropdown list from SharePointWebServicesDataSource
                string siteCollectionUrl = tbSPWSSiteCollectionUrl.Text.Trim();

                // The remote list dropdown is cleared even when the URL is blank, so a stale list
                // never survives a change of URL.
                ddlSPWSList.Items.Clear();
                //make sure SPWS site collection isn't empty
                if( !string.IsNullOrEmpty( siteCollectionUrl ) )
                {
                    //remove unneccessary '/' symbol at the end of URL, if it occus
                    if( siteCollectionUrl.Length > 1 & siteCollectionUrl.EndsWith( "/" ) )
                    {
                        // TrimEnd removes every trailing slash, not just one. For example, "x//"
                        // becomes "x", while the length test above leaves a URL that is only "/"
                        // as it is.
                        siteCollectionUrl = siteCollectionUrl.TrimEnd( '/' );
                    }

                    string message = string.Empty;
                    // GetListDictionary returns a map from list ID to list title, or null on
                    // failure with the reason in message. The ID becomes the item value and the
                    // title its text.
                    var spwsLists = SPWSDataSource.GetListDictionary( siteCollectionUrl, cbSPWSAuthenticateAsCurrentUser.Checked, tbSPWSLogin.Text.Trim(), GetSPWSPassword(), ddlSPWSAuthenticationType.SelectedValue, out message );
                    if( spwsLists != null )
                    {
                        foreach( string listId in spwsLists.Keys )
                        {
                            ddlSPWSList.Items.Add( new System.Web.UI.WebControls.ListItem( spwsLists[ listId ], listId ) );
                        }
                    }
                    else
                    {
                        // On failure the message is shown in red and the remote list dropdown
                        // stays empty.
                        lbSPWSConnectionResult.ForeColor = System.Drawing.Color.Red;
                        lbSPWSConnectionResult.Text = message;
                        lbSPWSConnectionResult.Visible = true;
                    }
                }
            }
        }

        /// <summary>
        /// Gets the web lists.
        /// </summary>
        /// <param name="curWebID">The cur web ID.</param>
        /// <returns></returns>
        private DataTable GetLocalWebLists( string curWebID )
        {
            // Lists the lists of one web in the current site collection, as ID/Title rows. An
            // empty curWebID means the context web itself.
            DataTable table = new DataTable();
            table.Columns.Add( new DataColumn( "ID", typeof( string ) ) );
            table.Columns.Add( new DataColumn( "Title", typeof( string ) ) );

            SPWeb web = SPContext.Current.Web;

            CurrentSPUser user = SPContext.Current.Web.CurrentUser;
            // Without a current user, the elevated block is skipped and an empty table with its
            // two columns is returned.
            if( user != null )
            {
                SPSecurity.RunWithElevatedPrivileges( delegate ()
                    {
                        SPWeb rootWeb = web;
                        UserTokenWrapper wrapper;
                        // The context web is reopened by its ID with the system account token, and
                        // that token-bound web is then used to reach the target web.
                        wrapper = new UserTokenWrapper(web.Site.SystemAccount.UserToken);

                        rootWeb = web.Site.OpenWeb(web.ID, wrapper);

                        Guid contextWebId = new Guid();
                        // For example, an empty curWebID lists the context web's own lists, while
                        // a GUID string lists that web's lists.
                        if( string.IsNullOrEmpty( curWebID ) )
                        {
                            contextWebId = rootWeb.ID;
                        }
                        else
                        {
                            // new Guid throws FormatException when curWebID is not a GUID, and
                            // nothing in this method catches it.
                            contextWebId = new Guid( curWebID );
                        }
                        using( SPWeb spWeb = rootWeb.Site.OpenWeb( contextWebId ) )
                        {
                            // EnsureListsData loads the collection's list data before the loop
                            // reads each list's properties.
                            spWeb.Lists.EnsureListsData();

                            foreach( SPList list in spWeb.Lists )
                            {
                                // Site Assets libraries and lists with no content type are left
                                // out. Every other list, including hidden ones, is listed.
                                if( !list.IsSiteAssetsLibrary && list.ContentTypes.Count >= 1 )
                                {
                                    DataRow row = table.NewRow();
                                    row["ID"] = list.ID;
                                    row["Title"] = list.Title;
                                    table.Rows.Add( row );
                                    table.AcceptChanges();
                                }
                            }
                        }
                    } );
            }

            return table;
        }

        /// <summary>
        /// Gets the fields of a list.
        /// </summary>
        /// <param name="siteCollection">The site collection URL.</param>
        /// <param name="site">The web id.</param>
        /// <param name="list">The list id.</param>
        /// <returns></returns>
        public DataTable GetFields( string siteCollection, string site, string list )
        {
            // The context object carries the site URL, web ID, list ID, this template and an empty
            // table with the expected columns. LoadListFields then runs elevated and fills the
            // table, and whatever rows it adds are what the caller receives.
            FieldsContext context = new FieldsContext();
            context.SiteUrl = siteCollection;
            context.WebId = site;
            context.ListId = list;
            context.Template = this;
            context.FieldTable = new DataTable();
            context.FieldTable.Columns.Add( new DataColumn( "ID", typeof( string ) ) );
            context.FieldTable.Columns.Add( new DataColumn( "Name", typeof( string ) ) );
            context.FieldTable.Columns.Add( new DataColumn( "FieldType", typeof( string ) ) );
            context.FieldTable.Columns.Add( new DataColumn( "Hidden", typeof( bool ) ) );
            context.FieldTable.Columns.Add( new DataColumn( "ReadOnlyField", typeof( bool ) ) );
            context.FieldTable.Columns.Add( new DataColumn( "DateOnly", typeof( bool ) ) );

            SPSecurity.RunWithElevatedPrivileges( context.LoadListFields );

            return context.FieldTable;
        }

        /// <summary>
        /// Opens a site collection by URL and lists its lists as ID/Title rows. An empty webUid
        /// means the root web. WebLists calls this inside its elevated delegate, so the SPSite here
        /// opens elevated.
        /// </summary>
        private DataTable LoadSiteCollectionWebLists( string siteCollection, string webUid )
        {
            DataTable table = new DataTable();
            table.Columns.Add(new DataColumn("ID", typeof(string)));
            table.Columns.Add(new DataColumn("Title", typeof(string)));

            try
            {
                using (SPSite site = new SPSite(siteCollection))
                {
                    // Guid.Parse throws on a non-GUID webUid, which the catch below logs, leaving
                    // the table empty.
                    SPWeb web = string.IsNullOrEmpty(webUid)? site.OpenWeb() : site.OpenWeb(Guid.Parse( webUid ) );
                    {

                        // Lists are read only when the opened web reports a URL.
                        if (web.Url != null)
                        {
                            web.Lists.EnsureListsData();

                            foreach (SPList list in web.Lists)
                            {
                                // Uses the same filter as GetLocalWebLists, so local and remote
                                // site collections show the same kinds of lists.
                                if (!list.IsSiteAssetsLibrary && list.ContentTypes.Count >= 1)
                                {
                                    DataRow row = table.NewRow();
                                    row["ID"] = list.ID;
                                    row["Title"] = list.Title;
                                    table.Rows.Add(row);
                                    table.AcceptChanges();
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a bad URL or an unknown web, is logged, and the rows
                // gathered so far are returned.
                Logger.LogError("VACC WebLists: " + ex.ToString());

            }
            return table;
        }


        /// <summary>
        /// Gets the web lists.
        /// </summary>
        /// <param name="siteCollectionUrl">The site collection URL.</param>
        /// <param name="webUid">The web id.</param>
        /// <returns></returns>
        public DataTable WebLists( string siteCollectionUrl, string webUid )
        {
            DataTable table = new DataTable();
            table.Columns.Add( new DataColumn( "ID", typeof( string ) ) );
            table.Columns.Add( new DataColumn( "Title", typeof( string ) ) );

            // An empty URL, or one equal to the current primary URI, takes the local path. Unlike
            // SiteWebs, this comparison is case-sensitive, so a URL differing only in case is
            // treated as remote.
            if( string.IsNullOrEmpty( siteCollectionUrl ) || string.Equals( siteCollectionUrl, SPContext.Current.Site.PrimaryUri.AbsoluteUri ) )
            {
                return GetLocalWebLists( webUid );
            }


            // The remote branch swallows every exception without logging. A failure here simply
            // returns the empty two-column table built above.
            try
            {
                CurrentSPUser user = SPContext.Current.Web.CurrentUser;
                // Without a current user, no lookup is made and the empty table is returned.
                if( user != null )
                {
                    SPSecurity.RunWithElevatedPrivileges( delegate ()
                        {
                           // The table built above is replaced by the one
                           // LoadSiteCollectionWebLists returns, which always has the same
                           // ID/Title columns.
                           table = LoadSiteCollectionWebLists(siteCollectionUrl, webUid);
                        } );
                }
            }
            catch
            {
            }

            return table;
        }

        /// <summary>
        /// Rebuilds the view dropdown for the selected list, first from SharePoint and then, for
        /// the SPWS source type, from the remote service. Every filled dropdown starts with a
        /// "none" entry valued "0".
        /// </summary>
        private void LoadViewDropDown()
        {
            ddSelectView.Items.Clear();

            if( !pnSelectSite.Visible )
            {
                //check on some values to avoicd an exception
                if( ddSelectList.SelectedItem != null )
                {
                    //sitecollection textbox isn't visible - get the data for drop down, form the selected site collection
                    if( !pnSiteCollectionTextBox.Visible )
                    {
                        ddSelectView.DataSource = GetListViews( ddlSelectSiteCollection.SelectedValue, ddSelectSite.SelectedValue, ddSelectList.SelectedValue );
                    }
                    else
                    {
                        //sitecollection textbox is visible,get the data for drop down, form the text box
                        string siteId = GetWebId( tbSiteCollection.Text.Trim() );
                        // As in LoadListDropDowns, the web ID for the text-box case comes from
                        // GetWebId on the typed site collection URL.
                        ddSelectView.DataSource = GetListViews( tbSiteCollection.Text.Trim(), siteId, ddSelectList.SelectedValue );
                    }
                    ddSelectView.DataBind();
                    // The "none" entry is inserted after DataBind because binding replaces the
                    // existing items. Adding it first would lose it.
                    ddSelectView.Items.Insert(0, new System.Web.UI.WebControls.ListItem(Utilities.GetLocalizedString("DataToolPart_NoneViewSelected"), "0"));
                }
            }
            else
            {
                //site list is visible, get the data for the drop down from the site list
                if( !string.IsNullOrEmpty( ddSelectList.SelectedValue ) )
                {
                    //sitecollection textbox isn't visible - get the data for drop down, form the selected site collection

                    if( !pnSiteCollectionTextBox.Visible )
                    {
                        ddSelectView.DataSource = GetListViews( ddlSelectSiteCollection.SelectedValue, ddSelectSite.SelectedValue, ddSelectList.SelectedValue );
                        ddSelectView.DataBind();
                        ddSelectView.Items.Insert(0, new System.Web.UI.WebControls.ListItem(Utilities.GetLocalizedString("DataToolPart_NoneViewSelected"), "0"));
                    }
                    else
                    {
                        //sitecollection textbox is visible,get the data for drop down, form the text box
                        ddSelectView.DataSource = GetListViews(tbSiteCollection.Text.Trim(), ddSelectSite.SelectedValue, ddSelectList.SelectedValue);
                        ddSelectView.DataBind();
                        ddSelectView.Items.Insert(0, new System.Web.UI.WebControls.ListItem(Utilities.GetLocalizedString("DataToolPart_NoneViewSelected"), "0"));
                    }
                }
            }

            //if sharepoint web-service is visible, get the data for listviews dropwown, according to the selected list in the dropdown
            if( ddlSPWSList.SelectedItem != null )
            {
                // The SPWS path runs only when the data-source radio holds the name of
                // DataSourceListType.SPWebService. The enum's ToString gives that name, so the
                // radio item value must match it exactly.
                if( rbDataSourceType.SelectedValue == Prirador.SharePoint.Calendar.DataSourceListType.SPWebService.ToString() )
                {
                    // Whatever the SharePoint steps above bound is discarded and replaced by the
                    // "none" entry plus the remote views.
                    ddSelectView.Items.Clear();
                    ddSelectView.Items.Add( new System.Web.UI.WebControls.ListItem( Utilities.GetLocalizedString( "DataToolPart_NoneViewSelected" ), "0" ) );

                    string message = string.Empty;

                    // The URL text is passed exactly as typed, without the trimming and
                    // trailing-slash removal that LoadListDropDowns applies before asking for the
                    // remote lists.
                    var spwsListViews = SPWSDataSource.GetListViews( tbSPWSSiteCollectionUrl.Text, ddlSPWSList.SelectedValue, cbSPWSAuthenticateAsCurrentUser.Checked, tbSPWSLogin.Text.Trim(), GetSPWSPassword(), ddlSPWSAuthenticationType.SelectedValue, out message );
                    if( spwsListViews != null )
                    {
                        foreach( string viewId in spwsListViews.Keys )
                        {
                            ddSelectView.Items.Add( new System.Web.UI.WebControls.ListItem( spwsListViews[ viewId ], viewId ) );
                        }
                    }
                    else
                    {
                        // On failure only the "none" entry remains, and the message is shown in
                        // red.
                        lbSPWSConnectionResult.ForeColor = System.Drawing.Color.Red;
                        lbSPWSConnectionResult.Text = message;
                        lbSPWSConnectionResult.Visible = true;
                    }
                }
            }
        }

        /// <summary>
        /// Gets the list views.
        /// </summary>
        /// <param name="siteCollectionUrl">The site collection URL.</param>
        /// <param name="webId">The web id.</param>
        /// <param name="listId">The list id.</param>
        /// <returns></returns>
        public DataTable GetListViews( string siteCollectionUrl, string webId, string listId )
        {
            // Returns the views of one list as ID/Title rows. Everything runs elevated, and any
            // failure is logged and leaves the table empty or partly filled.
            DataTable table = new DataTable();
            table.Columns.Add( new DataColumn( "ID", typeof( string ) ) );
            table.Columns.Add( new DataColumn( "Title", typeof( string ) ) );

            SPSecurity.RunWithElevatedPrivileges( delegate ()
                {                    
                    try
                    {
                        using (SPSite site = new SPSite(siteCollectionUrl))
                        {                            
                            // A webId that is not a GUID makes Guid.Parse throw, and the outer
                            // catch logs it.
                            using (SPWeb web = site.OpenWeb(Guid.Parse(webId)))
                            {
                                try
                                {
                                    SPList list;

                                    bool success = web.Lists.TryGetList(listId, out list);

                                    // An unknown listId leaves the table with its columns and no
                                    // rows.
                                    if (list != null)
                                    {
                                        foreach (SPView view in list.Views)
                                        {
                                            DataRow row = table.NewRow();
                                            row["ID"] = view.ID;
                                            row["Title"] = view.Title;
                                            table.Rows.Add(row);
                                            table.AcceptChanges();
                                        }
                                    }
                                }
                                finally
                                {
                                    if (web != null) web.Dispose();
                                }
                            }
                        }                        
                    }
                    catch (Exception ex)
                    {
                        // Only the stack trace is logged, not the exception message.
                        Logger.LogError("VACC GetListViews: " + ex.StackTrace);                        
                    }
                } );
            
            return table;
        }


        /// <summary>
        /// Fills the database dropdown from the server named in txtServerName, using the connection
        /// string GetConnectionString builds for "master". Errors go to lblError, and the dropdown
        /// keeps its prompt entry.
        /// </summary>
        private void LoadSqlDatabases()
        {
            ddSqlDataBase.Items.Clear();

            // The prompt entry has an empty value, so LoadSqlTables and LoadFieldDropDowns treat
            // "prompt selected" the same as "no database chosen".
            ddSqlDataBase.Items.Add( new System.Web.UI.WebControls.ListItem( Utilities.GetLocalizedString( "DataToolPart_SelectDB" ), string.Empty ) );

            if( !string.IsNullOrEmpty( txtServerName.Text ) )
            {
                //load database names
                using( SqlConnection connection = new SqlConnection( GetConnectionString( "master" ) ) )
                {
                    // sysdatabases lists every database on the server, including the system ones,
                    // so those appear in the dropdown too.
                    string query = "SELECT [name] FROM sysdatabases";

                    SqlDataAdapter sqlDatabase = new SqlDataAdapter( query, connection );

                    DataSet ds1 = new DataSet();

                    try
                    {
                        // Fill opens the connection itself when it is closed and closes it
                        // afterwards, so no explicit Open is needed.
                        sqlDatabase.Fill( ds1 );
                        foreach( DataRow r in ds1.Tables[ 0 ].Rows )
                        {
                            ddSqlDataBase.Items.Add( new System.Web.UI.WebControls.ListItem( r[ "name" ].ToString(), r[ "name" ].ToString() ) );
                        }
                    }
                    catch( Exception ex )
                    {
                        // Only the message is kept, and a later successful call does not clear
                        // lblError here.
                        lblError.Text = ex.Message;
                    }
                    connection.Close();

                }

            }
        }
        /// <summary>
        /// Gets the sql data bases.
        /// </summary>
        /// <param name="credentials">The credentials of the sql server.</param>
        /// <returns></returns>
        public DataTable GetSqlDataBases( Credentials credentials )
        {
            // Same database query as LoadSqlDatabases but with explicit credentials. It has no
            // catch, so connection or query errors reach the caller. Both ID and Title hold the
            // database name.
            DataTable sqlDataBases = new DataTable();
            sqlDataBases.Columns.Add( new DataColumn( "ID", typeof( string ) ) );
            sqlDataBases.Columns.Add( new DataColumn( "Title", typeof( string ) ) );

            DataRow dRow;
            using( SqlConnection conn = new SqlConnection( GetConnectionString( credentials, "master" ) ) )
            {
                string query = "SELECT [name] FROM sysdatabases";

                SqlDataAdapter sqlDatabase = new SqlDataAdapter( query, conn );

                DataSet ds1 = new DataSet();

                sqlDatabase.Fill( ds1 );

                foreach( DataRow r in ds1.Tables[ 0 ].Rows )
                {
                    dRow = sqlDataBases.NewRow();

                    dRow[ "ID" ] = r[ "name" ].ToString();
                    dRow[ "Title" ] = r[ "name" ].ToString();

                    sqlDataBases.Rows.Add( dRow );
                    sqlDataBases.AcceptChanges();

                }
                conn.Close();
            }
            return sqlDataBases;
        }

        /// <summary>
        /// Fills the table dropdown for the selected database. Both the server name and a
        /// non-prompt database selection are required, and errors go to lblError.
        /// </summary>
        private void LoadSqlTables()
        {
            ddSqlTable.Items.Clear();
            ddSqlTable.Items.Add( new System.Web.UI.WebControls.ListItem( Utilities.GetLocalizedString( "DataToolPart_SelectTable" ), string.Empty ) );

            if( !string.IsNullOrEmpty( txtServerName.Text ) && !string.IsNullOrEmpty( ddSqlDataBase.SelectedValue ) )
            {
                //load database tables, depending on the selected database
                using( SqlConnection connection = new SqlConnection( GetConnectionString() ) )
                {
                    // Views are included alongside base tables, and rows come back sorted by name.
                    // The name is both text and value, with no schema prefix.
                    string query = "\r\nSELECT [TABLE_NAME]\r\nFROM [INFORMATION_SCHEMA].[TABLES]\r\nWHERE [TABLE_TYPE] = 'BASE TABLE' OR [TABLE_TYPE] = 'VIEW'\r\nORDER BY [TABLE_NAME]";

                    SqlDataAdapter sqlTables = new SqlDataAdapter( query, connection );

                    DataSet ds2 = new DataSet();
                    try
                    {
                        sqlTables.Fill( ds2 );
                        foreach( DataRow r in ds2.Tables[ 0 ].Rows )
                        {
                            ddSqlTable.Items.Add( new System.Web.UI.WebControls.ListItem( r[ "TABLE_NAME" ].ToString(), r[ "TABLE_NAME" ].ToString() ) );
                        }
                    }
                    catch( Exception ex )
                    {
                        lblError.Text = ex.Message;
                    }
                    connection.Close();
                }
            }
        }

        /// <summary>
        /// Gets the sql tables.
        /// </summary>
        /// <param name="credentials">The credentials of the sql server.</param>
        /// <param name="dbName">Name of the db.</param>
        /// <returns></returns>
        public DataTable GetSqlTables( Credentials credentials, string dbName )
        {
            // Same table query as LoadSqlTables, but against dbName with explicit credentials and
            // without a catch, so failures propagate to the caller.
            DataTable sqlTables = new DataTable();
            sqlTables.Columns.Add( new DataColumn( "ID", typeof( string ) ) );
            sqlTables.Columns.Add( new DataColumn( "Title", typeof( string ) ) );

            DataRow dRow;
            using( SqlConnection conn = new SqlConnection( GetConnectionString( credentials, dbName ) ) )
            {
                string query = "\r\nSELECT [TABLE_NAME]\r\nFROM [INFORMATION_SCHEMA].[TABLES]\r\nWHERE [TABLE_TYPE] = 'BASE TABLE' OR [TABLE_TYPE] = 'VIEW'\r\nORDER BY [TABLE_NAME]";

                SqlDataAdapter sqlTablesDA = new SqlDataAdapter( query, conn );

                DataSet ds2 = new DataSet();

                sqlTablesDA.Fill( ds2 );

                foreach( DataRow r in ds2.Tables[ 0 ].Rows )
                {
                    dRow = sqlTables.NewRow();

                    dRow[ "ID" ] = r[ "TABLE_NAME" ].ToString();
                    dRow[ "Title" ] = r[ "TABLE_NAME" ].ToString();

                    sqlTables.Rows.Add( dRow );
                    sqlTables.AcceptChanges();

                }
                conn.Close();
            }
            return sqlTables;
        }



        /// <summary>
        /// Resets every field control to its prompt entry, then refills them for the one data
        /// source whose panel is visible. Order of checks: SharePoint list, SQL, Exchange, Google,
        /// SalesForce, external data, SPWS. The first match wins, and the others are not tried.
        /// </summary>
        private void LoadFieldDropDowns()
        {
            ddDisplayField.Items.Clear();
            ddDisplayField.Items.Add( new System.Web.UI.WebControls.ListItem( Utilities.GetLocalizedString( "DataToolPart_DataSourceSelectField" ), string.Empty ) );

            ddToolTipField.Items.Clear();
            ddToolTipField.Items.Add( new System.Web.UI.WebControls.ListItem( Utilities.GetLocalizedString( "DataToolPart_ToolTipSelectField" ), string.Empty ) );

            lstMouseOverField.Items.Clear();
            // The mouse-over and new-form list boxes get no prompt entry; they start empty.
            lstMouseOverSelectedField.Items.Clear();

            lbNewFormAvailableColumns.Items.Clear();
            lbNewFormSelectedColumns.Items.Clear();

            ddStartField.Items.Clear();
            ddEndField.Items.Clear();
            ddStartField.Items.Add( new System.Web.UI.WebControls.ListItem( Utilities.GetLocalizedString( "DataToolPart_DataSourceSelectField" ), string.Empty ) );
            // The end-field prompt means "no end date". Its empty value is what a saved
            // configuration holds when no end field is chosen.
            ddEndField.Items.Add( new System.Web.UI.WebControls.ListItem( Utilities.GetLocalizedString( "DataToolPart_DataSourceNoEndDateField" ), string.Empty ) );

            ddPercent.Items.Clear();
            // The percent and colouring dropdowns start with a "none" entry of empty value, so
            // leaving them unchanged selects no field.
            ddPercent.Items.Add( new System.Web.UI.WebControls.ListItem( Utilities.GetLocalizedString( "DataToolPart_NoneViewSelected" ), string.Empty ) );

            ddEventColoringField.Items.Clear();
            ddEventColoringField.Items.Add( new System.Web.UI.WebControls.ListItem( Utilities.GetLocalizedString( "DataToolPart_NoneViewSelected" ), string.Empty ) );

            // The external-data primary-key dropdown is emptied for every source, but only the
            // external-data branch refills it.
            ddlEDSPrimaryKey.Items.Clear();
            if( panSPListDataSource.Visible && !string.IsNullOrEmpty( ddSelectList.SelectedValue ) )
            {
                // For a SharePoint list with a list selected, loadFields runs elevated and the
                // method returns, so none of the other sources below are tried.
                SPSecurity.RunWithElevatedPrivileges( loadFields );
                return;
            }

            if( panSQLListDataSource.Visible )
            {
                //sql db
                if (!string.IsNullOrEmpty( txtServerName.Text ) && !string.IsNullOrEmpty( ddSqlDataBase.SelectedValue ) && !string.IsNullOrEmpty( ddSqlTable.SelectedValue ) )
                {                   

                    // The SQL primary-key dropdown is reset only in this branch. Its first entry,
                    // with an empty value, means the rows are not editable.
                    ddPrimaryKey.Items.Clear();
                    ddPrimaryKey.Items.Add( new System.Web.UI.WebControls.ListItem( Utilities.GetLocalizedString( "DataToolPart_NoEdit" ), string.Empty ) );

                    // Each row from ExecuteSpPKeys contributes its COLUMN_NAME as a key choice.
                    // The reader is disposed when the block ends, even if reading fails.
                    using( IDataReader dataReader = ExecuteSpPKeys( ddSqlTable.SelectedValue ) )
                    {
                        while( dataReader.Read() )
                        {
                            string fieldName = ( string )dataReader[ "COLUMN_NAME" ];
                            ddPrimaryKey.Items.Add( new System.Web.UI.WebControls.ListItem( fieldName, fieldName ) );
                        }
                    }

                    using( SqlConnection conn = new SqlConnection( GetConnectionString() ) )
                    {
                        string query = "\r\nSELECT [COLUMN_NAME], [DATA_TYPE]\r\nFROM [INFORMATION_SCHEMA].[COLUMNS]\r\nWHERE [TABLE_NAME] = @tableName";

                        SqlDataAdapter sqlDatabase = new SqlDataAdapter( query, conn );
                        // The table name is passed as a parameter, not spliced into the SQL. The
                        // null fallback keeps the parameter holding a value.
                        sqlDatabase.SelectCommand.Parameters.AddWithValue( "@tableName", ddSqlTable.SelectedValue ?? string.Empty );

                        DataSet ds3 = new DataSet();
                        try
                        {
                            sqlDatabase.Fill( ds3 );
                            foreach( DataRow r in ds3.Tables[ 0 ].Rows )
                            {
                                // Type matching uses a lowercase substring. "datetime",
                                // "smalldatetime" and "datetime2" all count as dates, while "int",
                                // "bigint" and "smallint" all count as numbers.
                                string type = r[ "DATA_TYPE" ].ToString().ToLower();

                                // Every column, whatever its type, is offered as display, tooltip
                                // and mouse-over field.
                                ddDisplayField.Items.Add( new System.Web.UI.WebControls.ListItem( r[ "COLUMN_NAME" ].ToString(), r[ "COLUMN_NAME" ].ToString() ) );

                                ddToolTipField.Items.Add( new System.Web.UI.WebControls.ListItem( r[ "COLUMN_NAME" ].ToString(), r[ "COLUMN_NAME" ].ToString() ) );
                                lstMouseOverField.Items.Add( new System.Web.UI.WebControls.ListItem( r[ "COLUMN_NAME" ].ToString(), r[ "COLUMN_NAME" ].ToString() ) );

                                if( type.IndexOf( "datetime" ) >= 0 )
                                {
                                    // Date columns fill both start and end. The same column can
                                    // therefore be picked for both.
                                    ddStartField.Items.Add( new System.Web.UI.WebControls.ListItem( r[ "COLUMN_NAME" ].ToString(), r[ "COLUMN_NAME" ].ToString() ) );
                                    ddEndField.Items.Add( new System.Web.UI.WebControls.ListItem( r[ "COLUMN_NAME" ].ToString(), r[ "COLUMN_NAME" ].ToString() ) );
                                }

                                if( type.IndexOf( "int" ) >= 0 )
                                {
                                    // Only integer-like columns are offered for percent complete.
                                    // Decimal or float columns are not.
                                    ddPercent.Items.Add( new System.Web.UI.WebControls.ListItem( r[ "COLUMN_NAME" ].ToString(), r[ "COLUMN_NAME" ].ToString() ) );
                                }
                            }
                        }
                        catch( Exception ex )
                        {
                            // A failure after some rows were read leaves those rows in place and
                            // shows only the message.
                            lblError.Text = ex.Message;
                        }
                        conn.Close();
                    }
                }
            }
            else
            {
                if( ExchangeDataSourcePanel.Visible )
                {
                    //ews ds
                    var columns = new List<string>{
                        "Subject",
                        "Location",
                        "StartTime",
                        "EndTime",
                        "Resources",
                        "Importance",
                        "Description",
                        "Organizer",
                        "Attendees"
                        };

                    // Exchange has fixed column names. They go only to tooltip and mouse-over, so
                    // display, start and end keep just their prompts.
                    foreach( var item in columns )
                    {
                        ddToolTipField.Items.Add( new System.Web.UI.WebControls.ListItem( item, item ) );
                        lstMouseOverField.Items.Add( new System.Web.UI.WebControls.ListItem( item, item ) );
                    }
                    return;
                }

                // Google offers only Location and Description, and only as mouse-over fields.
                if( GoogleDataSourcePanel.Visible )
                {
                    //google ds
                    var columns = new string[] { "Location", "Description" };

                    foreach( var item in columns )
                    {
                        lstMouseOverField.Items.Add( new System.Web.UI.WebControls.ListItem( item, item ) );
                    }
                    return;
                }

                // The SalesForce panel gets the same two mouse-over fields as Google.
                if( pnSalesForce.Visible )
                {
                    var columns = new string[] { "Location", "Description" };

                    foreach( var item in columns )
                    {
                        lstMouseOverField.Items.Add( new System.Web.UI.WebControls.ListItem( item, item ) );
                    }
                    return;
                }

                if( pnExternalDataSource.Visible )
                {
                    // Fields are listed only when the picker is valid and holds a value. Otherwise
                    // every field control keeps its prompt entry.
                    if( epEDSPicker.IsValid )
                    {
                        if( !epEDSPicker.PickedValue.IsNullOrEmpty )
                        {
                            // Only the entity half of the picked pair is used. Its name and
                            // namespace are looked up again in the metadata catalog below.
                            Pair<ILobSystemInstance, IEntity> value = epEDSPicker.PickedValue;
                            string entityName = value.Second.Name;
                            string siteCollectionUrl = SPContext.Current.Site.PrimaryUri.AbsoluteUri;
                            string nameSpace = value.Second.Namespace;
                            // The site is always the current site collection's primary URL,
                            // regardless of any URL typed elsewhere in the tool part.
                            using( SPSite site = new SPSite( siteCollectionUrl ) )
                            using( new SPServiceContextScope( SPServiceContext.GetContext( site ) ) )
                            {
                                // The BDC service is taken from the local farm by empty name, and
                                // its database-backed catalog supplies the entity definition.
                                IMetadataCatalog metadataCatalog = SPFarm.Local.Services.GetValue<BdcService>( string.Empty ).GetDatabaseBackedMetadataCatalog( SPServiceContext.Current );
                                var entity = metadataCatalog.GetEntity( nameSpace, entityName );
                                var lsi = entity.GetLobSystem().GetLobSystemInstances()[ 0 ].Value;;
                                // Field choices come from the entity's "Read List" finder view, so
                                // fields outside that view never appear.
                                foreach( IField field in entity.GetFinderView( "Read List" ).Fields )
                                {
                                    // Fields whose type descriptor holds an identifier are the
                                    // primary-key choices. They are still listed as display and
                                    // mouse-over fields too.
                                    if( field.TypeDescriptor.ContainsIdentifier )
                                    {
                                        ddlEDSPrimaryKey.Items.Add( new System.Web.UI.WebControls.ListItem( field.Name, field.Name ) );
                                    }

                                    ddDisplayField.Items.Add( new System.Web.UI.WebControls.ListItem( field.Name, field.Name ) );

                                    lstMouseOverField.Items.Add( new System.Web.UI.WebControls.ListItem( field.Name, field.Name ) );

                                    // Only a type name of exactly "System.DateTime" counts as a
                                    // plain date, and such fields go to both start and end.
                                    if( field.TypeDescriptor.TypeName == "System.DateTime" )
                                    {
                                        ddStartField.Items.Add( new System.Web.UI.WebControls.ListItem( field.Name, field.Name ) );
                                        ddEndField.Items.Add( new System.Web.UI.WebControls.ListItem( field.Name, field.Name ) );
                                    }
                                    // Nullable date types, whose names contain both "Nullable" and
                                    // "System.DateTime" after position 0, are added only as
                                    // end-field choices. FindByValue keeps a field from being
                                    // listed twice.
                                    if( field.TypeDescriptor.TypeName.IndexOf( "Nullable" ) > 0 && field.TypeDescriptor.TypeName.IndexOf( "System.DateTime" ) > 0 )
                                    {
                                        if( ddEndField.Items.FindByValue( field.Name ) == null )
                                        {
                                            ddEndField.Items.Add( new System.Web.UI.WebControls.ListItem( field.Name, field.Name ) );
                                        }
                                    }
                                }
                                // Returning inside the using blocks still disposes the scope and
                                // the site.
                                return;
                            }
                        }
                    }
                }
                else if( pnSPWSPanel.Visible )
                {
                    // SPWS fields come from two separate remote calls, one for general fields and
                    // one for date fields. A failure in one does not stop the other.
                    var message = string.Empty;
                    // GetTooltipFieldOptions maps field name to display text. The name becomes the
                    // item value, and each field fills display, tooltip and mouse-over alike.
                    var primariKeyFields = SPWSDataSource.GetTooltipFieldOptions( tbSPWSSiteCollectionUrl.Text, ddlSPWSList.SelectedValue, cbSPWSAuthenticateAsCurrentUser.Checked, tbSPWSLogin.Text.Trim(), GetSPWSPassword(), ddlSPWSAuthenticationType.SelectedValue, out message );
                    if( primariKeyFields != null )
                    {
                        foreach( string fieldName in primariKeyFields.Keys )
                        {
                            ddDisplayField.Items.Add( new System.Web.UI.WebControls.ListItem( primariKeyFields[ fieldName ], fieldName ) );
                            ddToolTipField.Items.Add( new System.Web.UI.WebControls.ListItem( primariKeyFields[ fieldName ], fieldName ) );
                            lstMouseOverField.Items.Add( new System.Web.UI.WebControls.ListItem( primariKeyFields[ fieldName ], fieldName ) );
                        }
                    }
                    else
                    {
                        // If both calls fail, the label ends up showing the second message,
                        // because it overwrites the first.
                        lbSPWSConnectionResult.ForeColor = System.Drawing.Color.Red;
                        lbSPWSConnectionResult.Text = message;
                        lbSPWSConnectionResult.Visible = true;
                    }
                    //get start/end fields
                    var startEndFields = SPWSDataSource.GetDateFieldOptions( tbSPWSSiteCollectionUrl.Text, ddlSPWSList.SelectedValue, cbSPWSAuthenticateAsCurrentUser.Checked, tbSPWSLogin.Text.Trim(), GetSPWSPassword(), ddlSPWSAuthenticationType.SelectedValue, out message );
                    if( startEndFields != null )
                    {
                        foreach( string fieldName in startEndFields.Keys )
                        {
                            // Date fields from the service fill both start and end, in the order
                            // the dictionary yields its keys.
                            ddStartField.Items.Add( new System.Web.UI.WebControls.ListItem( startEndFields[ fieldName ], fieldName ) );
                            ddEndField.Items.Add( new System.Web.UI.WebControls.ListItem( startEndFields[ fieldName ], fieldName ) );
                        }
                    }
                    else
                    {
                        lbSPWSConnectionResult.ForeColor = System.Drawing.Color.Red;
                        lbSPWSConnectionResult.Text = message;
                        lbSPWSConnectionResult.Visible = true;
                    }
                }
            }
        }

        /// <summary>
        /// Gets the sql fields.
        /// </summary>
        /// <param name="credentials">The credentials of the sql server.</param>
        /// <param name="dbName">Name of the db.</param>
        /// <param name="tableName">Name of the table.</param>
        /// <returns></returns>
        public DataTable GetSqlFields( Credentials credentials, string dbName, string tableName )
        {
            // Column schema for SQL fields, alongside the ID, Name, FieldType, Hidden,
            // ReadOnlyField and DateOnly columns of GetFields but with "Title" and "ReadOnly" as
            // names. Every row is marked as not hidden, not read-only and not date-only.
            DataTable sqlFields = new DataTable();
            sqlFields.Columns.Add( new DataColumn( "ID", typeof( string ) ) );
            sqlFields.Columns.Add( new DataColumn( "Title", typeof( string ) ) );
            sqlFields.Columns.Add( new DataColumn( "FieldType", typeof( string ) ) );
            sqlFields.Columns.Add( new DataColumn( "Hidden", typeof( bool ) ) );
            sqlFields.Columns.Add( new DataColumn( "ReadOnly", typeof( bool ) ) );
            sqlFields.Columns.Add( new DataColumn( "DateOnly", typeof( bool ) ) );

            DataRow dRow;
            // Opens dbName with the given credentials. There is no catch, so connection or query
            // errors reach the caller.
            using( SqlConnection conn = new SqlConnection( GetConnectionString( credentials, dbName ) ) )
            {
                string query = "\r\nSELECT [COLUMN_NAME], [DATA_TYPE]\r\nFROM [INFORMATION_SCHEMA].[COLUMNS]\r\nWHERE [TABLE_NAME] = @tableName";

                SqlDataAdapter sqlTables = new SqlDataAdapter( query, conn );
                sqlTables.SelectCommand.Parameters.AddWithValue( "@tableName", tableName ?? string.Empty );

                DataSet ds2 = new DataSet();

                sqlTables.Fill( ds2 );

                foreach( DataRow r in ds2.Tables[ 0 ].Rows )
                {
                    string type = r[ "DATA_TYPE" ].ToString().ToLower();
                    dRow = sqlFields.NewRow();

                    dRow[ "ID" ] = r[ "COLUMN_NAME" ].ToString();
                    dRow[ "Title" ] = r[ "COLUMN_NAME" ].ToString();
                    // "Text" is the default, and the two tests below may overwrite it.
                    dRow[ "FieldType" ] = "Text";
                    dRow[ "Hidden" ] = "false";
                    dRow[ "ReadOnly" ] = "false";
                    dRow[ "DateOnly" ] = "false";

                    // For example, "smalldatetime" ends as DateTime, "bigint" as Number, and
                    // "nvarchar" stays Text. A type matching both tests would end as Number, since
                    // that check runs last.
                    if( type.IndexOf( "datetime" ) >= 0 )
                    {
                        dRow[ "FieldType" ] = "DateTime";
                    }

                    if( type.IndexOf( "int" ) >= 0 )
                    {
                        dRow[ "FieldType" ] = "Number";
                    }

                    sqlFields.Rows.Add( dRow );
                    sqlFields.AcceptChanges();

                }
                conn.Close();
            }
            return sqlFields;
        }
    }
        #endregion
}
