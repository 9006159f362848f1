/*
 * A serializable list of parameter objects. The params constructor adds its arguments in order, so
 * new MethodElementParams(a, b) holds a, then b.
 */
namespace Prirador.SharePoint.FilterExpression
{
    using System;
    using System.Collections.ObjectModel;

    #region MethodElementParams

    /// <summary>
    /// Method Element Params.
    /// </summary>
    [Serializable]
    public class MethodElementParams : Collection<object>{

        public MethodElementParams(){}

        /// <summary>
        /// Passing a null array as param makes the foreach throw NullReferenceException.
        /// </summary>
        public MethodElementParams(params object[] param){
            foreach(object o in param){
                this.Add(o);
            }
        }
    }
    #endregion
}
