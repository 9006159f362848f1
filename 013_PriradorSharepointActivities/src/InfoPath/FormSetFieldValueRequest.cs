/*
 * Holds one queued form-field write: the target helper, the XPath, the value and how to apply it.
 */
using System;

namespace Prirador.Sharepoint.Activities.InfoPath
{
  [Serializable]
  class FormSetFieldValueRequest
  {
    public IPAccessHelper IPAccessHelper;
    public string PropertyPath;
    public string PropertyValue;
    public FieldValueKind SetValueType;
  }
}
