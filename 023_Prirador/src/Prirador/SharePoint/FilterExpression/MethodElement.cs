using System;

namespace Prirador.SharePoint.FilterExpression
{
    /// <summary>
    /// Represents a filter method. Contains method key, name, description, custom control path and a collection of parameters.
    /// </summary>
   [Serializable]
   public class MethodElement
    {
       private string _key;
       private string _name;
       private string _description;
       /// <summary>
       /// Stays null until set; null leaves the method on the built-in editor, so readers must
       /// check before loading a control from it.
       /// </summary>
       private string _customControlPath = null;
       private string _customControlType = null;
       /// <summary>
       /// Starts as an empty collection so a method built without parameters never hands out null;
       /// the Params setter can still replace it with null.
       /// </summary>
       private MethodElementParams _params = new MethodElementParams();

       /// <summary>
       /// Parameterless constructor lets the [Serializable] type be rebuilt by serializers; every
       /// string field then stays null.
       /// </summary>
       public MethodElement()
       { }

       /// <summary>
       /// Sets only the key; name and description stay null until assigned.
       /// </summary>
       public MethodElement(string c)
       {
           this.Key = c;
       }

       public MethodElement(string c, string e, string m)
       {
           this.Key = c;
           this.Name = e;
           this.Description = m;
       }

       /// <summary>
       /// Stores the given collection as is, replacing the empty default, so a null argument leaves
       /// Params null.
       /// </summary>
       public MethodElement(string c, string e, string m, MethodElementParams x)
       {
           this.Key = c;
           this.Name = e;
           this.Description = m;
           this.Params = x;
       }

       /// <summary>
       /// Gets or sets Key object.
       /// </summary>
       /// <returns>
       /// An <see cref="T:System.String"/> that is the property value.
       /// </returns>
       public string Key
       {
           get { return _key; }
           set { _key = value; }
       }
       /// <summary>
       /// Gets or sets Name object.
       /// </summary>
       /// <returns>
       /// An <see cref="T:System.String"/> that is the property value.
       /// </returns>
       public string Name
       {
           get { return _name; }
           set { _name = value; }
       }
       /// <summary>
       /// Gets or sets Description object.
       /// </summary>
       /// <returns>
       /// An <see cref="T:System.String"/> that is the property value.
       /// </returns>
       public string Description
       {
           get { return _description; }
           set { _description = value; }
       }
       /// <summary>
       /// Gets or sets CustomControlPath object.
       /// </summary>
       /// <returns>
       /// An <see cref="T:System.String"/> that is the property value.
       /// </returns>
       public string CustomControlPath
       {
           get { return _customControlPath; }
           set { _customControlPath = value; }
       }

        /// <summary>
        /// Gets or sets CustomControlType object.
        /// </summary>
        public string CustomControlType
        {
            get { return _customControlType; }
            set { _customControlType = value; }
        }


        /// <summary>
       /// Gets or sets Params object.
       /// </summary>
       /// <returns>
       /// A <see cref="T:Prirador.SharePoint.FilterExpression.MethodElementParams"/> that is the property value.
       /// </returns>
       public MethodElementParams Params
       {
           get { return _params; }
           set { _params = value; }
       }
   }
}
