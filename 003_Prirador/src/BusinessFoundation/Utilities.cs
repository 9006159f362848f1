using System;

namespace Prirador.BusinessFoundation
{
    /// <summary>
    /// Common utilities
    /// </summary>
    internal class Utilities
    {
        /// <summary>
        /// Converts the string with resource directives into localized string
        /// usable inside of the web applications.            
        /// </summary>
        /// <param name="resourceExpression">Resource directive (in the form {funcName: params})</param>
        /// <returns>Localized string</returns>
        /// <remarks>If resource cannot be resolved (record does not exist) will return the original string.</remarks>
        internal static string ParseResourceExpression(string resourceExpression)
        {
            string expression = resourceExpression;
            // Only the first "{...}" segment is resolved. For "Save {Res:Btn}", key "Btn" is
            // looked up in class "Res" and "{Res:Btn}" is replaced throughout the input.
            if ((expression.IndexOf("{") >= 0) && (expression.IndexOf("}") >= 0) && (expression.IndexOf("}") > expression.IndexOf("{")))
            {
                expression = expression.Substring(expression.IndexOf("{"), (expression.IndexOf("}") - expression.IndexOf("{")) + 1);
            }
            string result;
            if ((expression.StartsWith("{")) && (expression.EndsWith("}")))
            {
                // Get resource
                string res = expression.Substring(1, expression.Length - 2);
                // Without a colon, the whole text between the braces is the key, looked up in
                // "Global".
                string resClass = "Global";
                if (res.IndexOf(":") >= 0)
                {
                    resClass = res.Substring(0, res.IndexOf(":"));
                    res = res.Substring(res.IndexOf(":") + 1);
                }
                // A missing resource comes back null and ToString throws, so the input is returned
                // unchanged.
                try
                {
                    res = System.Web.HttpContext.GetGlobalResourceObject(resClass, res).ToString();
                    result = resourceExpression.Replace(expression, res);

                }
                catch
                {
                    result = resourceExpression;
                }
            }
            else
            {
                // Text without a brace pair is returned as is.
                return resourceExpression;
            }
            return result;
        }
    }
}
