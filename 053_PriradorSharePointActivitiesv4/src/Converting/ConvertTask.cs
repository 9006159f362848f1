using System;
using Microsoft.SharePoint;

namespace Prirador.SharePoint.Activities.v4.Converting
{
    /// <summary>A conversion to be done later (defined nowhere; written from InfoPathConvertTask and InfoPathProcessing).</summary>
    internal abstract class ConvertTask
    {
        internal abstract string OutputResult { get; }
        internal abstract string InputValue { get; }
        internal string AddinInfo { get; set; }
        internal string SourceURL { get; set; }
        internal string DestinationURL { get; set; }
    }

    /// <summary>
    /// The list that holds the conversion tasks (defined nowhere; written from InfoPathProcessing): "Converting Tasks" in the
    /// current site's root web, made when missing if asked. No converter that works the tasks off exists in the code.
    /// </summary>
    internal class ConvertingTasksList : IDisposable
    {
        internal const string ListTitle = "Converting Tasks";
        private readonly SPSite site;
        private readonly SPList list;

        internal ConvertingTasksList(bool createIfMissing)
        {
            site = new SPSite(SPContext.Current.Site.ID);
            var web = site.RootWeb;
            list = web.Lists.TryGetList(ListTitle);
            if (list == null && createIfMissing)
            {
                list = web.Lists[web.Lists.Add(ListTitle, string.Empty, SPListTemplateType.GenericList)];
                foreach (var field in new[] { "InputValue", "OutputResult", "AddinInfo", "SourceURL", "DestinationURL" })
                    list.Fields.Add(field, SPFieldType.Note, false);
            }
        }

        internal void AddTask(ConvertTask task)
        {
            var item = list.AddItem();
            item["Title"] = task.InputValue + " to " + task.OutputResult;
            item["InputValue"] = task.InputValue;
            item["OutputResult"] = task.OutputResult;
            item["AddinInfo"] = task.AddinInfo;
            item["SourceURL"] = task.SourceURL;
            item["DestinationURL"] = task.DestinationURL;
            item.Update();
        }

        public void Dispose()
        {
            site.Dispose();
        }
    }
}
