/*
 * Represents one filter row, made of a property, an operator and the raw text the user typed, and
 * turns it into a LINQ expression tree over a parameter of type T. GetExpression builds the left
 * side either as a direct property read or, for list columns, as an indexer read passed through a
 * static conversion helper. It then parses FilterValue into a constant of the matching type and
 * joins the two sides with the chosen operator. The helpers are found by name through GetMethod,
 * so their names must match the strings used here.
 */
using System;
using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;
using System.ComponentModel;

namespace Prirador.SharePoint.GanttView.Filters
{
    public class FilterExpression : INotifyPropertyChanged
    {
        private bool isValid = true;
        private string error = string.Empty;

        #region Properties

        public PropertyData Property { get; set; }
        public FilterOperatorType FilterOperator { get; set; }
        /// <summary>
        /// Kept as raw text and parsed only inside GetExpression; text that does not parse becomes
        /// the type's default value, not an error.
        /// </summary>
        public string FilterValue { get; set; }

        public bool IsValid
        {
            get { return isValid; }
            // Raises PropertyChanged on every set, even when the value is unchanged; the three
            // auto-properties above raise nothing.
            set
            {
                isValid = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("IsValid"));
            }
        }

        public string ErrorMessage
        {
            get { return error; }
            set
            {
                error = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("ErrorMessage"));
            }
        }
        #endregion

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion
        #region Methods
        public FilterExpression()
        {
        }

        /// <summary>
        /// Returns null when no property is chosen or the operator is not handled. pe must be the
        /// same instance later passed to the wrapping lambda, because every node built here refers
        /// to it.
        /// </summary>
        public Expression GetExpression<T>(ParameterExpression pe)
        {
            if (Property == null || Property.PropertyName == null)
                return null;

            // If we are down level filtering a LINQ to SharePoint list, we need to invoke methods to get to object properties and compare a string.
            Expression exp = null;
            string type = string.Empty;
            // A null ColumnInfo marks a plain public property of T; otherwise PropertyName is a
            // column key read through T's Item indexer.
            if (Property.ColumnInfo == null)
            {
                PropertyInfo propInfo = typeof(T).GetProperty(Property.PropertyName);
                exp = Expression.Property(pe, propInfo);
                type = propInfo.PropertyType.Name;
            }
            else
            {
                PropertyInfo dataProperty = typeof(T).GetProperty("Item"); // dataProperty is PropertyInfo for "string this[string key]" indexer property

                // pe.Item("MyCustomColumn")
                exp = Expression.Property(pe, dataProperty, Expression.Constant(Property.PropertyName));

                // The column type text picks which helper converts the indexer's object result, so
                // comparisons run on double, DateTime or string values; any unlisted type text is
                // compared as a string.
                switch (Property.ColumnInfo.Type) // Generate LINQ to Sharepoint compatable Expression and set LEFT side
                {
                    case "Counter":
                    case "Number":
                    case "Percent":
                    case "Calculated:Number":
                    case "Calculated:Currency":
                        exp = Expression.Call(GetMethod("ObjectToDouble"), exp);
                        type = "Double";
                        break;
                    case "DateTime":
                    case "Date":
                    case "Calculated:Date":
                        exp = Expression.Call(GetMethod("ObjectToDateTime"), exp);
                        type = "DateTime";
                        break;
                    case "Note":
                    default:
                        exp = Expression.Call(GetMethod("ObjectToString"), exp); // Need to convert the "a" field to a string value
                        type = "String";
                        break;
                }
            }

            #region Switch For Values
            Expression value = null;
            switch (type)
            {
                case "Double":
                    double doubleResult;
                    // Parsed with the current culture and any number style, so under an English
                    // culture "1,234.5" becomes 1234.5; a failed parse leaves 0.
                    Double.TryParse(FilterValue, NumberStyles.Any, CultureInfo.CurrentCulture, out doubleResult);
                    value = Expression.Constant(doubleResult);
                    break;
                case "String":
                    value = Expression.Constant(FilterValue);
                    break;
                case "Int32":
                    int intResult;
                    int.TryParse(FilterValue, out intResult);
                    value = Expression.Constant(intResult);
                    break;
                case "DateTime":
                    DateTime dateResult;
                    // Both tokens match in any letter case, so "[today]" gives midnight of the
                    // current date. Other text that fails to parse becomes DateTime.MinValue.
                    if (string.Equals(FilterValue, "[Today]", StringComparison.OrdinalIgnoreCase))
                        dateResult = DateTime.Today;
                    else if (string.Equals(FilterValue, "[Now]", StringComparison.OrdinalIgnoreCase))
                        dateResult = DateTime.Now;
                    else
                        DateTime.TryParse(FilterValue, out dateResult);
                    value = Expression.Constant(dateResult);
                    break;
                case "TimeSpan":
                    TimeSpan timeResult;
                    TimeSpan.TryParse(FilterValue, out timeResult);
                    value = Expression.Constant(timeResult);
                    break;
                default:
                    break;
            }

            #endregion 
            // Expression trees have no ordering operators for strings, so an ordering test is
            // rewritten as string.Compare(left, value) against 0. For example, "beta" GreaterThan
            // "alpha" becomes Compare("beta", "alpha") > 0, which is true.
            if (exp.Type == typeof(string) && (FilterOperator == FilterOperatorType.GreaterThan || FilterOperator == FilterOperatorType.GreaterThanOrEqual || FilterOperator == FilterOperatorType.LessThan || FilterOperator == FilterOperatorType.LessThanOrEqual))
            {
                exp = Expression.Call(typeof(string).GetMethod("Compare", new[] { typeof(string), typeof(string) }), exp, value);
                value = Expression.Constant(0);
            }

            switch (FilterOperator)
            {
                case FilterOperatorType.Equal:
                    return Expression.Equal(exp, value);

                case FilterOperatorType.GreaterThan:
                    return Expression.GreaterThan(exp, value);

                case FilterOperatorType.GreaterThanOrEqual:
                    return Expression.GreaterThanOrEqual(exp, value);

                case FilterOperatorType.LessThan:
                    return Expression.LessThan(exp, value);

                case FilterOperatorType.LessThanOrEqual:
                    return Expression.LessThanOrEqual(exp, value);

                case FilterOperatorType.NotEqual:
                    return Expression.NotEqual(exp, value);

                case FilterOperatorType.Contains:
                    // Both sides are boxed to object to match the helpers' (object, object)
                    // signature, and IsTrue wraps the helper's bool result.
                    return Expression.IsTrue(Expression.Call(GetMethod("Contains"), Expression.Convert(exp, typeof(object)), Expression.Convert(value, typeof(object))));

                case FilterOperatorType.StartsWith:
                    return Expression.IsTrue(Expression.Call(GetMethod("StartsWith"), Expression.Convert(exp, typeof(object)), Expression.Convert(value, typeof(object))));

                case FilterOperatorType.EndWith:
                    return Expression.IsTrue(Expression.Call(GetMethod("EndsWith"), Expression.Convert(exp, typeof(object)), Expression.Convert(value, typeof(object))));

                default:
                    return null;
            }
        }


        /// <summary>
        /// Protected static helpers are found because the NonPublic flag covers protected members;
        /// an unknown name returns null.
        /// </summary>
        private static MethodInfo GetMethod(string methodName)
        {
            return typeof(FilterExpression).GetMethod(methodName,
                BindingFlags.Static | BindingFlags.NonPublic);
        }

        // These are just used for helper functions for building Linq to Object Funtors

        #region Helper Methods


        protected static string ObjectToString(object value)
        {
            // A null value becomes an empty string, an SPNote gives its Text, and anything else
            // gives its ToString.
            if (value == null)
                return string.Empty;
            if (value is SPNote)
                return ((SPNote)value).Text;
            return value.ToString();
        }

        protected static double ObjectToDouble(object value)
        {
            // double.MinValue sits below every real number, so empty cells fail GreaterThan tests
            // and pass LessThan tests.
            if (value == null)
                return double.MinValue;
            // Errors from IConvertible, such as converting the string "abc", are swallowed so that
            // the text fallback below can still try.
            try
            {
                if(value is IConvertible)
                    return ((IConvertible)value).ToDouble(CultureInfo.CurrentUICulture);
            }
            catch (Exception)
            {

            }
            string text = value.ToString();
            if (!string.IsNullOrEmpty(text))
            {
                // Only the text after the first ";#" is parsed; for example "3;#42.5" becomes
                // 42.5. Text that still does not parse ends as double.MinValue.
                int index = text.IndexOf(";#");
                if (index != -1)
                    text = text.Substring(index + 2);
                double d2;
                if (double.TryParse(text, System.Globalization.NumberStyles.Any, CultureInfo.CurrentUICulture, out d2))
                    return d2;
            }
            return double.MinValue;
        }

        protected static DateTime ObjectToDateTime(object value)
        {
            // Mirrors ObjectToDouble: null and unparsable values become DateTime.MinValue, and
            // text after ";#" is parsed with the current culture.
            if (value == null)
                return DateTime.MinValue;
            try
            {
                if (value is IConvertible)
                    return ((IConvertible)value).ToDateTime(CultureInfo.CurrentUICulture);
            }
            catch (Exception)
            {

            }
            string text = value.ToString();
            if (!string.IsNullOrEmpty(text))
            {
                int index = text.IndexOf(";#");
                if (index != -1)
                    text = text.Substring(index + 2);
                DateTime dt;
                if (DateTime.TryParse(text, out dt))
                    return dt;
            }
            return DateTime.MinValue;
        }

        protected static bool Contains(object a, object b)
        {
            // With a null side the test falls back to reference equality, so two nulls match and a
            // single null never does.
            if (a == null || b == null)
                return a == b;

            if (a == b)
                return true;

            // Ignores case in the current culture; an empty b always matches, because IndexOf of
            // an empty string returns 0.
            return (a.ToString().IndexOf(b.ToString(), StringComparison.CurrentCultureIgnoreCase) != -1);

        }
        protected static bool StartsWith(object a, object b)
        {
            if (a == null || b == null)
                return a == b;

            if (a == b)
                return true;

            // Follows the same null rules as Contains; an empty b matches any a.
            return a.ToString().StartsWith(b.ToString(), StringComparison.CurrentCultureIgnoreCase);
        }

        protected static bool EndsWith(object a, object b)
        {
            if (a == null || b == null)
                return a == b;

            if (a == b)
                return true;

            return a.ToString().EndsWith(b.ToString(), StringComparison.CurrentCultureIgnoreCase);
        }
        #endregion

        /// <summary>
        /// Makes a shallow copy: Property is shared with the original, and the copied
        /// PropertyChanged delegate sends the clone's notices to the same subscribers.
        /// </summary>
        internal FilterExpression Clone()
        {
            return (FilterExpression)MemberwiseClone();
        }
        #endregion
    }

}
