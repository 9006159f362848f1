using System;
using System.Collections;
using System.ComponentModel;
using System.Web;
using System.Web.UI;
using System.Configuration.Provider;

namespace Prirador.SharePoint.FilterExpression
{
  /// <summary>
  /// Represents a data source control that binds to the FilterExpressionProvider.
  /// </summary>
  internal class FilterExpressionDataSource : HierarchicalDataSourceControl, IDataSource, IListSource
  {
    #region Fields
    private FilterExpressionProvider _provider;
    private ICollection _viewNames;
    private const string DefaultViewName = "DefaultView";
    #endregion

    #region Privtate methods
    /// <summary>
    /// Get a list of DataSources from the current DataSourceControl
    /// </summary>
    /// <returns>
    /// An <see cref="IList"/>, or <see langword="null"/> in design mode.
    /// </returns>
    IList IListSource.GetList()
    {
      // Returns null in design mode so designers do not touch the provider.
      if (this.DesignMode)
      {
        return null;
      }
      return this.GetList();
    }

    /// <summary>
    /// Return whether the current data source supports multiple 
    /// <see cref="FilterExpressionDataSourceView"/> objects
    /// </summary>
    /// <returns>
    /// <see langword="false"/> in design mode; otherwise the value of <see cref="ContainsListCollection"/>.
    /// </returns>
    /// <see cref="FilterExpressionDataSourceView"/>
    bool IListSource.ContainsListCollection
    {
      get
      {
        if (this.DesignMode)
        {
          return false;
        }
        else
        {
          return this.ContainsListCollection;
        }
      }
    }

    /// <summary>
    /// Gets the named view of the current data source.
    /// </summary>
    DataSourceView IDataSource.GetView(string viewName)
    {
      return this.GetView(viewName);
    }

    /// <summary>
    /// Gets the names of the views supported by the current data source control.
    /// </summary>
    /// <returns>
    /// An <see cref="ICollection"/> of view names.
    /// </returns>
    ICollection IDataSource.GetViewNames()
    {
      return this.GetViewNames();
    }

    event EventHandler IDataSource.DataSourceChanged
    {
      add
      {
        ((IHierarchicalDataSource)this).DataSourceChanged += value;
      }
      remove
      {
        ((IHierarchicalDataSource)this).DataSourceChanged -= value;
      }
    }

    /// <summary>
    /// Gets the names of the views of this data source control
    /// </summary>
    /// <returns>
    /// An <see cref="ICollection"/> of view names.
    /// </returns>
    public virtual ICollection GetViewNames()
    {
      if (this._viewNames == null)
      {
        this._viewNames = new string[] { DefaultViewName };
      }

      return this._viewNames;
	}
    #region HierarchicalDataSourceControl members
	protected override HierarchicalDataSourceView GetHierarchicalView(string viewPath)
	{
		// Hierarchical views are not supported; any hierarchical binding throws here.
		throw new Exception("The method or operation is not implemented.");
	}
	#endregion

		/// <summary>
		/// Ensures that a provider is available; no view is returned.
		/// </summary>
		/// <param name="viewName">The name of the view.</param>
		/// <returns>
		/// <see langword="null"/>
		/// </returns>
		public virtual DataSourceView GetView(string viewName)
    {
      // Only checks that a provider can be resolved; callers always get a null view.
      if (FilterProvider == null)
      {
        throw new HttpException("Default provider not found.");
      }
     
      return null;
    }
    #endregion

    #region Public methods
    /// <summary>
    /// Get a list of DataSources from the current DataSourceControl
    /// </summary>
    /// <returns>
    /// An <see cref="IList"/> of <see cref="FilterExpressionDataSourceView"/> data source control
    /// </returns>
    /// <see cref="FilterExpressionDataSourceView"/>
    public virtual IList GetList()
    {
      return ListSourceHelper.GetList(this);
    }

    /// <summary>
    /// Gets a value indiciating whether the <see cref="FilterExpressionDataSourceView"/> data source control
    /// supports multiple views.
    /// </summary>
    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public virtual bool ContainsListCollection
    {
      get
      {
        return ListSourceHelper.ContainsListCollection(this);
      }
    }

    /// <summary>
    /// Gets a the specified <see cref="FilterExpressionProvider"/> for this data source
    /// </summary>
    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public FilterExpressionProvider FilterProvider
    {
      get
      {
        if (_provider == null)
        {
          if (string.IsNullOrEmpty(ProviderName))
          {
            // With no ProviderName the static default is used, and that needs DefaultProvider set
            // in configuration.
            _provider = FilterExpression.Provider;
            if (_provider == null)
              throw new HttpException("Default provider not found.");
          }
          else
          {
            _provider = FilterExpression.Providers[ProviderName];
            if (_provider == null)
              throw new HttpException("Default provider not found.");
          }
        }
        return _provider;
      }
      set
      {
        // The change event fires only when the provider really changes.
        if (_provider != value)
        {
          _provider = value;
          OnDataSourceChanged(EventArgs.Empty);
        }
      }
    }

    /// <summary>
    /// Gets or sets the specific data provider used by this data source control.
    /// </summary>
		[DefaultValue(""), Category("Behavior")]
		public virtual string ProviderName
    {
      get
      {
        string s = ViewState["FilterExpressionProvider"] as string;
        if (s != null)
          return s;
        else
          return string.Empty;
      }
      set
      {
        if (value != ProviderName)
        {
          // The cached provider is dropped so the next read resolves it by the new name.
          _provider = null;
          ViewState["FilterExpressionProvider"] = value;
          OnDataSourceChanged(EventArgs.Empty);
        }
      }
    }
		#endregion
		
	}
}
