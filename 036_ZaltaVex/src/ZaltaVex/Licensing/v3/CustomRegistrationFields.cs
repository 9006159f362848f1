using System;
using System.Collections.Generic;

namespace ZaltaVex.Licensing.v3
{
  /// <summary>
  /// Discloses a custom registration field used in a license request.
  /// </summary>
  [Serializable()]
  internal sealed class CustomRegistrationField : IChange
  {
    private bool _isReadOnly;
    private ChangedEventHandler Changed;

    /// <summary>
    /// Notifies when an object has been changed
    /// </summary>
    public event ChangedEventHandler FieldChanged
    {
      add
      {
        // Backs FieldChanged by hand with Delegate.Combine and Remove on a private field; removing
        // a handler that was never added leaves the list unchanged.
        Changed = (ChangedEventHandler)Delegate.Combine(Changed, value);
      }
      remove
      {
        Changed = (ChangedEventHandler)Delegate.Remove(Changed, value);
      }
    }

    private void NotifyChanged(PropertyChangedEventArgs args)
    {
      // Handlers are looked up on each call; with no subscribers a change is stored silently.
      if (Changed != null)
      {
        Changed(this, args);
      }
    }

    /// <summary>
    /// Initializes a new instance of the CustomRegistrationField class.
    /// </summary>
    public CustomRegistrationField()
    {
    }
    /// <summary>
    /// Initializes a new instance of the CustomRegistrationField class with the specified properties.
    /// </summary>
    /// <param name="name">A field name.</param>
    /// <param name="displayName">A display name.</param>
    /// <param name="fieldType">A field data type.</param>
    /// <param name="customTypeName">A custom type name.</param>
    public CustomRegistrationField(string name, string displayName, CustomFieldType fieldType, string customTypeName)
    {
      _name = name;
      _displayName = displayName;
      _fieldType = fieldType;
      _customTypeName = customTypeName;
    }
    /// <summary>
    /// Gets or sets a field name.
    /// </summary>
    public string Name
    {
      get { return _name; }
      set
      {
        // The read-only check runs before the equality test, so assigning the current value to a
        // locked field still throws.
        EnsureNotReadOnly();
        // String comparison is ordinal and case-sensitive, so changing only the case of a name
        // still raises FieldChanged.
        if (_name != value)
        {
          _name = value;
          this.NotifyChanged(new PropertyChangedEventArgs("Name", this));
        }
      }
    }
    
    private string _name;
    /// <summary>
    /// Gets or sets a display name.
    /// </summary>
    public string DisplayName
    {
      get { return _displayName; }
      set
      {
        EnsureNotReadOnly();
        if (_displayName != value)
        {
          _displayName = value;
          this.NotifyChanged(new PropertyChangedEventArgs("DisplayName", this));
        }
      }
    }
    
    private string _displayName;
    /// <summary>
    /// Gets or sets a field data type.
    /// </summary>
    public CustomFieldType FieldType
    {
      get { return _fieldType; }
      set
      {
        EnsureNotReadOnly();
        if (_fieldType != value)
        {
          _fieldType = value;
          this.NotifyChanged(new PropertyChangedEventArgs("FieldType", this));
        }
      }
    }
    
    private CustomFieldType _fieldType;
    /// <summary>
    /// Gets or sets a custom type name.
    /// </summary>
    public string CustomTypeName
    {
      get { return _customTypeName; }
      set
      {
        EnsureNotReadOnly();
        if (_customTypeName != value)
        {
          _customTypeName = value;
          this.NotifyChanged(new PropertyChangedEventArgs("CustomTypeName", this));
        }
      }
    }
    
    private string _customTypeName;

