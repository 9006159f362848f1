/*
 * Holds data classes for Taxonomy web service calls: completed-event argument types that carry
 * result lists, and response wrappers whose single d property holds a return object with a Type
 * string and a Content list. A response is read into a *Response object; its d.Content list is
 * then what a matching *EventArgs carries to the handler. Each EventArgs Items getter calls
 * RaiseExceptionIfNecessary first. Reading Items on a failed or cancelled call therefore throws
 * instead of returning a partial list. The KnownType attributes tell DataContract serialization
 * which return-object type can appear in d.
 */
using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Windows.Controls.Primitives;
using System.Collections.Generic;

namespace Microsoft.SharePoint.Taxonomy.WebServices
{
  public class GetChildTermsInTermWithPagingComletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs
  {
    /// <summary>
    /// This public field reads the same list as Items but does not rethrow a stored error or
    /// cancellation.
    /// </summary>
    public List<TermStoreGenericObject> _items;
    public List<TermStoreGenericObject> Items
    {
      get
      {
        // AsyncCompletedEventArgs throws here when Error is set or Cancelled is true, so handlers
        // should check those before touching Items.
        this.RaiseExceptionIfNecessary();
        return this._items;
      }
      private set
      {
        _items = value;
      }
    }

    public GetChildTermsInTermWithPagingComletedEventArgs(List<TermStoreGenericObject> items, Exception exception, bool cancelled, object userState) :
        base(exception, cancelled, userState)
    {
      this.Items = items;
    }
  }

  /// <summary>
  /// ОТвет на запро.
  /// </summary>
  [KnownType(typeof(GetChildTermsInTermWithPagingReturnObject))]
  public class GetChildTermsInTermWithPagingResponse
  {
    /// <summary>
    /// Backing field for d, which holds the whole payload of the response.
    /// </summary>
    GetChildTermsInTermWithPagingReturnObject _d;
    public GetChildTermsInTermWithPagingReturnObject d
    {
      get { return _d; }
      set { _d = value; }
    }
  }

  /// <summary>
  /// Content holds the child terms of the requested term, and Type holds the type string sent with
  /// them.
  /// </summary>
  public class GetChildTermsInTermWithPagingReturnObject
  {
    string _Type;
    List<TermStoreGenericObject> _Content;

    public string Type
    {
      get { return _Type; }
      set { _Type = value; }
    }

    public List<TermStoreGenericObject> Content
    {
      get { return _Content; }
      set { _Content = value; }
    }
  }

  /// <summary>
  /// Completion arguments for a suggestions request; Items holds the groups of suggestions.
  /// </summary>
  public class GetSuggestionsComletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs
  {
    public List<SuggestionGroupReturnObject> _items;
    public List<SuggestionGroupReturnObject> Items
    {
      get
      {
        // Same guard as in the paging event args: an errored or cancelled call throws here instead
        // of returning the list.
        this.RaiseExceptionIfNecessary();
        return this._items;
      }
      private set
      {
        _items = value;
      }
    }

    public GetSuggestionsComletedEventArgs(List<SuggestionGroupReturnObject> items, Exception exception, bool cancelled, object userState) :
        base(exception, cancelled, userState)
    {
      this.Items = items;
    }
  }

  [KnownType(typeof(SuggestionsReturnObject))]
  public class GetSuggestionsResponse
  {
    SuggestionsReturnObject _d;
    public SuggestionsReturnObject d
    {
      get { return _d; }
      set { _d = value; }
    }
  }

  /// <summary>
  /// ОТвет на запро.
  /// </summary>
  [KnownType(typeof(PreloadTermsForTermResponseReturnObject))]
  public class PreloadTermsForTermResponse
  {
    /// <summary>
    /// Backing field for the d payload, which is read as PreloadTermsForTermResponseReturnObject.
    /// </summary>
    PreloadTermsForTermResponseReturnObject _d;
    public PreloadTermsForTermResponseReturnObject d
    {
      get { return _d; }
      set { _d = value; }
    }
  }

  /// <summary>
  /// Same Type and Content shape as GetChildTermsInTermWithPagingReturnObject, but Content holds
  /// TermStoreGenericParent items.
  /// </summary>
  public class PreloadTermsForTermResponseReturnObject
  {
    string _Type;
    List<TermStoreGenericParent> _Content;

    public string Type
    {
      get { return _Type; }
      set { _Type = value; }
    }

    public List<TermStoreGenericParent> Content
    {
      get { return _Content; }
      set { _Content = value; }
    }
  }

  /// <summary>
  /// Completion arguments for a preload call, built from the Content of a
  /// PreloadTermsForTermResponseReturnObject.
  /// </summary>
  public class PreloadTermsForTermWithPagingEventArgs : System.ComponentModel.AsyncCompletedEventArgs
  {
    public List<TermStoreGenericParent> _items;
    public List<TermStoreGenericParent> Items
    {
      get
      {
        this.RaiseExceptionIfNecessary();
        return this._items;
      }
      private set
      {
        _items = value;
      }
    }

    public PreloadTermsForTermWithPagingEventArgs(List<TermStoreGenericParent> items, Exception exception, bool cancelled, object userState) :
        base(exception, cancelled, userState)
    {
      this.Items = items;
    }
  }

  /// <summary>
  /// One group of suggestions: a header, a flag for a new keyword, and the suggestions under it.
  /// </summary>
  public class SuggestionGroupReturnObject
  {
    string _HeaderField;
    bool _IsNewKeywordField ;
    List<SuggestionReturnObject> _SuggestionsField;

    /// <summary>
    /// Stores the list by reference in the same field that backs Suggestions, so it has the same
    /// effect as the Suggestions setter.
    /// </summary>
    public void ApplySuggestions(List<SuggestionReturnObject> value)
    {
      _SuggestionsField = value;
    }

    public string Header
    {
      get
      {
        return this._HeaderField;
      }
      set
      {
        this._HeaderField = value;
      }
    }

    public bool IsNewKeyword
    {
      get
      {
        return this._IsNewKeywordField;
      }
      set
      {
        this._IsNewKeywordField = value;
      }
    }

    public List<SuggestionReturnObject> Suggestions
    {
      get
      {
        return this._SuggestionsField;
      }
      set
      {
        this._SuggestionsField = value;
      }
    }
  }
}
