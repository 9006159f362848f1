// Written from its one caller (ResolveTermValueFromName): finds a term store, group, term set and term by name,
// and a term's id in the site's hidden taxonomy list (the "WssId" of a "WssId;#Label|TermGuid" value).
using System;
using System.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Taxonomy;

namespace Prirador.Sharepoint.Activities.Net.Taxonomy
{
    internal static class TaxonomyHelper
    {
        /// <summary>The store of that name (or id); an empty name gives the site's first store.</summary>
        internal static TermStore FindTermStore(SPSite site, string name)
        {
            var stores = new TaxonomySession(site).TermStores;
            return string.IsNullOrEmpty(name) ? stores.FirstOrDefault()
                : stores.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase) || s.Id.ToString() == name.Trim('{', '}'));
        }

        internal static Group FindGroup(TermStore store, string name)
        {
            return store.Groups.FirstOrDefault(g => string.Equals(g.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        internal static TermSetItem FindTermSet(Group group, string name, int lcid)
        {
            return group.TermSets.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>A child term of a term set or a term.</summary>
        internal static TermSetItem FindTerm(TermSetItem parent, string name, int lcid)
        {
            var terms = parent is TermSet ? ((TermSet)parent).Terms : ((Term)parent).Terms;
            return terms.FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The term's item id in the root web's TaxonomyHiddenList, adding the term there the first time.</summary>
        internal static int GetTermWssId(SPSite site, Term term)
        {
            var web = site.RootWeb;
            var list = web.Lists.TryGetList("TaxonomyHiddenList");
            if (list == null)
            {
                list = web.Lists[web.Lists.Add("TaxonomyHiddenList", "", SPListTemplateType.GenericList)];
                list.Fields.Add("IdForTerm", SPFieldType.Text, false);
            }
            var item = list.Items.FirstOrDefault(i => (string)i["IdForTerm"] == term.Id.ToString());
            if (item == null)
            {
                item = list.AddItem();
                item["Title"] = term.Name;
                item["IdForTerm"] = term.Id.ToString();
                item.Update();
            }
            return item.ID;
        }
    }
}
