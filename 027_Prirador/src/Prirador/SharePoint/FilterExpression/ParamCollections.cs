/*
 * Describes methods that a filter node can carry in its Method property. Each MethodElement has a
 * key, a display name, a description, an optional custom control path and type, and an untyped
 * parameter list. MethodElementCollection finds a method by key, and MethodElementParams is the
 * parameter list.
 */
using System;

namespace Prirador.SharePoint.FilterExpression {
  [Serializable()]
  public class MethodElement {
    private string _key;
    private string _name;
    private string _description;
    private string _customControlPath;
    private string _customControlType;
    /// <summary>
    /// Starts as an empty list, so Params is non-null unless null is set through the setter or the
    /// four-argument constructor.
    /// </summary>
    private MethodElementParams _params = new MethodElementParams();

    public MethodElement() { }

    public MethodElement(string key) {
      Key = key;
    }

    public MethodElement(string key, string name, string description) {
      Key = key;
      Name = name;
      Description = description;
    }

    public MethodElement(string key, string name, string description, MethodElementParams parameters) {
      Key = key;
      Name = name;
      Description = description;
      Params = parameters;
    }

    public string Key {
      get { return _key; }
      set { _key = value; }
    }

    public string Name {
      get { return _name; }
      set { _name = value; }
    }

    public string Description {
      get { return _description; }
      set { _description = value; }
    }

    public string CustomControlPath {
      get { return _customControlPath; }
      set { _customControlPath = value; }
    }

    public string CustomControlType {
      get { return _customControlType; }
      set { _customControlType = value; }
    }

    public MethodElementParams Params {
      get { return _params; }
      set { _params = value; }
    }

  }

  [Serializable()]
  public class MethodElementCollection : System.Collections.ObjectModel.Collection<MethodElement> {

    /// <summary>
    /// A linear search that returns the first element whose Key matches. A later element with the
    /// same key is never returned, and a missing key gives null rather than an exception.
    /// </summary>
    public MethodElement this[string key] {
      get {
        foreach (MethodElement ce in this) {
          if (ce.Key == key)
            return ce;
        }
        return null;
      }
    }
  }

  [Serializable()]
  public class MethodElementParams : System.Collections.ObjectModel.Collection<object> {
    public MethodElementParams() { }

    /// <summary>
    /// Each argument becomes one entry, in order; new MethodElementParams(5, "x") holds two items.
    /// </summary>
    public MethodElementParams(params object[] param) {
      foreach (var p in param)
        Add(p);
    }
  }
}
