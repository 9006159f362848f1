namespace Prirador.Sharepoint.Activities.Net.SharePoint
{
  using System;
  using System.Collections.Generic;
  using System.Collections;
  using Microsoft.SharePoint.WorkflowActions;
  using System.Text;
  using System.Runtime.InteropServices;
  using Microsoft.SharePoint;
  using Microsoft.SharePoint.Administration;
  using Microsoft.SharePoint.Workflow;
  using System.Globalization;
  using System.Text.RegularExpressions;
  using Microsoft.SharePoint.Utilities;

  using System.Workflow.ComponentModel;
  using Prirador.Sharepoint.Activities.Utils;

  /// <summary>
  /// Static helpers shared by the workflow activities for group checks, list item saves, field
  /// value normalisation and account name resolution.
  /// </summary>
  internal static class SharePointAccountHelper
  {
    /// <summary>Retrieves the name of the account for this SID and the name of the first domain on which this SID is found.</summary>
    /// <returns>If the function succeeds, the function returns true.</returns>
    /// <param name="systemName">A null-terminated string that specifies the name of the system. If this parameter is NULL, the account name translation begins on the local system.</param>
    /// <param name="sid">The SID for which to look up the name. If no such account is found, the function returns FALSE.</param>
    /// <param name="name">A buffer that receives a null-terminated string containing the name of the account.</param>
    /// <param name="cbName">A variable that specifies the size, in TCHARs, of the name buffer. If the function fails because the buffer is too small or if cbName is zero, this variable receives the required buffer size, including the terminating null character.</param>
    /// <param name="domainName">A buffer that receives a null-terminated string containing the name of the domain where the account name was found.</param>
    /// <param name="cbDomainName">A variable that specifies the size, in TCHARs, of the domain name buffer. If the function fails because the buffer is too small or if cbDomainName is zero, this variable receives the required buffer size, including the terminating null character.</param>
    /// <param name="use">A variable that receives a value from the SID_NAME_USE enumeration that indicates the type of the account.</param>
    [DllImport("advapi32", EntryPoint = "LookupAccountSid", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool LookupAccountSid(string systemName, byte[] sid, StringBuilder name, ref int cbName, StringBuilder domainName, ref int cbDomainName, ref SidNameUse use);

    internal enum SidNameUse
    {
      User = 1,
      Group,
      Domain,
      Alias,
      WellKnownGroup,
      DeletedAccount,
      Invalid,
      Unknown,
      Computer,
    }
  

/// <summary>
/// Returns false instead of throwing for a null or empty name, a name over 255 characters, or a
/// null or empty collection. GetCollection returns only the matching groups, so a missing name
/// gives a count of zero.
/// </summary>
internal static bool GroupExists(SPGroupCollection groups, string group)
    {
      if (string.IsNullOrEmpty(group) || group.Length > 255 || groups == null || groups.Count == 0)
        return false;
      else
        return (groups.GetCollection(new string[] { group }).Count > 0);
    }

    internal static bool GroupExistsById(SPGroupCollection groups, int group)
    {
      // Negative ids return false; zero is still looked up.
      if (group < 0 || groups == null || groups.Count == 0)
        return false;
      else
        return (groups.GetCollection(new int[] { group }).Count > 0);
    }

    /// <summary>
    /// A null alteredFields is a no-op, and it is checked before the other arguments, so nothing is
    /// validated when there is nothing to save.
    /// </summary>
    internal static void UpdateWorkflowItemData(WorkflowContext context, int itemId, Guid listId,
      Hashtable alteredFields, IListItemService hostInterface)
    {
      if (alteredFields != null)
      {
        if (context == null)
          throw new ArgumentNullException("theContext");
        if (hostInterface == null)
          throw new ArgumentNullException("hostInterface");

        SPWeb web = context.Web;
        if (web == null)
          throw new InvalidOperationException();

        SPList list = web.Lists[listId];
        if (list == null)
          throw new ArgumentException("listId");

        // Document libraries are saved through UpdateDocument and other lists through
        // UpdateListItem, both with Guid.Empty as the first argument.
        if (list.BaseType != SPBaseType.DocumentLibrary)
        {
          hostInterface.UpdateListItem(Guid.Empty, listId, itemId, alteredFields);
        }
        else
        {
          hostInterface.UpdateDocument(Guid.Empty, listId, itemId, alteredFields, false, null);
        }
      }
    }
    internal static void UpdateListItemData(SPListItem listItem, Hashtable alteredFields,
      IListItemService hostInterface)
    {
      // Unlike UpdateWorkflowItemData, a null item throws even when there is nothing to save.
      if (listItem == null)
        throw new ArgumentNullException("listItem");

      if (alteredFields != null)
      {
        SPList list = listItem.ParentList;
        if (list.BaseType != SPBaseType.DocumentLibrary)
        {
          hostInterface.UpdateListItem(Guid.Empty, list.ID, listItem.ID, alteredFields);
        }
        else
        {
          hostInterface.UpdateDocument(Guid.Empty, list.ID, listItem.ID, alteredFields, false, null);
        }
      }
    }

    internal static bool IsSingleValueUserField(SPField field)
    {
      if (field.Type == SPFieldType.User)
      {
        SPFieldUser userField = (field as SPFieldUser);
        if ((userField != null) && (!userField.AllowMultipleValues))
        {
          return true;
        }
      }
      return false;
    }

    internal static bool IsMultiValueUserField(SPField field)
    {
      if (field.Type == SPFieldType.User)
      {
        SPFieldUser userField = (field as SPFieldUser);
        if ((userField != null) && userField.AllowMultipleValues)
        {
          return true;
        }
      }
      return false;
    }

    static string LookupAndFormatUserGroupField(object value)
    {
      if (value != null)
      {
        string userName = value.ToString();
        if (!userName.Contains(";#"))
        {
          SPPrincipalInfo info = SPUtility.ResolveWindowsPrincipal(null, value.ToString(), SPPrincipalType.All, true);
          if (info != null)
          {
            return ((info.PrincipalId + ";#") + info.LoginName);
          }
        }
        else
        {
          return userName;
        }
        return value.ToString();
      }
      return string.Empty;
    }

    /// <summary>
    /// Splits on splitOn but skips any occurrence that starts nosplitOn, which must begin with
    /// splitOn. Split("1;#a;2;#b", ";", ";#") gives ["1;#a", "2;#b"].
    /// </summary>
    static string[] Split(string toSplit, string splitOn, string nosplitOn)
    {
      if (toSplit == null)
      {
        throw new ArgumentNullException("toSplit");
      }
      if (splitOn == null)
      {
        throw new ArgumentNullException("splitOn");
      }
      if (nosplitOn == null)
      {
        throw new ArgumentNullException("nosplitOn");
      }
      if (!nosplitOn.StartsWith(splitOn))
      {
        throw new ArgumentException(splitOn);
      }
      List<string> list = new List<string>();
      int num = 0;
      int index = 0;
      while (num != -1)
      {
        if (num >= toSplit.Length)
        {
          break;
        }
        int startIndex = toSplit.IndexOf(splitOn, num);
        if (startIndex == -1)
        {
          break;
        }
        // The separator here is the start of nosplitOn, so it is stepped over without splitting.
        if (toSplit.IndexOf(nosplitOn, startIndex) == startIndex)
        {
          num = startIndex + nosplitOn.Length;
          continue;
        }
        list.Add(toSplit.Substring(index, startIndex - index));
        num = startIndex + splitOn.Length;
        index = num;
      }
      // The last segment is always added, so the result has at least one element. Empty input
      // gives [""], and a trailing separator gives a trailing "".
      list.Add(toSplit.Substring(index));
      return list.ToArray();
    }

    internal static object NormalizeFieldValue(SPField field, object value)
    {
      if (field == null)
      {
        throw new ArgumentNullException("field");
      }
      // A DateTime with zero ticks is treated as no value. Utc and Unspecified times are both read
      // as UTC and moved into the web's regional time zone.
      if ((value != null) && (value is DateTime))
      {
        DateTime time = (DateTime)value;
        if (time.Ticks == 0L)
        {
          value = null;
        }
        else if (time.Kind != DateTimeKind.Local)
        {
          value = DateTime.SpecifyKind(field.ParentList.ParentWeb.RegionalSettings.TimeZone.UTCToLocalTime(time), DateTimeKind.Local);
        }
      }
      if (IsSingleValueUserField(field))
      {
        value = LookupAndFormatUserGroupField(value);
      }
      else if (IsMultiValueUserField(field))
      {
        // Entries are split on ";" but not on ";#", blanks are dropped, and each entry is resolved
        // and joined with ";#". For example, "dom\a; dom\b" becomes "5;#dom\a;#6;#dom\b".
        string userLoginNames = (value != null) ? value.ToString() : string.Empty;
        string[] entries = Split(userLoginNames, ";", ";#");
        string joined = string.Empty;
        bool hasPrevious = false;
        foreach (string entry in entries)
        {
          if (entry != null)
          {
            string trimmed = entry.Trim();
            if (!string.IsNullOrEmpty(trimmed))
            {
              if (hasPrevious)
              {
                joined = joined + ";#";
              }
              joined = joined + LookupAndFormatUserGroupField(trimmed);
              hasPrevious = true;
            }
          }
        }
        value = joined;
      }
      else
      {
        if (field.Type == SPFieldType.URL)
        {
          try
          {
            field.GetValidatedString(value);
          }
          catch (Exception)
          {
            value = "http://" + ((string)value);
          }
        }
        else if (field.Type == SPFieldType.ModStat)
        {
          // Only the text before the first ";#" is kept, e.g. "0;#Approved" becomes "0".
          if (value != null)
          {
            string text = value.ToString();
            int index = text.IndexOf(";#", StringComparison.Ordinal);
            if (index >= 0)
            {
              value = text.Substring(0, index);
            }
          }
        }
        else if (((field.Type == SPFieldType.Number) || (field.Type == SPFieldType.Currency)) && (value != null) && !string.Empty.Equals(value))
        {
          // Parsed with the invariant culture, so "1.5" reads as one and a half whatever the
          // server locale. Infinity and NaN are stored as null.
          double d = Convert.ToDouble(value, CultureInfo.InvariantCulture);
          if (double.IsInfinity(d) || double.IsNaN(d))
          {
            value = null;
          }
        }
      }
      return value;
    }

    internal static string ResolveAccountName(string alias, SPWebApplication webApplication)
    {
      // Names containing ':' or '\' are returned unchanged, as is a null or empty alias.
      if (string.IsNullOrEmpty(alias) || alias.IndexOf(':') >= 0 || alias.IndexOf('\\') >= 0)
        return alias;
      try
      {
        bool bIsNtLMAuth = false;

        if (webApplication != null)
        {
          foreach (SPIisSettings iss in webApplication.IisSettings.Values)
          {
            if (System.Web.Configuration.AuthenticationMode.Windows == iss.AuthenticationMode)
            {
              bIsNtLMAuth = true;
              break;
            }
          }

          // With no Windows-authenticated zone the alias is kept. A null web application skips
          // this check, and the lookup is always tried.
          if (!bIsNtLMAuth)
            return alias;
        }

        // Get the SID and Domain
        System.Security.Principal.SecurityIdentifier objUserSID = (new System.Security.Principal.NTAccount(alias)).Translate(typeof(System.Security.Principal.SecurityIdentifier)) as System.Security.Principal.SecurityIdentifier;
        // Translating the alias to a SID and back yields the domain the account was found on.
        byte[] sid = new byte[objUserSID.BinaryLength];
        objUserSID.GetBinaryForm(sid, 0);

        StringBuilder name = new StringBuilder(256);
        StringBuilder domain = new StringBuilder(256);

        // Both buffers hold 256 characters. A longer name makes the call fail, and the catch below
        // then returns the alias.
        int cchName = 256, cchDomain = 256;
        SidNameUse sidUse = SidNameUse.Unknown;

        if (!LookupAccountSid(null, sid, name, ref cchName, domain, ref cchDomain, ref sidUse))
          throw new System.ComponentModel.Win32Exception();

        // Build the domain-qualified name
        string domainLow = domain.ToString();
        string adapted = name.ToString().ToLowerInvariant();

        int at = adapted.IndexOf('@');
        if (at > 0)
          adapted = adapted.Substring(0, at);

        return domainLow + '\\' + adapted;
      }
      catch (Exception)
      {
      }
      // Any failure in the lookup falls back to the alias as given.
      return alias;
    }
  }
}
