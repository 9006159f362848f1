/*
 * Converts SharePoint managed-metadata field values to and from LookupValue pairs of term id and
 * label. GetTaxonomyValue reads single- and multi-value fields from an item. GetTaxonomyLookup
 * packs those values into one "id;#label" string, and GetTaxonomyCollection parses that same
 * format back into a value collection. Find searches the field's term set by prefix, and the
 * private helpers create terms in the term store.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Taxonomy;
using Prirador.KanbanTaskManager.Configuration.v3;
using Prirador.KanbanTaskManager.Entities;

namespace Prirador.KanbanTaskManager.Helpers
{
    public static class TaxonomyUtils
    {
        public static List<LookupValue> GetDefaultValue(this TaxonomyField tf)
        {
            // A field with no default yields null, not an empty list.
            if (string.IsNullOrEmpty(tf.DefaultValue)) return null;
            var result = new List<LookupValue>();
            // Odd positions hold "Label|TermGuid". For example, "1;#Red|g1" splits into
            // ["1","Red|g1"], so i=1 gives label Red and guid g1.
            var terms = tf.DefaultValue.Split(new[] { ";#" }, StringSplitOptions.RemoveEmptyEntries);
            for (var i = 1; i < terms.Length; i += 2)
            {
                var pair = terms[i].Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                var v = new TaxonomyFieldValue(tf) { Label = pair[0], TermGuid = pair[1] };
                // Only the text after the last '#' in the label is kept as the name.
                result.Add(new LookupValue{id = v.TermGuid, name = v.Label.Split('#').Last()});
            }
            return result;
        }

        public static List<LookupValue> Find(this TaxonomyField tf, string q)
        {
            var res = new List<LookupValue>();
            // An empty query returns an empty list without opening a taxonomy session.
            if (string.IsNullOrEmpty(q)) return res;
            q = q.ToLower();
            var ts = new TaxonomySession(tf.ParentList.ParentWeb.Site)
                .TermStores[tf.SspId];
            if (ts != null)
            {
                var termSet = ts.GetTermSet(tf.TermSetId);
                if (termSet != null)
                {
                    // Matches labels that start with the lowercased query, returning at most 100
                    // terms.
                    var found = termSet.GetTerms(q, false, StringMatchOption.StartsWith, 100, true);
                    if (found.Count > 0)
                    {
                        res.AddRange(from Term t in found
                                     select new LookupValue
                                     {
                                         id = t.Id.ToString(),
                                         name = t.Name.Trim(),
                                         listId = tf.ParentList.ToString()
                                     });
                    }
                }
            }
            return res;
        }

        public static List<LookupValue> GetTaxonomyValue(this SPListItem item, TaxonomyField tf)
        {
            var list = new List<LookupValue>();

            // Entries with an empty label are skipped in both branches, so an unset field gives an
            // empty list.
            if (tf.AllowMultipleValues)
            {
                var tv2 = item[tf.InternalName] as TaxonomyFieldValueCollection;
                if (tv2 != null)
                {
                    foreach (var tv in tv2.Where(tv => !string.IsNullOrEmpty(tv.Label)))
                    {
                        list.Add(new LookupValue { id= tv.TermGuid, name = tv.Label });
                    }
                }
            }
            else
            {
                var tv = item[tf.InternalName] as TaxonomyFieldValue;
                if (tv != null && !string.IsNullOrEmpty(tv.Label))
                {
                    list.Add(new LookupValue { id = tv.TermGuid, name = tv.Label  });
                }
            }

            return list;
        }

        public static LookupValue GetTaxonomyLookup(this SPListItem item, TaxonomyField tf)
        {
            var tvl = GetTaxonomyValue(item, tf);
            var tvs= string.Empty;
            var names= string.Empty;
            // For example, terms (g1,A) and (g2,B) give id "g1;#A;#g2;#B" and name "A; B". An item
            // with no terms gives two empty strings.
            foreach (var tv in tvl)
                if (!string.IsNullOrEmpty(tv.name))
                {
                    if (!string.IsNullOrEmpty(tvs)) { tvs += ";#"; names += "; "; }
                    tvs += tv.id + ";#" + tv.name;
                    names += tv.name;
                }
            return new LookupValue { name=names, id = tvs};
        }

        public static TaxonomyFieldValueCollection GetTaxonomyCollection(this TaxonomyField tf, string stringValue)
        {
            var c = new TaxonomyFieldValueCollection(tf);
            if (!string.IsNullOrEmpty(stringValue))
            {
                var parts = stringValue.Split(new[] { ";#" }, StringSplitOptions.None);
                // Even parts are term ids and the next part is the label, matching
                // GetTaxonomyLookup's output. A trailing unpaired part is ignored.
                for (var i = 0; i < parts.Length - 1; i += 2)
                {
                    var term = tf.GetTaxonomyValue(parts[i + 1], parts[i]);
                    if (term != null)
                        c.Add(term);
                }

            }
            return c;
        }

        public static TaxonomyFieldValue GetTaxonomyValue(this TaxonomyField tf, string label, string id)
        {
            return new TaxonomyFieldValue(tf) { Label = label, TermGuid = id };
        }

        private static TaxonomyFieldValue AddTermAndWssTaxonomyGuid(this TaxonomyField tf, string newTerm)
        {
            var termStore = new TaxonomySession((tf.ParentList.ParentWeb.Site)).TermStores[tf.SspId];
            var t = termStore.GetTermSet(tf.TermSetId)
                .CreateTerm(newTerm, termStore.Languages.FirstOrDefault());
            // Commits the new term to the store before its id is returned in the field value.
            termStore.CommitAll();
            return new TaxonomyFieldValue(tf) { TermGuid = t.Id.ToString(), Label = t.Name };
        }

        private static bool AddTaxonomyGuidToWss(SPSite site, Term term, bool toProperty)
        {
            int addResult = -1;
            bool result = false;
            // If no non-public static method with this name and these parameter types exists,
            // addResult stays -1 and false is returned.
            MethodInfo addGuidMethod = typeof(TaxonomyField).GetMethod("AddTaxonomyGuidToWss", BindingFlags.Static | BindingFlags.NonPublic, null, new[] { typeof(SPSite), typeof(Term), typeof(bool) }, null);
            if (addGuidMethod != null)
            {
                addResult = (int)addGuidMethod.Invoke(null, new object[] { site, term, toProperty });
            }
            result = addResult > -1;
            return result;
        }
    }
}
