/*
 * Applies queued form-field writes as a workflow pending-work batch. Commit loads the form through
 * the first item's helper, applies every request and saves. MustCommit always returns true and
 * Complete does nothing.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Transactions;
using System.Workflow.Runtime;

namespace Prirador.Sharepoint.Activities.InfoPath
{
  [Serializable]
  class IPAccessService : IPendingWork
  {
    internal static readonly IPAccessService Instance = new IPAccessService();

    public void Commit(Transaction transaction, ICollection items)
    {
      int errors = 0;
      if (items.Count > 0)
      {
        var e = items.GetEnumerator();
        e.MoveNext();
        // All requests go to this one helper's form; an item of any other type fails the cast.
        var helper = ((FormSetFieldValueRequest)e.Current).IPAccessHelper;

        // Only SaveForm failures are retried, with a reload and reapply each time; the fourth
        // failure makes errors 4 and is rethrown, so there are at most four attempts.
        while (true)
        {
          helper.LoadForm();

          PerformSetFieldValues(items, helper);

          try
          {
            helper.SaveForm();
          }
          catch
          {
            ++errors; if (errors > 3) throw;
            
           continue;
          }
          break;
        }
      }
    }

    public void Complete(bool succeeded, ICollection items)
    {

    }

    public bool MustCommit(ICollection items)
    {
      return true;
    }

    void PerformSetFieldValues(ICollection requests, IPAccessHelper accessHelper)
    {
      // Stops at the first failing request, logs it to the event log and then rethrows it.
      foreach (FormSetFieldValueRequest req in requests)
      {
        try
        {
          if (req.SetValueType == FieldValueKind.Xmlreference)
          {
            accessHelper.SetFieldValue(req.PropertyPath, req.PropertyValue);
          }
          else
          {
            accessHelper.SetFieldXml(req.PropertyPath, req.PropertyValue);
          }
        }
        catch (Exception ex)
        {
          var newE = new Exception(
            string.Format(
            "Error updating in form at {0} where property path = {1} ",
            accessHelper.ItemFile.Url,
            req.PropertyPath
            ),
            ex
            );
          EventLog.WriteEntry(this.GetType().FullName, newE.ToString(), EventLogEntryType.Error);
          throw newE;
        }
      }
    }
  }
}
