/*
 * Exposes a filter-expression provider as an ASP.NET hierarchical data source that also answers
 * the flat IDataSource and IListSource interfaces. The explicit interface members forward to
 * public virtual ones, except that the IListSource members return null or false in design mode.
 * The provider is resolved lazily from a name kept in ViewState, falling back to the default
 * FilterExpression.Provider, and changing either the name or the provider raises
 * DataSourceChanged.
 */
namespace Prirador.SharePoint.FilterExpression
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Web;
    using System.Web.Configuration;
    using System.Web.UI;
    using System.Security.Permissions;
    using System.ComponentModel;

    internal class FilterExpressionDataSource : HierarchicalDataSourceControl, IDataSource, IListSource
    {
        private const string DefaultViewName = "DefaultView";

        private FilterExpressionProvider _provider;
        private ICollection _viewNames;

        IList IListSource.GetList()
        {
            if (DesignMode)
            {
                return (null);
            }
            return (GetList());
        }

        bool IListSource.ContainsListCollection 
        {
            get 
            {
                if (DesignMode)
                {
                    return (false);
                }
                return (ContainsListCollection);
            }
        }

        DataSourceView IDataSource.GetView(string viewName) 
        {
            return (GetView(viewName)); 
        }
           
        ICollection IDataSource.GetViewNames() 
        {
            return (GetViewNames()); 
        }

        event EventHandler IDataSource.DataSourceChanged 
        {
            // The flat IDataSource event is wired to the hierarchical DataSourceChanged event, so
            // subscribers through either interface receive the same notifications.
            add { ((IHierarchicalDataSource)this).DataSourceChanged += value; }
            remove { ((IHierarchicalDataSource)this).DataSourceChanged -= value; }
        }
        
        public virtual ICollection GetViewNames() 
        {
            // Created once and reused; the only view name is "DefaultView".
            if (_viewNames == null)
            {
                _viewNames = new string[] { DefaultViewName };
            }
            return (_viewNames);
        }
        
        protected override HierarchicalDataSourceView GetHierarchicalView(string viewPath)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public virtual DataSourceView GetView(string viewName) 
        {
            // Reading Provider resolves it and throws HttpException itself when none is found;
            // when a provider exists the method returns null.
            if (this.Provider == null)
            {
                throw new HttpException("Default provider not found.");
            }
            return null;
        }

        /// <summary>
        /// GetList method returns a list of FilterExpressionDataSource objects.
        /// </summary>
        /// <returns></returns>
        public virtual IList GetList() 
        {
            // ListSourceHelper.GetList wraps this control so it can be bound as a list source.
            return (ListSourceHelper.GetList(this));
        }

        [
            DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden),
            Browsable(false)
        ]
        public virtual bool ContainsListCollection 
        {
            get 
            { 
                return (ListSourceHelper.ContainsListCollection(this));
            }
        }
        
        [
            Browsable(false),
            DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)
        ]
        public FilterExpressionProvider Provider
        {
            get 
            {
                // Resolved once and cached in _provider until FilterExpressionProvider changes. An
                // empty name uses FilterExpression.Provider and any other name is looked up in
                // FilterExpression.Providers; either way a null result throws HttpException with
                // the same message.
                if (_provider == null)
                {
                    if (String.IsNullOrEmpty(this.FilterExpressionProvider))
                    {
                        _provider = FilterExpression.Provider;
                        if (_provider == null)
                        {
                            throw new HttpException("Default provider not found.");
                        }
                    }
                    else
                    {
                        _provider = FilterExpression.Providers[this.FilterExpressionProvider];
                        if (_provider == null)
                        {
                            throw new HttpException("Default provider not found.");
                        }
                    }
                }
                return (_provider);
            }
            set
            {
                // Only a different reference raises DataSourceChanged; assigning the same provider
                // again does nothing.
                if ((_provider != value))
                {
                    _provider = value;
                    OnDataSourceChanged(EventArgs.Empty);
                }
            }
        }
        
        [
            DefaultValue(""),
            Category("Behavior")
        ]
        public virtual string FilterExpressionProvider
        {
            get
            {
                // Kept in ViewState so it survives postbacks; a missing entry reads as an empty
                // string.
                string providerName = ViewState["FilterExpressionProvider"] as string;
                if (providerName != null)
                {
                    return providerName;
                }
                return String.Empty;
            }
            set
            {
                if (value != FilterExpressionProvider)
                {
                    // Clearing _provider makes the next Provider read resolve the new name.
                    _provider = null;
                    ViewState["FilterExpressionProvider"] = value;
                    OnDataSourceChanged(EventArgs.Empty);
                }
            }
        }
    }
}
