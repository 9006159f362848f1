/*
 * Turns one filter condition, made of a property, an operator and a text value, into a LINQ
 * expression that a caller can combine into a predicate over items of type T. GetExpression reads
 * the property either as a plain CLR property or, when column information is present, through T's
 * indexer keyed by the column name. It converts indexer results to double, DateTime or string with
 * private helpers found by reflection. The filter text is parsed to the left side's type, and the
 * operator selects a comparison or a call to the Contains, StartsWith or EndsWith helpers. IsValid
 * and ErrorMessage raise PropertyChanged; the other properties do not.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.ComponentModel;
using System.Globalization;

namespace Prirador.SharePoint.ResourceUtilizationView.Filters
{
    /// <summary>
    /// The FilterExpression class represents a single expression in the list of expressions to be used in filtering.
    /// </summary>
    public class FilterExpression : INotifyPropertyChanged
    {
        #region Fields
        
        /// <summary>
        /// Represents the Property that is associated with this expression.
        /// </summary>
        private PropertyData _property;
                
        /// <summary>
        /// Represents the filter operator to be applied to the Expression.
        /// </summary>
        private FilterOperatorType _filterOperator;

        /// <summary>
        /// Represents the value to be set as the filter value.
        /// </summary>
        private string _filterValue;

        #endregion

        #region Constructors

        /// <summary>
        /// Creates an instance of the <see cref="FilterExpression" /> class.
        /// </summary>
        public FilterExpression()
        {
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets the Property that is associated with this expression.
        /// </summary>
        public PropertyData Property
        {
            get { return _property; }
            set { _property = value; }
        }

        /// <summary>
        /// Gets or sets the type of operator to be applied as part of this expression.
        /// </summary>
        public FilterOperatorType FilterOperator
        {
            get { return _filterOperator; }
            set { _filterOperator = value; }
        }

        /// <summary>
        /// Gets or sets the value to be used for filtering.
        /// </summary>
        public string FilterValue
        {
            // The value stays raw text here; GetExpression parses it again on every call.
            get { return _filterValue; }
            set { _filterValue = value; }
        }

        /// <summary>
        /// Starts true, and nothing in this class changes it, so validity is whatever a caller last
        /// assigned.
        /// </summary>
        private bool _isValid = true;

        public bool IsValid
        {
            get { return _isValid; }
            set
            {
                _isValid = value;

                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs("IsValid"));
                }
            }
        }

        private string _errorMessage = string.Empty;

        public string ErrorMessage
        {
            get { return _errorMessage; }
            set
            {
                _errorMessage = value;

                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs("ErrorMessage"));
                }
            }
        }

        #endregion

        #region Expression

        /// <summary>
        /// Returns an Expression to be used as part of a filterable expression tree.
        /// </summary>
        /// <typeparam name="T">The type for which an Expression tree is to be formed.</typeparam>
        /// <param name="pe">The ParameterExpression to use when constructing the left hand side of the Expression</param>
        /// <returns>The Expression to be applied when filtering.</returns>
        public Expression GetExpression<T>(ParameterExpression pe)
        {
            // Without a property or a property name no condition can be built, so null is returned
            // and callers have to handle a null result.
            if (Property == null)
            {
                return null;
            }

            if (Property.PropertyName == null)
            {
                return null;
            }

            Expression left = null;
            string leftType = string.Empty;
            if (Property.ColumnInfo == null)
            {
                // Plain path: the short name of the CLR property's type, such as "Int32" or
                // "String", selects how the filter text is parsed below.
                PropertyInfo propertyInfo = typeof(T).GetProperty(Property.PropertyName);

                left = Expression.Property(pe, propertyInfo);
                leftType = propertyInfo.PropertyType.Name;
            }
            else
            {
                // Column path: T's indexer is called with the column name. Its result goes through
                // a conversion helper chosen by ColumnInfo.Type so that both sides of the
                // comparison share one type.
                PropertyInfo propertyInfo = typeof(T).GetProperty("Item");
                left = Expression.Property(pe, propertyInfo, Expression.Constant(Property.PropertyName));
                switch (Property.ColumnInfo.Type)
                {
                    case "Counter":
                    case "Number":
                    case "Percent":
                        // Counter, Number and Percent columns compare as double; null or
                        // unconvertible cells become double.MinValue.
                        left = Expression.Call(GetMethodInfoByName("ObjectToDouble"), left);
                        leftType = "Double";
                        break;
                    case "DateTime":
                    case "Date":
                        left = Expression.Call(GetMethodInfoByName("ObjectToDateTime"), left);
                        leftType = "DateTime";
                        break;
                    default:
                        // Every other column type, including unrecognised ones, compares as text.
                        left = Expression.Call(GetMethodInfoByName("ObjectToString"), left);
                        leftType = "String";
                        break;
                }
            }
           

            Expression right = null;
            // Parse failures are ignored and leave the type's default of 0, 0.0, DateTime.MinValue
            // or TimeSpan.Zero, so "abc" against a Number column filters on 0.0. Any other left
            // type name leaves right null.
            switch (leftType)
            {
                case "Double":
                    double doubleFilterValue;
                    double.TryParse(FilterValue, NumberStyles.Any, CultureInfo.CurrentCulture, out doubleFilterValue);
                    right = Expression.Constant(doubleFilterValue);
                    break;
                case "String":
                    // Text filters keep the value as entered, including null.
                    right = Expression.Constant(this.FilterValue);
                    break;
                case "Int32":
                    int intFilterValue;
                    int.TryParse(FilterValue, out intFilterValue);
                    right = Expression.Constant(intFilterValue);
                    break;
                case "DateTime":
                    DateTime dateTimeValue;
                    DateTime.TryParse(FilterValue, out dateTimeValue);
                    right = Expression.Constant(dateTimeValue);
                    break;
                case "TimeSpan":
                    TimeSpan timeSpanFilterValue;
                    TimeSpan.TryParse(FilterValue, out timeSpanFilterValue);
                    right = Expression.Constant(timeSpanFilterValue);
                    break;

            }

            // Strings have no ordering operators in expression trees, so ordering on text becomes
            // string.Compare(left, right) measured against 0. For a left value "beta" and filter
            // "alpha", Compare is positive and GreaterThan is true.
            if (left.Type == typeof(string) && (this.FilterOperator == FilterOperatorType.GreaterThan || this.FilterOperator == FilterOperatorType.GreaterThanOrEqual || this.FilterOperator == FilterOperatorType.LessThan || this.FilterOperator == FilterOperatorType.LessThanOrEqual))
            {
                left = Expression.Call(typeof(string).GetMethod("Compare", new[] { typeof(string), typeof(string) }), left, right);
                right = Expression.Constant(0);
            }

            switch (this.FilterOperator)
            {
                case FilterOperatorType.Equal:
                    return Expression.Equal(left, right);
                case FilterOperatorType.GreaterThan:
                    return Expression.GreaterThan(left, right);
                case FilterOperatorType.GreaterThanOrEqual:
                    return Expression.GreaterThanOrEqual(left, right);
                case FilterOperatorType.LessThan:
                    return Expression.LessThan(left, right);
                case FilterOperatorType.LessThanOrEqual:
                    return Expression.LessThanOrEqual(left, right);
                case FilterOperatorType.NotEqual:
                    return Expression.NotEqual(left, right);
                case FilterOperatorType.Contains:
                    // Both sides are boxed to object so the same helpers serve text, numbers and
                    // dates through their ToString forms, and IsTrue wraps the helper's bool
                    // result as the predicate node.
                    return Expression.IsTrue(Expression.Call(GetMethodInfoByName("Contains"), Expression.Convert(left, typeof(object)), Expression.Convert(right, typeof(object))));
                case FilterOperatorType.StartsWith:
                    return Expression.IsTrue(Expression.Call(GetMethodInfoByName("StartsWith"), Expression.Convert(left, typeof(object)), Expression.Convert(right, typeof(object))));
                case FilterOperatorType.EndWith:
                    return Expression.IsTrue(Expression.Call(GetMethodInfoByName("EndsWith"), Expression.Convert(left, typeof(object)), Expression.Convert(right, typeof(object))));
                default:
                    // Unknown operators yield null, like a missing property.
                    return null;
            }
        }

      
        /// <summary>
        /// Finds this class's static non-public helpers by name, and protected static methods count
        /// as non-public. The names in GetExpression are checked only at run time, so renaming a
        /// helper makes this return null and building the expression fail.
        /// </summary>
        private static MethodInfo GetMethodInfoByName(string name)
        {
             return typeof(FilterExpression).GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic);
        }

        protected static string ObjectToString(object value)
        {
            if (value == null)
            {
                return string.Empty;
            }

            // Note values compare by their Text rather than by the object's ToString.
            if (value is SPNote)
            {
                return ((SPNote)value).Text;
            }
            
            return value.ToString();
        }

        protected static double ObjectToDouble(object value)
        {
            if (value == null)
            {
                // Null maps to the lowest double, so empty cells sort below every value: against a
                // filter of 5, GreaterThan is false and LessThan is true.
                return double.MinValue;
            }

            try
            {
                // Numbers convert directly, and strings are parsed with the UI culture. A
                // conversion that throws falls through to TryParse, whose NumberStyles.Any also
                // accepts forms such as currency symbols that the direct conversion rejects.
                if (value is IConvertible)
                {
                    return ((IConvertible)value).ToDouble(CultureInfo.CurrentUICulture);
                }
            }
            catch (Exception)
            {
            }

            string stringValue = value.ToString();
            double doubleValue;
            if (!string.IsNullOrEmpty(stringValue) && double.TryParse(stringValue, NumberStyles.Any, CultureInfo.CurrentUICulture, out doubleValue))
            {
                return doubleValue;
            }

            return double.MinValue;
        }

        protected static DateTime ObjectToDateTime(object value)
        {
            if (value == null)
            {
                // Null maps to DateTime.MinValue, which is earlier than any parsed filter date.
                return DateTime.MinValue;
            }

            try
            {
                // DateTime values come back unchanged and strings are parsed with the UI culture;
                // a failure falls back to DateTime.TryParse with the current culture on the
                // value's text.
                if (value is IConvertible)
                {
                    return ((IConvertible)value).ToDateTime(CultureInfo.CurrentUICulture);
                }
            }
            catch (Exception)
            {
            }

            string stringValue = value.ToString();
            DateTime dateTimeValue;
            if (!string.IsNullOrEmpty(stringValue) && DateTime.TryParse(stringValue, out dateTimeValue))
            {
                return dateTimeValue;
            }

            return DateTime.MinValue;
        }

        /// <summary>
        /// Exactly one null gives false, while two nulls or the same reference give true. Otherwise
        /// the text forms are compared ignoring case under the current culture, so "Project Alpha"
        /// contains "alpha", and an empty filter text matches every non-null value.
        /// </summary>
        protected static bool Contains(object a, object b)
        {
            if (a == null || b == null)
            {
                if (a != b)
                {
                    return false;
                }
            }

            if (a == b)
            {
                return true;
            }

            return a.ToString().IndexOf(b.ToString(), StringComparison.CurrentCultureIgnoreCase) != -1;
        }

        /// <summary>
        /// Same null and reference rules as Contains, then a case-insensitive prefix test; an empty
        /// filter text always matches.
        /// </summary>
        protected static bool StartsWith(object a, object b)
        {
            if (a == null || b == null)
            {
                if (a != b)
                {
                    return false;
                }
            }

            if (a == b)
            {
                return true;
            }

            return a.ToString().StartsWith(b.ToString(), StringComparison.CurrentCultureIgnoreCase);
        }

        /// <summary>
        /// Same null and reference rules as Contains, then a case-insensitive suffix test; an empty
        /// filter text always matches.
        /// </summary>
        protected static bool EndsWith(object a, object b)
        {
            if (a == null || b == null)
            {
                if (a != b)
                {
                    return false;
                }
            }

            if (a == b)
            {
                return true;
            }

            return a.ToString().EndsWith(b.ToString(), StringComparison.CurrentCultureIgnoreCase);
        }

        #endregion

        #region Clone

        /// <summary>
        /// Used to clone the FilterExpression.
        /// </summary>
        /// <returns>
        /// Creates a new instance of the FilterExpression class.
        /// </returns>
        internal FilterExpression Clone()
        {
            // MemberwiseClone makes a shallow copy. The clone shares the same PropertyData object
            // and the same PropertyChanged subscribers, while the operator, value, validity and
            // message are copied as fields.
            return (FilterExpression)this.MemberwiseClone();
        }
        #endregion

        #region implements INotifyPropertyChanged
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        #endregion
    }
}
