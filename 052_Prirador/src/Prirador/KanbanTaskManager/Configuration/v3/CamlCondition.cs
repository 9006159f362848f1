/*
 * Models one filter condition (a field, an operator, a value text, and Block and Group numbers)
 * and evaluates it in one of two ways. It can become a CAML query clause, or it can be matched in
 * memory against an item's stored value. BuildCamlClause picks a CAML shape from the field's type
 * name or numeric type code. MatchesItem and MatchesValues first prepare an operand according to
 * the field kind and then apply the operator; Eq, Neq, Gt, Lt, Geq and Leq go through
 * IsGreaterOrLess. Both paths share GetConditionStartDate for date fields, which reads a four-part
 * Value through the private GetDateTime* properties. FilterDefinition combines conditions using
 * Block and Group.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Runtime.Serialization;
using Microsoft.SharePoint;
using Prirador.KanbanTaskManager.Entities;
using Prirador.KanbanTaskManager.Helpers;

namespace Prirador.KanbanTaskManager.Configuration.v3
{
    [DataContract, KnownType(typeof(Prirador.KanbanTaskManager.Entities.FieldInfo))]
    public class CamlCondition
    {

        /// <summary>
        /// Information about the field to filter
        /// </summary>
        [DataMember(Name = "field")]
        public Prirador.KanbanTaskManager.Entities.FieldInfo Field { get; set; }

        /// <summary>
        /// Comparison operator
        /// </summary>
        [DataMember(Name = "operator")]
        public string Operator { get; set; }

        /// <summary>
        /// The value to compare with
        /// </summary>
        [DataMember(Name = "value")]
        public string Value { get; set; }

        /// <summary>
        /// The block number
        /// </summary>
        [DataMember(Name = "block")]
        public int Block { get; set; }

        /// <summary>
        /// The group number
        /// </summary>
        [DataMember(Name = "group")]
        public int Group { get; set; }

        /// <summary>
        /// True only when the field's internal name equals this one fixed identifier string.
        /// FilterDefinition uses it to skip the field-existence check and to replace the whole
        /// filter with an ID = -1 match.
        /// </summary>
        internal bool HasSpecialFieldId()
        {
            return Field.InternalName == "3e267b88-6ea0-4789-8037-cb6cd2bfb5fb";
        }

        /// <summary>
        /// Date conditions store Value as "shift;type;range;start", for example
        /// "3;days;after;today". Each of these properties splits Value again and returns null when
        /// there are fewer than four parts or its own part does not parse.
        /// </summary>
        private double? GetDateTimeShift
        {
            get
            {
                var values = Value.Split(';');
                if (values.Length < 4)
                    return null;
                double shift;
                if (!double.TryParse(values[0], out shift))
                    return null;
                return shift;
            }
        }

        /// <summary>
        /// The second part is parsed by member name into CAMLCountType. Only days is treated
        /// specially; any other parsed member makes the shift count as hours.
        /// </summary>
        private CAMLCountType? GetDateTimeValueType
        {
            get
            {
                var values = Value.Split(';');
                if (values.Length < 4)
                    return null;
                CAMLCountType type;
                if (!Enum.TryParse(values[1], out type))
                    return null;
                return type;
            }
        }

        /// <summary>
        /// The third part sets the direction: after moves the date forward, and any other parsed
        /// member moves it backward.
        /// </summary>
        private CAMLRanges? GetDateTimeValueRange
        {
            get
            {
                var values = Value.Split(';');
                if (values.Length < 4)
                    return null;
                CAMLRanges range;
                if (!Enum.TryParse(values[2], out range))
                    return null;
                return range;
            }
        }

        /// <summary>
        /// The fourth part is returned as it is, either the literal "today" or text that
        /// GetConditionStartDate parses as a date.
        /// </summary>
        private string GetDateTimeValueFormat
        {
            get
            {
                var values = Value.Split(';');
                if (values.Length < 4)
                    return null;
                return values[3];
            }
        }

        /// <summary>
        /// Returns null unless the field type is DateTime (or code 4), Value is non-empty and all
        /// four parts are valid. Callers treat null as "no usable date": the CAML clause stays
        /// empty and the in-memory match returns false.
        /// </summary>
        private DateTime? GetConditionStartDate(TimeSpan timeshift)
        {
            if ((Field.Type != "DateTime" && Field.Type != "4") || String.IsNullOrEmpty(Value))
                return null;
            DateTime startDate;
            double shiftTime;
            var shift = GetDateTimeShift;
            if (shift == null)
                return null;
            var valueType = GetDateTimeValueType;
            if (valueType == null)
                return null;
            var valueRange = GetDateTimeValueRange;
            if (valueRange == null)
                return null;
            var valueFormat = GetDateTimeValueFormat;
            if (string.IsNullOrEmpty(valueFormat))
                return null;
            // For "today" the base is the current UTC time plus the timeshift. A literal start
            // date replaces it entirely and is parsed without the timeshift.
            startDate = DateTime.UtcNow;
            startDate = startDate.Add(timeshift);
            if (valueFormat != "today")
                if (!DateTime.TryParse(valueFormat, out startDate))
                    return null;
            // Example: "2;days;before;today" gives 48 hours, which is 172800 seconds, negated to
            // -172800 because the range is not after, so the result is two days before now.
            double hours = valueType == CAMLCountType.days ? 24 * shift.Value : shift.Value;
            shiftTime = hours * 60 * 60;
            shiftTime = (valueRange == CAMLRanges.after ? 1 : -1) * shiftTime;
            DateTime result = startDate.AddSeconds(shiftTime);
            // A day count is truncated to midnight. For Gt with a positive shift, the last second
            // of that day (23:59:59) is used instead, so Gt compares against the end of the target
            // day.
            if (valueType == CAMLCountType.days)
            {
                result = new DateTime(result.Year, result.Month, result.Day, 0, 0, 0);
                if (Operator == "Gt" && shift > 0)
                    result = new DateTime(result.Year, result.Month, result.Day, 23, 59, 59);
            }
            return result;
        }

        /// <summary>
        /// Returns the CAML fragment for this condition. CAML.GetAndOr maps Operator (null treated
        /// as "And") to the function that wraps the inner expression. The result is an empty string
        /// for unhandled field types or when a date cannot be resolved.
        /// </summary>
        internal string BuildCamlClause(SPWeb web, TimeSpan timeshift)
        {
            string condition = string.Empty;
            Func<string, string> camlExpresssion = CAML.GetAndOr(Operator ?? "And");
            // Null tests are recognized by the name of the returned delegate's method, and they
            // need only a field reference, not a value.
            if (camlExpresssion.Method.Name == "IsNull" || camlExpresssion.Method.Name == "IsNotNull")
                condition = camlExpresssion(CAML.FieldRef(Field.InternalName));
            else if ((Field.InternalName ?? string.Empty).Contains("_x003a_") && Field.IsLookupField)
            {
                // Projected lookup columns (internal names containing "_x003a_") are compared by
                // the lookup item's ID as Text. An empty Value is passed on unchanged.
                string lookupValue = Value;
                if (!String.IsNullOrEmpty(lookupValue))
                {
                    LookupItemData lookupInfo = new LookupItemData(Value);
                    lookupValue = lookupInfo.ID.ToString();
                }
                condition = camlExpresssion(CAML.FieldValue(Field.InternalName, "Text", lookupValue, String.Empty));
            }
            else
                switch (Field.Type)
                {
                    case "User":
                    case "20":
                        {
                            // "[me]" resolves to the current user's ID. A value without "#;" is
                            // matched against site user logins by IsTargetUser. Otherwise the
                            // number before the first "#;" is taken as the ID, so "12#;Name" gives
                            // 12. An unresolved user leaves the ID at 0.
                            int lookupId = 0;
                            if (!string.IsNullOrEmpty(Value))
                                if (Value.ToString().Trim().ToLower() == "[me]")
                                    lookupId = SPContext.Current.Web.CurrentUser.ID;
                                else if (Value.IndexOf("#;") == -1)
                                {
                                    var user = web.SiteUsers.Cast<SPUser>().FirstOrDefault(u => IsTargetUser(u));
                                    if (user != null)
                                        lookupId = user.ID;
                                }
                                else
                                    int.TryParse(Value.Split(new string[] { "#;" }, StringSplitOptions.RemoveEmptyEntries).First(), out lookupId);
                            // Users are compared by lookup ID (LookupId='True'), not by display
                            // name.
                            condition = camlExpresssion(CAML.FieldValue(Field.InternalName, GetCamlFieldType(), lookupId.ToString(), "LookupId='True'"));
                        }
                        break;
                    case "Choice":
                    case "6":
                    case "Text":
                    case "2":
                    case "Number":
                    case "9":
                    case "Calculated":
                    case "17":
                    case "MultiChoice":
                    case "15":
                        // These types pass the raw Value with the CAML type name that
                        // GetCamlFieldType derives from the code or name.
                        condition = camlExpresssion(CAML.FieldValue(this.Field.InternalName, GetCamlFieldType(), this.Value, string.Empty));
                        break;
                    case "Lookup":
                    case "7":
                        {
                            // With an empty Value, lookupId stays "" and the ID branch below is
                            // still taken. Only a parsed ID of exactly 0 falls back to matching
                            // the lookup name as Text.
                            string lookupId = "";
                            string lookupGuid = "";
                            string lookupName = "";
                            if (!String.IsNullOrEmpty(this.Value))
                            {
                                LookupItemData lookupInfo = new LookupItemData(Value);
                                lookupId = lookupInfo.ID.ToString();
                                lookupGuid = lookupInfo.Guid.ToString();
                                lookupName = lookupInfo.Name;
                            }
                            if (lookupId != "0")
                                condition = camlExpresssion(CAML.FieldValue(this.Field.InternalName, GetCamlFieldType(), lookupId, "LookupId='True'"));
                            else
                                condition = camlExpresssion(CAML.FieldValue(this.Field.InternalName, "Text", lookupName, string.Empty));
                            break;
                        }
                    case "Boolean":
                    case "8":
                        {
                            // Only "true" (in any case) or "1" becomes 1; anything else, including
                            // null or whitespace, becomes 0.
                            int lookupId = ((this.Value ?? "").Trim().ToLower() == "true" || (this.Value ?? "").Trim() == "1") ? 1 : 0;
                            string valueStr = lookupId.ToString();
                            condition = camlExpresssion(CAML.FieldValue(this.Field.InternalName, GetCamlFieldType(), valueStr, string.Empty));
                        }
                        break;
                    case "DateTime":
                    case "4":
                        {
                            // An unresolvable date returns the empty clause at once.
                            DateTime? operand = GetConditionStartDate(timeshift);
                            if (operand == null)
                                return condition;
                            // The date is written in the yyyy-MM-ddTHH:mm:ssZ pattern that the
                            // CAML date comparison receives.
                            string dateString = ((DateTime)operand).ToString("yyyy-MM-ddTHH:mm:ssZ");
                            condition = camlExpresssion(CAML.DateFieldValue(this.Field.InternalName, dateString));
                        }
                        break;
                    case "9999":
                        // Type code 9999 is sent with the TaxonomyFieldType CAML type and the raw
                        // Value.
                        condition = camlExpresssion(CAML.FieldValue(this.Field.InternalName, "TaxonomyFieldType", this.Value, string.Empty));
                        break;
                    default:
                        // Unhandled types leave the clause empty.
                        break;
                }
            return condition;
        }

        internal void NormalizeTodayToken()
        {
            if (!string.IsNullOrEmpty(Value))
            {
                var valueWithoutSpaces = Regex.Replace(Value, @"\s", "");
                if (valueWithoutSpaces.Contains("<Today"))
                {
                    var todayShift = Regex.Match(valueWithoutSpaces, @"-?\d+").Value;
                    Value = $"@Today{todayShift}";
                }
            }
        }


        /// <summary>
        /// Reads the item's stored value for the field (null when item is null) and evaluates it
        /// with no new value. Any exception is traced and reported as no match.
        /// </summary>
        internal bool MatchesItem(SPListItem item, TimeSpan timeshift, SPWeb web)
        {
            try
            {
                var currentValue = item != null ? item[this.Field.InternalName] : null;
                return MatchesValues(currentValue, null, timeshift, web);
            }
            catch (Exception ex)
            {
                TraceProvider.WriteTrace(ex);
                return false;
            }
        }

        /// <summary>
        /// Builds an operand from Value according to the field kind, normalizing currentValue and
        /// newValue where needed, and then applies Operator. newValue is read only by IsModified.
        /// </summary>
        internal bool MatchesValues(object currentValue, object newValue, TimeSpan timeshift, SPWeb web)
        {
            var applicable = true;
            IComparable operand = null;
            if (Field.IsDateTimeField)
            {
                // A null current date skips preparation and leaves operand null. IsNull then
                // matches, while comparison operators return false in IsGreaterOrLess.
                if (currentValue != null)
                {
                    operand = GetConditionStartDate(timeshift);
                    if (operand == null)
                        return false;
                    // A value that is not already a DateTime is parsed from text and shifted by
                    // the timeshift. For day counts it is truncated to midnight so that whole days
                    // are compared.
                    if (currentValue.GetType() != typeof(DateTime))
                    {
                        DateTime testDateTime;
                        if (!DateTime.TryParse(currentValue.ToString(), out testDateTime))
                            return false;
                        testDateTime = testDateTime.Add(timeshift);
                        var valueType = GetDateTimeValueType;
                        if (valueType == CAMLCountType.days)
                            testDateTime = new DateTime(testDateTime.Year, testDateTime.Month, testDateTime.Day, 0, 0, 0);
                        currentValue = testDateTime;
                    }
                }
            }
            else if (Field.IsNumberField)
            {
                // Number fields compare as doubles. An unparsable Value leaves operand null, which
                // makes the comparison operators return false.
                double numValue = 0d;
                if (double.TryParse(Value, out numValue))
                    operand = numValue;
            }
            else if (Field.IsMultiChoiceField)
                operand = String.Format(";#{0};#", Value ?? string.Empty);
            else if (Field.IsUserField)
            {
                // "[me]" becomes the current user's login with any claims prefix removed, meaning
                // the text after the last "|".
                operand = Value ?? string.Empty;
                if (operand.ToString().Trim().ToLower() == "[me]")
                    operand = SPContext.Current.Web.CurrentUser.LoginName.Split('|').Last();
                else if (!string.IsNullOrWhiteSpace(operand.ToString()) && operand.ToString().Contains("#;"))
                {
                    // An "id#;name" value is resolved to the site user with that ID. The login
                    // replaces it only when the display name matches case-insensitively; any
                    // lookup failure keeps the raw text.
                    int indexOfHash = operand.ToString().IndexOf("#;");
                    string id = operand.ToString().Substring(0, indexOfHash);
                    string name = operand.ToString().Substring(indexOfHash + 2);
                    try
                    {
                        SPUser user = web.SiteUsers.GetByID(Convert.ToInt32(id));
                        if (user.Name.ToLower() == name.ToLower())
                            operand = user.LoginName.Split('|').Last();
                    }
                    catch (Exception)
                    {

                    }
                }
                // A null current value becomes empty text so that the string handling below
                // applies.
                currentValue = currentValue ?? string.Empty;
                if (Field.IsMulti)
                {
                    // Multi-user values become logins joined by ";", each stripped to the text
                    // after its last "|".
                    if (currentValue is SPFieldUserValueCollection)
                        currentValue = string.Join(";", ((SPFieldUserValueCollection)currentValue).Select(t => t.User.LoginName.Split('|').Last()));
                    else
                    {
                        // The text form keeps every odd-indexed entry, so "1;#a;#2;#b" splits into
                        // 1, a, 2, b and gives "a;b" after the trailing ";" is cut.
                        string[] users = currentValue.ToString().Split(new string[] { ";#" }, StringSplitOptions.None);
                        currentValue = string.Empty;
                        for (int i = 1; i < users.Length; i = i + 2)
                            currentValue = currentValue + users[i].Split('|').Last() + ";";

                        if (currentValue.ToString().EndsWith(";"))
                            currentValue = currentValue.ToString().Substring(0, currentValue.ToString().Length - 1);
                    }
                    // newValue gets the same normalization so that IsModified compares values in
                    // the same form.
                    if (newValue != null)
                    {


                        if (newValue is SPFieldUserValueCollection)
                            newValue = string.Join(";", ((SPFieldUserValueCollection)newValue).Select(t => t.User.LoginName.Split('|').Last()));
                        else
                        {
                            string[] users = newValue.ToString().Split(new string[] { ";#" }, StringSplitOptions.None);
                            newValue = string.Empty;
                            for (int i = 1; i < users.Length; i = i + 2)
                                newValue = newValue + users[i].Split('|').Last() + ";";

                            if (newValue.ToString().EndsWith(";"))
                                newValue = newValue.ToString().Substring(0, newValue.ToString().Length - 1);
                        }
                    }
                }
                else
                {
                    // A single user keeps the text after the last "#" and then after the last "|".
                    // For example, "7;#i:0#.w|login" gives ".w|login" and then "login".
                    currentValue = (currentValue ?? string.Empty).ToString().Split('#').Last().Split('|').Last();
                    newValue = (newValue ?? string.Empty).ToString().Split('#').Last().Split('|').Last();
                }
            }
            else if (Field.IsLookupField)
            {
                // Multi-lookups keep every second ";"-separated part, appending ";#;#" to each and
                // then cutting the final two characters. For example, "1;2;3;4" gives "1;#;#3;#;#"
                // and then "1;#;#3;#".
                string[] vals = (Value ?? string.Empty).Split(';');
                if (Field.IsMulti)
                {
                    for (int i = 0; i < vals.Length; i = i + 2)
                        operand = operand + vals[i] + ";#;#";

                    if (operand.ToString().EndsWith(";#;#"))
                        operand = operand.ToString().Substring(0, operand.ToString().Length - 2);
                }
                else
                {
                    // Single lookups compare only the text before the first ";", on both the
                    // stored side and the Value side.
                    currentValue = (currentValue ?? string.Empty).ToString().Split(';').First();
                    operand = vals.First();
                }
            }
            else
                operand = (Value ?? string.Empty).ToString();
            // BeginsWith and Contains are case-insensitive text tests. IsNull and IsNotNull treat
            // null and empty text alike. Unlisted operators go to IsGreaterOrLess.
            switch (Operator)
            {
                case "BeginsWith":
                    applicable = (currentValue ?? string.Empty).ToString().ToLower().StartsWith(operand.ToString().ToLower());
                    break;
                case "IsNull":
                    if (currentValue != null)
                        applicable = string.IsNullOrEmpty(currentValue.ToString());
                    else
                        applicable = true;
                    break;
                case "IsNotNull":
                    if (currentValue != null)
                        applicable = !string.IsNullOrEmpty(currentValue.ToString());
                    else
                        applicable = false;
                    break;
                case "Contains":
                    applicable = (currentValue ?? string.Empty).ToString().ToLower().Contains(operand.ToString().ToLower());
                    break;
                // IsModified compares the text forms of the stored and new values. Null on exactly
                // one side counts as a change, and null on both sides does not.
                case "IsModified":
                    if (currentValue == null && newValue != null)
                        applicable = true;
                    else if (currentValue != null && newValue == null)
                        applicable = true;
                    else if (currentValue == null && newValue == null)
                        applicable = false;
                    else
                        applicable = currentValue.ToString() != newValue.ToString();
                    break;
                default:
                    applicable = IsGreaterOrLess(currentValue, operand, Operator, timeshift);
                    break;
            }

            return applicable;
        }

        /// <summary>
        /// Compares the specified current value.
        /// </summary>
        /// <param name="targetValue">The current value.</param>
        /// <param name="valueCondition">The value to compare with.</param>
        /// <param name="comparisonOperator">The comparison operator.</param>
        /// <param name="timeshift">The time shift.</param>
        /// <returns></returns>
        private bool IsGreaterOrLess(object targetValue, IComparable valueCondition, string comparisonOperator, TimeSpan timeshift)
        {
            // Returns false when the current value is not IComparable, when the operand is null,
            // or when the operator is not one of the six listed.
            bool applicable = false;
            IComparable currentVal = targetValue as IComparable;
            if (currentVal != null)
            {
                if (valueCondition != null)
                {
                    switch (comparisonOperator)
                    {
                        case "Eq":
                            // Eq and Neq compare lowercased ToString text, not typed values. Gt
                            // through Leq use CompareTo, which expects both sides to be of the
                            // same type, for example DateTime with DateTime or double with double.
                            applicable = ((String)currentVal.ToString().ToLower()) == ((String)valueCondition.ToString().ToLower());
                            break;

                        case "Neq":
                            applicable = ((String)currentVal.ToString().ToLower()) != ((String)valueCondition.ToString().ToLower());
                            break;

                        case "Gt":
                            applicable = (currentVal.CompareTo(valueCondition) > 0);
                            break;

                        case "Lt":
                            applicable = (currentVal.CompareTo(valueCondition) < 0);
                            break;

                        case "Geq":
                            applicable = (currentVal.CompareTo(valueCondition) >= 0);
                            break;

                        case "Leq":
                            applicable = (currentVal.CompareTo(valueCondition) <= 0);
                            break;

                    }
                }
            }

            return applicable;
        }

        /// <summary>
        /// Maps numeric type codes to CAML type names. Names and unknown codes pass through
        /// unchanged, so "9999" stays "9999".
        /// </summary>
        internal string GetCamlFieldType()
        {
            switch (Field.Type)
            {
                case "20":
                    return "User";
                case "6":
                    return "Choice";
                case "9":
                    return "Number";
                case "2":
                    return "Text";
                case "15":
                    return "MultiChoice";
                case "7":
                    return "Lookup";
                case "8":
                    return "Boolean";
                case "4":
                    return "DateTime";
                default:
                    return Field.Type;
            }
        }

        #region Support methods
        /// <summary>
        /// Determines whether [is target user] [the specified u].
        /// </summary>
        /// <param name="u">The u.</param>
        /// <returns>
        ///   <c>true</c> if [is target user] [the specified u]; otherwise, <c>false</c>.
        /// </returns>
        private bool IsTargetUser(SPUser u)
        {
            // A plain login is compared case-insensitively as a whole. A claims login must end
            // with "|" followed by Value. Both sides are lowercased.
            if (!u.LoginName.Contains("|"))
                return u.LoginName.ToLower() == this.Value.ToLower();
            return (u.LoginName.ToLower().EndsWith(string.Format("|{0}", this.Value.ToLower())));
        }
        #endregion Support methods
    }
}
