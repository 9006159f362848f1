/*
 * Exposes a filter expression provider as a Web Forms data source that page controls can bind to.
 * The explicit IListSource and IDataSource members forward to public virtual methods, and the list
 * members return empty answers in design mode. The provider is resolved lazily from ProviderName,
 * which is kept in view state, or else from the default provider, and then cached in a field.
 * Changing ProviderName or DefaultProvider clears or replaces that cache and raises the
 * data-source-changed notification.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Web;
using System.Web.UI;

namespace Prirador.SharePoint.FilterExpression
{
    internal class FilterExpressionDataSource : HierarchicalDataSourceControl, IDataSource, IListSource
    {
        /// <summary>
        /// Cached provider; null means it is resolved on the next DefaultProvider read, and the
        /// ProviderName setter resets it so a new name takes effect.
        /// </summary>
        private FilterExpressionProvider provider;
        /// <summary>
        /// Built on the first GetViewNames call and reused after that.
        /// </summary>
        private ICollection viewNames;
        private const string DefaultViewName = "DefaultView";


        #region IListSource Members

        IList IListSource.GetList()
        {
            // In the designer no list is produced and ListSourceHelper is not called.
            if (this.DesignMode)
            {
                return null;
            }
            return GetList();
        }

        bool IListSource.ContainsListCollection
        {
            get {
                if (this.DesignMode)
                {
                    return false;
                }
                return ContainsListCollection;
            }
        }


        #endregion
        #region IDataSource Members

        DataSourceView IDataSource.GetView(string viewName)
        {
            return GetView(viewName);
        }

        ICollection IDataSource.GetViewNames()
        {
            return GetViewNames();
        }

        event EventHandler IDataSource.DataSourceChanged
        {
            // Routes IDataSource subscriptions to the hierarchical event, so one
            // OnDataSourceChanged call reaches listeners of both interfaces.
            add { ((IHierarchicalDataSource)this).DataSourceChanged += value; }
            remove { ((IHierarchicalDataSource)this).DataSourceChanged -= value; }
        }

        #endregion

        public virtual ICollection GetViewNames()
        {
            // A single-entry collection holding "DefaultView", cached after the first call.
            return viewNames ?? (viewNames = new[] { DefaultViewName });
        }

        protected override HierarchicalDataSourceView GetHierarchicalView(string viewPath)
        {
            throw new System.Exception("The method or operation is not implemented.");
        }

        public virtual DataSourceView GetView(string viewName)
        {
            // Reading DefaultProvider forces provider resolution, which itself throws
            // HttpException when no provider can be found.
            if (DefaultProvider == null)
                throw new HttpException("Default provider not found.");

            return null;
        }

        public virtual IList GetList()
        {
            // Passes this control to the framework helper as the IDataSource, so the result
            // depends on GetViewNames and GetView.
            return (IList)ListSourceHelper.GetList(this);
        }

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public virtual bool ContainsListCollection
        {
            get
            {
                return ListSourceHelper.ContainsListCollection(this);
            }
        }

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public FilterExpressionProvider DefaultProvider
        {
            get {
                // A named provider is looked up in FilterExpression.Providers, otherwise
                // FilterExpression.Provider is used; for example, ProviderName "" picks
                // FilterExpression.Provider.
                if (provider == null)
                {
                    if (!string.IsNullOrEmpty(ProviderName))
                        provider = FilterExpression.Providers[ProviderName];
                    else
                        provider = FilterExpression.Provider;

                    // On failure the field stays null, so a later read tries the lookup again.
                    if (provider == null)
                        throw new HttpException("Default provider not found.");
                }
                return provider;
            }
            set {
                // Reference comparison: assigning the same instance again raises no change event.
                if ((object)provider != (object)value)
                {
                    provider = value;
                    OnDataSourceChanged(EventArgs.Empty);
                }
            }
        }

        [Category("Behavior")]
        [DefaultValue("")]
        public virtual string ProviderName
        {
            get {
                // A missing view state entry yields an empty string, never null.
                string s = ViewState["FilterExpressionProvider"] as string;
                if (s != null)
                    return s;

                return string.Empty;
            }
            set {
                // Only a real change clears the cached provider and notifies listeners; for
                // example, setting "A" twice raises the event once.
                if (value != ProviderName)
                {
                    provider = null;
                    ViewState["FilterExpressionProvider"] = value;
                    OnDataSourceChanged(EventArgs.Empty);
                }
            }
        }
    }
}