    /// <summary>
    /// Returns a String that represents the current Object.
    /// </summary>
    /// <returns>A String that represents the current Object.</returns>
    public override string ToString()
    {
      // With a display name the result pairs both, e.g. DisplayName "E-mail", Name "email" gives
      // "E-mail (email)"; a null name then shows as "E-mail ()".
      if (_displayName != null)
      {
        return string.Format("{0} ({1})", _displayName, _name);
      }
      else if (_name != null)
      {
        return _name;
      }
      return base.ToString();
    }

    void IChange.Apply()
    {
      // One-way latch: nothing here clears it, so after Apply every setter throws, even one that
      // would not change the value.
      _isReadOnly = true;
    }

    private void EnsureNotReadOnly()
    {
      if (_isReadOnly)
      {
        throw new SecureLicenseException("E_LicenseReadOnly");
      }
    }
  }

  /// <summary>
  /// Contains a collection of CustomRegistrationField objects.
  /// </summary>
  [Serializable()]
  internal sealed class CustomRegistrationFieldCollection : WithEventsCollection
  {
    /// <summary>
    /// Initializes a new instance of the CustomRegistrationFieldCollection class.
    /// </summary>
    public CustomRegistrationFieldCollection()
    {
    }
    /// <summary>
    /// Gets or sets an individual field.
    /// </summary>
    public new CustomRegistrationField this[int index]
    {
      get
      {
        // The "as" cast yields null when the stored item is not a CustomRegistrationField instead
        // of throwing.
        return _items[index] as CustomRegistrationField;
      }
      // Writes straight to the inner list, unlike the field setters, so it is not refused by a
      // locked field.
      set { _items[index] = value; }
    }
    /// <summary>
    /// Gets a custom field with the specified name.
    /// </summary>
    public CustomRegistrationField this[string name]
    {
      get
      {
        foreach (CustomRegistrationField field in this)
        {
          // Case-insensitive match, so "Email" and "EMAIL" name the same field; the first match in
          // collection order wins and null is returned when none matches, including on an empty
          // collection.
          if (string.Compare(field.Name, name, true) == 0)
          {
            return field;
          }
        }
        return null;
      }
    }
    /// <summary>
    /// Adds a field to the collection.
    /// </summary>
    /// <param name="value">A CustomRegistrationField to add.</param>
    public void AddField(CustomRegistrationField value)
    {
      // Duplicate names are not rejected here, so a later field of the same name is unreachable
      // through the string indexer.
      _items.Add(value);
    }
    /// <summary>
    /// Inserts a field into the collection at the specified index.
    /// </summary>
    /// <param name="index">A 32-bit integer indicating where to insert the field.</param>
    /// <param name="value">A CustomRegistrationField to insert.</param>
    public void InsertField(int index, CustomRegistrationField value)
    {
      _items.Insert(index, value);
    }
    /// <summary>
    /// Removes a field from the collection.
    /// </summary>
    /// <param name="value">The CustomRegistrationField instance to remove.</param>
    public void RemoveField(CustomRegistrationField value)
    {
      // Removing a field that is not present leaves the collection unchanged.
      _items.Remove(value);
    }
    /// <summary>
    /// Copies the entire CustomRegistrationFieldCollection to a compatible 
    /// one-dimensional Array, starting at the specified index of the target array.
    /// </summary>
    /// <param name="array">The one-dimensional Array that is the destination of 
    /// the elements copied.</param>
    /// <param name="index">The zero-based index in the Array at which copying  
    /// begins.</param>
    public void CopyFieldsTo(CustomRegistrationField[] array, int index)
    {
      _items.CopyTo(array, index);
    }
    /// <summary>
    /// Returns the index within the collection of the specified field.
    /// </summary>
    /// <param name="value">The instance to find the index of.</param>
    public int IndexOfField(CustomRegistrationField value)
    {
      return _items.IndexOf(value);
    }
    /// <summary>
    /// Determines if a specified field exists.
    /// </summary>
    /// <param name="value">The instance to find.</param>
    public bool ContainsField(CustomRegistrationField value)
    {
      return _items.Contains(value);
    }
    
  }
}
