/*
 * Layouts pages that answer client requests with plain text, mostly JSON. During init, the query
 * string is parsed into a RequestParameter for the service kind that each subclass names through
 * Type. During load, the subclass produces its response and the base writes it. Any exception in
 * either step is serialized as a JsonException and written in place of the result. The subclasses
 * update an item's choice value, return one or many items as JSON, or list the views of a list.
 */
using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using System.Web;
using Prirador.KanbanTaskManager.Helpers;

namespace Prirador.KanbanTaskManager.Services
{
    public abstract class ServiceBase : LayoutsPageBase
    {
        #region Fields

        /// <summary>
        /// Filled during init; subclasses read the list, view, item, field IDs and value from it.
        /// </summary>
        protected RequestParameter _parameters;

        #endregion Fields

        #region Properties

        #region Protected Properties

        protected abstract ServicesType Type { get; }

        #endregion Protected Properties

        #endregion Properties

        #region Internal Methods

        internal abstract string GenerateResponse();

        #endregion Internal Methods

        #region Protected Methods

        protected override void OnInit(EventArgs e)
        {
            try
            {
                // If parsing fails, the error JSON is written and Response.End aborts the request,
                // so load never runs with a null _parameters.
                _parameters = new RequestParameter(Request.QueryString, Type);
            }
            catch (Exception ex)
            {
                JsonObject error = new JsonException(ex);
                Output(error.ToJson());
            }
        }

        protected override void OnLoad(EventArgs e)
        {
            string result = string.Empty;
            try
            {
                // Any failure in the subclass becomes error JSON and goes out through the same
                // write path as a success.
                result = GenerateResponse();
            }
            catch (Exception ex)
            {
                JsonObject error = new JsonException(ex);
                result = error.ToJson();
            }

            Output(result);
        }

        /// <summary>
        /// Clears anything already buffered so only the result is sent; Response.End then stops the
        /// rest of the page life cycle.
        /// </summary>
        private void Output(string result)
        {
            Response.Clear();
            Response.Write(result);
            Response.End();
        }

        #endregion Protected Methods
    }

    public class UpdateItem : ServiceBase
    {
        #region Properties

        #region Protected Properties

        protected override ServicesType Type
        {
            get
            {
                return ServicesType.Update;
            }
        }

        #endregion

        #endregion Properties

        #region Internal Methods

        /// <summary>
        /// Sets the item's choice field to the requested value and saves it with item.Update,
        /// returning an empty body on success.
        /// </summary>
        internal override string GenerateResponse()
        {
            var item = _parameters.ListInstance.GetItemById(_parameters.ItemId);
            item[_parameters.ChoicesFieldId] = _parameters.Value;
            item.Update();
            return string.Empty;
        }
        #endregion Internal Methods
    }

    public class GetItem : ServiceBase
    {
        #region Properties

        #region Protected Properties

        protected override ServicesType Type
        {
            get
            {
                return ServicesType.Item;
            }
        }

        #endregion Protected Properties

        #endregion Properties

        #region Internal Methods

        internal override string GenerateResponse()
        {
            var item = _parameters.ListInstance.GetItemById(_parameters.ItemId);
            // Loads the item by ID and converts it with the same parameters that the list query
            // uses.
            return new JsonItem(item, _parameters).ToJson();
        }

        #endregion Internal Methods
    }

    public class GetItems : ServiceBase
    {
        #region Properties

        #region Protected Properties

        protected override ServicesType Type
        {
            get
            {
                return ServicesType.Items;
            }
        }

        #endregion Protected Properties

        #endregion Properties

        #region Internal Methods

        internal override string GenerateResponse()
        {
            // The query starts from the configured view's filter and order, and ViewFields then
            // narrows the returned columns to the card fields.
            SPQuery query = new SPQuery(_parameters.ViewInstance);
            query.ViewFields = SPHelper.GetViewFields(_parameters);
            SPListItemCollection itemCollection = _parameters.ListInstance.GetItems(query);

            JsonObjects items = new JsonObjects();
            JsonItem itemJson;
            // Produces one JsonItem per result, in query order.
            foreach (SPListItem item in itemCollection)
            {
                itemJson = new JsonItem(item, _parameters);
                items.Add(itemJson);
            }

            return items.ToJson();
        }

        #endregion Internal Methods
    }

    public class GetViews : ServiceBase
    {
        #region Properties

        #region Protected Properties

        protected override ServicesType Type
        {
            get
            {
                return ServicesType.Views;
            }
        }

        #endregion Protected Properties

        #endregion Properties

        #region Internal Methods

        internal override string GenerateResponse()
        {
            // Returns the title and ID of every view of the list, whichever view the parameters
            // name.
            var views = _parameters.ListInstance.Views;
            JsonObjects jViews = new JsonObjects();
            foreach (SPView view in views)
            {
                JsonView jView = new JsonView(view);
                jViews.Add(jView);
            }

            return jViews.ToJson();
        }

        #endregion Internal Methods
    }
}
